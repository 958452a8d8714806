using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HeGuanApp.Tests;

internal static class TestSetup
{
    /// <summary>
    /// The storages write under LocalApplicationData, which on Linux follows XDG_DATA_HOME: point it
    /// at a fresh folder so the tests never touch the user's own files.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "heguanapp-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}
