/*
 * Dialog for entering two to three cards per side, each chosen in a ComboBox over A to K, with a
 * live preview from BaccaratSettlementService.AnalyzeRound. Each side's StackPanel holds its
 * combos followed by "+"/"-" buttons. The buttons carry the side label in Tag, so one pair of
 * handlers serves both panels and rebuilds the buttons after each change. Selection changes, adds
 * and removes all re-run RefreshPreview. Confirm copies the selections into BankerCards and
 * PlayerCards and sets Confirmed; cancel leaves both lists empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HeGuanApp.Services;

namespace HeGuanApp.Views
{
    /// <summary>
    /// 开牌补牌窗口：可选2~3张牌，实时预览本局结果
    /// </summary>
    public partial class GameRevealCardsWindow : Window
    {
        /// <summary>
        /// 牌值候选列表（索引0=A, 1=2, ..., 12=K）
        /// </summary>
        private static readonly List<string> CardValues = new()
        {
            "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K"
        };

        private readonly BaccaratSettlementService _settlement;

        /// <summary>
        /// 用户确认后的庄牌列表
        /// </summary>
        public List<string> BankerCards { get; private set; } = new();

        /// <summary>
        /// 用户确认后的闲牌列表
        /// </summary>
        public List<string> PlayerCards { get; private set; } = new();

        /// <summary>
        /// 是否已确认
        /// </summary>
        public bool Confirmed { get; private set; }

        private const int MinCards = 2;
        private const int MaxCards = 3;
        /// <summary>
        /// Each list mirrors its panel's ComboBoxes in display order; the preview and Confirm_Click
        /// read cards from these lists, not from the panel children.
        /// </summary>
        private readonly List<ComboBox> _bankerCombos = new();
        private readonly List<ComboBox> _playerCombos = new();

        public GameRevealCardsWindow(int shoeNumber, int roundNumber)
        {
            _settlement = ServiceLocator.BaccaratSettlement;
            InitializeComponent();
            ShoeRun.Text = shoeNumber.ToString();
            RoundRun.Text = roundNumber.ToString();
            // 默认初始化2张牌
            BuildCardPanel(BankerCardPanel, _bankerCombos, MinCards, "庄");
            BuildCardPanel(PlayerCardPanel, _playerCombos, MinCards, "闲");
            // Both panels start at MinCards with only a "+" button, so this first preview shows
            // two aces per side.
            RefreshPreview();
        }

        /// <summary>构建一行牌选择（初始化时调用）</summary>
        private void BuildCardPanel(StackPanel panel, List<ComboBox> comboList, int initialCount, string label)
        {
            panel.Children.Clear();
            comboList.Clear();
            for (int i = 0; i < initialCount; i++)
                AddCardCombo(panel, comboList);
            // No "-" button is added here, only "+" when below MaxCards.
            if (initialCount < MaxCards)
                AddButton(panel, "+", true, label);
        }

        /// <summary>在按钮前面插入一个新的牌下拉框</summary>
        private void AddCardCombo(StackPanel panel, List<ComboBox> comboList)
        {
            var combo = new ComboBox
            {
                Width = 60,
                Height = 32,
                Margin = new Thickness(4, 4, 0, 0),
                FontSize = 14,
                ItemsSource = CardValues,
                SelectedIndex = 0
            };
            // SelectedIndex is set in the initializer before this handler is attached, so creating
            // a combo does not itself refresh the preview; the callers do that.
            combo.SelectionChanged += (_, _) => RefreshPreview();
            comboList.Add(combo);
            // 插入到按钮前面
            int btnIdx = FindButtonIndex(panel);
            // Inserting before the first Button keeps cards to the left of the controls; when the
            // panel has no button the combo is appended.
            if (btnIdx >= 0)
                panel.Children.Insert(btnIdx, combo);
            else
                panel.Children.Add(combo);
        }

        /// <summary>添加按钮到面板</summary>
        private void AddButton(StackPanel panel, string text, bool isAdd, string label)
        {
            var btn = new Button
            {
                Content = text,
                Width = 28,
                Height = 28,
                Margin = new Thickness(6, 6, 0, 0),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = isAdd ? Brushes.Black : Brushes.Red,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Tag = label
            };
            if (isAdd)
                btn.Click += AddCard_Click;
            else
                btn.Click += RemoveCard_Click;
            panel.Children.Add(btn);
        }

        /// <summary>查找面板中第一个按钮的索引</summary>
        private int FindButtonIndex(StackPanel panel)
        {
            for (int i = 0; i < panel.Children.Count; i++)
            {
                if (panel.Children[i] is Button) return i;
            }
            return -1;
        }

        /// <summary>点击"+"按钮：添加一个下拉框</summary>
        private void AddCard_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            string label = btn.Tag as string ?? "";
            var panel = label == "庄" ? BankerCardPanel : PlayerCardPanel;
            var comboList = label == "庄" ? _bankerCombos : _playerCombos;
            // Ignores clicks once the side already holds three cards.
            if (comboList.Count >= MaxCards) return;
            // 先移除当前按钮
            panel.Children.Remove(btn);
            // 插入新下拉框
            AddCardCombo(panel, comboList);
            // 如果还没满3张，放+按钮
            if (comboList.Count < MaxCards)
                AddButton(panel, "+", true, label);
            // 总是放一个-按钮
            AddButton(panel, "-", false, label);
            RefreshPreview();
        }

        /// <summary>点击"-"按钮：移除最后一个下拉框</summary>
        private void RemoveCard_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            string label = btn.Tag as string ?? "";
            var panel = label == "庄" ? BankerCardPanel : PlayerCardPanel;
            var comboList = label == "庄" ? _bankerCombos : _playerCombos;
            // Never drops below two cards.
            if (comboList.Count <= MinCards) return;
            // 移除最后一个下拉框
            var lastCombo = comboList[comboList.Count - 1];
            panel.Children.Remove(lastCombo);
            comboList.RemoveAt(comboList.Count - 1);
            // 清除所有按钮（含当前触发的"-"按钮）
            var toRemove = new List<UIElement>();
            // Buttons are collected first and removed afterwards so the panel's collection is not
            // changed while it is being enumerated.
            foreach (UIElement child in panel.Children)
            {
                if (child is Button) toRemove.Add(child);
            }
            foreach (var el in toRemove) panel.Children.Remove(el);
            // 重新放按钮：未满3张放+，仍然超过初始数量也放-
            if (comboList.Count < MaxCards)
                AddButton(panel, "+", true, label);
            // Trace from [A, A, A, -]: the last combo and all buttons go, leaving [A, A]; a "+" is
            // added, and no "-" since the count equals MinCards.
            if (comboList.Count > MinCards)
                AddButton(panel, "-", false, label);
            RefreshPreview();
        }

        /// <summary>刷新预览：显示当前选择的牌组成的本局结果</summary>
        private void RefreshPreview()
        {
            // A combo with no string selection is read as "A".
            var banker = _bankerCombos.Select(c => c.SelectedItem as string ?? "A").ToList();
            var player = _playerCombos.Select(c => c.SelectedItem as string ?? "A").ToList();
            // If AnalyzeRound throws, the preview falls back to a placeholder instead of showing a
            // result.
            try
            {
                var ctx = _settlement.AnalyzeRound(banker, player);
                PreviewText.Text = $"本局：{ctx.ResultLabel}（庄{ctx.Analysis.BankerTotal} 闲{ctx.Analysis.PlayerTotal}）";
            }
            catch
            {
                PreviewText.Text = "本局：-";
            }
        }

        /// <summary>确认：从下拉框收集实际选择的牌</summary>
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Reads the combos the same way as the preview, so the confirmed cards match what the
            // preview last showed.
            BankerCards = _bankerCombos.Select(c => c.SelectedItem as string ?? "A").ToList();
            PlayerCards = _playerCombos.Select(c => c.SelectedItem as string ?? "A").ToList();
            Confirmed = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
