/*
 * Keeps one shared instance of each app service in static fields, creates them all in Initialize
 * and exposes them through read-only properties. Initialize must run before any property is read;
 * until then each getter throws InvalidOperationException. The login and settlement services are
 * given the same HttpService instance, so they share it.
 */
namespace HeGuanApp.Services;

/// <summary>
/// Simple service locator for singleton instances.
/// </summary>
public static class ServiceLocator
{
    private static HttpService? _httpService;
    private static TokenStorageService? _tokenStorage;
    private static LoginService? _loginService;
    private static ImWebSocketService? _imWebSocket;
    private static GameStateStorage? _gameStateStorage;
    private static BaccaratSettlementService? _baccaratSettlement;

    /// <summary>
    /// Each call replaces every instance with a new object, so references fetched earlier still
    /// point at the old ones. HttpService is created first because two of the later constructors
    /// take it.
    /// </summary>
    public static void Initialize()
    {
        _httpService = new HttpService();
        _tokenStorage = new TokenStorageService();
        _loginService = new LoginService(_httpService);
        _imWebSocket = new ImWebSocketService();
        _gameStateStorage = new GameStateStorage();
        _baccaratSettlement = new BaccaratSettlementService(_httpService);
    }

    public static HttpService HttpService => _httpService ?? throw new InvalidOperationException("ServiceLocator not initialized");
    public static TokenStorageService TokenStorage => _tokenStorage ?? throw new InvalidOperationException("ServiceLocator not initialized");
    public static LoginService LoginService => _loginService ?? throw new InvalidOperationException("ServiceLocator not initialized");
    public static ImWebSocketService ImWebSocket => _imWebSocket ?? throw new InvalidOperationException("ServiceLocator not initialized");
    public static GameStateStorage GameState => _gameStateStorage ?? throw new InvalidOperationException("ServiceLocator not initialized");
    public static BaccaratSettlementService BaccaratSettlement => _baccaratSettlement ?? throw new InvalidOperationException("ServiceLocator not initialized");
}
