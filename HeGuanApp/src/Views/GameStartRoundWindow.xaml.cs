/*
 * Dialog for choosing a shoe number (1–50) and a round number (1–300) before a round starts. It
 * pre-selects the last shoe and the round after the last one, both read from the shared game
 * state. After the window closes, callers read ShoeNumber, RoundNumber and Confirmed.
 */
using System.Collections.Generic;
using System.Windows;
using HeGuanApp.Services;

namespace HeGuanApp.Views;

public partial class GameStartRoundWindow : Window
{
    public int ShoeNumber { get; private set; }
    public int RoundNumber { get; private set; }
    public bool Confirmed { get; private set; }

    private class ComboItem
    {
        public int Value { get; set; }
        public string Text { get; set; } = "";
    }

    public GameStartRoundWindow()
    {
        InitializeComponent();

        var gameState = ServiceLocator.GameState;
        int lastShoe  = gameState.GetLastShoeNumber();
        int lastRound = gameState.GetLastRoundNumber();

        // 靴号 1-50
        var shoeItems = new List<ComboItem>();
        // Both combos list every allowed value, so the selection can never go outside 1–50 for
        // shoes or 1–300 for rounds.
        for (int i = 1; i <= 50; i++)
            shoeItems.Add(new ComboItem { Value = i, Text = i.ToString() });
        ShoeCombo.ItemsSource = shoeItems;
        ShoeCombo.SelectedValue = lastShoe;

        // 铺号 1-300
        var roundItems = new List<ComboItem>();
        for (int i = 1; i <= 300; i++)
            roundItems.Add(new ComboItem { Value = i, Text = i.ToString() });
        RoundCombo.ItemsSource = roundItems;
        int nextRound = lastRound + 1;
        // The round number wraps to the start: a last round of 300 gives 301, which becomes 1,
        // while a last round of 12 gives 13.
        if (nextRound > 300) nextRound = 1;
        RoundCombo.SelectedValue = nextRound;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // A combo with no selection falls back to 1. Confirmed is set only here, so closing with
        // Cancel or the title bar leaves it false.
        ShoeNumber  = (int)(ShoeCombo.SelectedValue  ?? 1);
        RoundNumber = (int)(RoundCombo.SelectedValue ?? 1);
        Confirmed   = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
