/*
 * Code-behind for the chat history page; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace HeGuanApp.Views.Pages;

public partial class ChatHistoryPage : UserControl
{
    public ChatHistoryPage()
    {
        InitializeComponent();
    }
}
