/*
 * Code-behind for the home page; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace HeGuanApp.Views.Pages;

public partial class HomePage : UserControl
{
    public HomePage()
    {
        InitializeComponent();
    }
}
