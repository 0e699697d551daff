/*
 * The stats window, opened from the tray and from the overlay's milestone: what everything pasted
 * is worth on the chosen ladder, the time it saved, the counts per unit, the books on the shelf,
 * the ladder choice, the recording switch and clearing the log. Every change goes through
 * InputStatsKeeper, whose Changed event redraws the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Weldevo.Core.Stats;

namespace Weldevo.App;

public partial class StatsWindow : Window
{
    private readonly InputStatsKeeper _stats;
    private readonly Action<string> _log;

    /// True while Refresh sets the controls, so their events do not write back.
    private bool _refreshing;

    public StatsWindow(InputStatsKeeper stats, Action<string> log)
    {
        _stats = stats;
        _log = log;
        InitializeComponent();

        Icon = SettingsWindow.ProgramIcon();
        Title = Ui.Text("StatsTitle");
        CountsLabel.Text = Ui.Text("StatsCounts");
        LadderLabel.Text = Ui.Text("StatsLadder");
        ShelfLabel.Text = Ui.Text("StatsShelf");
        RecordingBox.Content = Ui.Text("StatsRecording");
        ClearButton.Content = Ui.Text("StatsClear");
        // The catalog does not change while the program runs, so the ladders are listed once.
        foreach (var ladder in _stats.Catalog?.Ladders ?? [])
            LadderBox.Items.Add(new ComboBoxItem { Content = Ui.Text("StatsLadder." + ladder.Id), Tag = ladder.Id });

        Refresh();
        _stats.Changed += Refresh;
        Closed += (_, _) => _stats.Changed -= Refresh;
    }

    private void Refresh()
    {
        _refreshing = true;
        var tally = _stats.Total.Tally;
        CountsText.Text = string.Join("\n", TallyUnits.All.Where(u => tally[u] > 0).Select(u => InputStatsKeeper.Count(tally[u], u)));
        SavedText.Text = Ui.Text("StatsSaved", InputStatsKeeper.Duration(_stats.SavedSeconds));
        if (_stats.Ladder is { } ladder)
        {
            var value = _stats.Value(ladder);
            ValueText.Text = InputStatsKeeper.Count(value, ladder.Unit);
            NextText.Text = ladder.NextAt(value) is { } next
                ? Ui.Text("StatsNext", InputStatsKeeper.Title(next, ladder))
                : Ui.Text("StatsLadderDone");
            Cat.Source = StatsCatArt.Render(ladder.LevelAt(value), 132);
            LadderBox.SelectedItem = LadderBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == ladder.Id);
        }
        ShelfList.ItemsSource = _stats.Shelf().Select(s => InputStatsKeeper.Title(s.Book, s.Ladder)).ToList();
        RecordingBox.IsChecked = _stats.Recording;
        _refreshing = false;
    }

    private void OnLadder(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || LadderBox.SelectedItem is not ComboBoxItem { Tag: string id } || id == _stats.Ladder?.Id) return;
        _log("stats: ladder " + id);
        _stats.ChooseLadder(id);
    }

    private void OnRecording(object sender, RoutedEventArgs e)
    {
        if (_refreshing) return;
        var on = RecordingBox.IsChecked == true;
        _log("stats: recording " + (on ? "on" : "off"));
        _stats.SetRecording(on);
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, Ui.Text("StatsClearAsk"), Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning)
            != MessageBoxResult.OK) return;
        _stats.Clear();
    }
}
