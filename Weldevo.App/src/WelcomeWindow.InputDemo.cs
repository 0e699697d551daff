/*
 * Runs the live try-it page, where the dictation controller is lent to a DemoSink. The sink posts
 * the controller's take reports to the window's thread. TakeEnded resets three result columns,
 * ColumnReady stores and renders each result, and RenderColumn marks the differences against the
 * previous column. A microphone meter reports peaks from its own thread into a shared float, and a
 * 50 ms timer drains it into a decaying level bar. UpdateTry lends the controller only while the
 * page is current, speech is ready and the window is active; StopTry sets _closed, which stops
 * every posted report.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Weldevo.Core.Models;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;
using Weldevo.Windows;

namespace Weldevo.App;

public partial class WelcomeWindow
{
    /// <summary>
    /// Zero-based index of the eighth page; ApplyLayout also checks it to widen the page area.
    /// </summary>
    private const int TryPage = 7;

    /// <summary>
    /// Order of both the columns and the end buttons.
    /// </summary>
    private static readonly DictationMode[] TryOrder = [DictationMode.Raw, DictationMode.Verbatim, DictationMode.Clean];

    private DemoSink? _sink;
    private MicrophoneLevelMeter? _tryMeter;
    /// <summary>
    /// Written by the meter's callback through compare-and-swap and taken and reset by each timer
    /// tick.
    /// </summary>
    private float _tryPeak;
    /// <summary>
    /// The level shown on the bar; it falls by 0.05 per tick unless a louder peak arrives.
    /// </summary>
    private double _tryBar;
    /// <summary>
    /// Set once a take has produced a peak above 0.4; it stops the silence hint from showing.
    /// </summary>
    private bool _tryHeard;
    private DateTime _tryMeterStarted;
    private bool _tryMixed;
    /// <summary>
    /// Set once by StopTry; checked by every posted action so that nothing runs after close.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// 50 ms gives 20 ticks a second, so a full bar decays to empty in one second.
    /// </summary>
    private readonly DispatcherTimer _tryTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly Dictionary<DictationMode, TryColumn> _columns = [];
    /// <summary>
    /// Each column's text for the current take; it also serves as the reference for marking the
    /// next column.
    /// </summary>
    private readonly Dictionary<DictationMode, string> _results = [];

    // The words heard so far, on a card under the buttons.
    private readonly HeardCard _tryCard = new() { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };

    // A take has ended with one of the keys: every column waits for its result, the ending key's
    // column is marked.
    private void TakeEnded(DictationMode endKey)
    {
        // Cleared so a column is never marked against the previous take's result.
        _results.Clear();
        TryError.Visibility = Visibility.Collapsed;
        TryColumns.Visibility = Visibility.Visible;
        TryLegend.Visibility = Visibility.Visible;
        foreach (var (mode, column) in _columns)
        {
            var ending = mode == endKey;
            column.Badge.Visibility = ending ? Visibility.Visible : Visibility.Collapsed;
            // A resource reference, so the border follows the window's accent overrides and theme
            // changes.
            column.Box.SetResourceReference(
                Border.BorderBrushProperty,
                ending ? "AccentFillColorDefaultBrush" : "CardStrokeColorDefaultBrush");
            column.Box.BorderThickness = new Thickness(ending ? 2 : 1);
            column.Time.Text = "";
            // Runs left by RenderColumn are cleared before the pending text is set.
            column.Body.Inlines.Clear();
            column.Body.Text = Ui.Text("W8Pending");
            column.Body.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            column.Note.Visibility = Visibility.Collapsed;
        }
        RefreshTryState();
    }

    // `text` is null for a column that produced no result: its card shows a dash.
    private void ColumnReady(DictationMode column, string? text, double seconds, DictationError? notice)
    {
        var card = _columns[column];
        // No result is stored for a null text, so a column that depends on this one shows its own
        // text unmarked.
        if (text is null)
        {
            card.Body.Text = "—";
        }
        else
        {
            _results[column] = text;
            card.Time.Text = Ui.Text("W8Seconds", seconds.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture));
        }
        if (notice is not null)
        {
            card.Note.Text = Ui.For(notice).Title;
            card.Note.Visibility = Visibility.Visible;
        }
        // Every column is rendered again because a new result can change how another is marked. If
        // cleanup arrives before translate, it first shows plain and gets its marks when translate
        // arrives.
        foreach (var mode in TryOrder)
        {
            RenderColumn(mode);
        }
    }

    // The cleanup column is marked against the translate column's result, the translate column
    // against the verbatim one: changed words are underlined, or struck through in the translate
    // column.
    private void RenderColumn(DictationMode mode)
    {
        // A column still waiting keeps its pending text.
        if (!_results.TryGetValue(mode, out var result))
        {
            return;
        }
        var body = _columns[mode].Body;
        body.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        body.Inlines.Clear();
        // Verbatim has no reference and is always shown plain.
        var reference = mode switch
        {
            DictationMode.Clean => _results.GetValueOrDefault(DictationMode.Raw),
            DictationMode.Raw => _results.GetValueOrDefault(DictationMode.Verbatim),
            _ => null,
        };
        if (reference is null)
        {
            body.Text = result;
            return;
        }
        // CharDiff.Runs splits the result into runs and flags each one as same as the reference or
        // changed.
        foreach (var (text, same) in CharDiff.Runs(result, reference))
        {
            var run = new System.Windows.Documents.Run(text);
            if (!same && mode == DictationMode.Raw)
            {
                run.TextDecorations = TextDecorations.Strikethrough;
                run.SetResourceReference(System.Windows.Documents.Run.ForegroundProperty, "TextFillColorSecondaryBrush");
            }
            else if (!same && !string.IsNullOrWhiteSpace(text))
            {
                run.TextDecorations = TextDecorations.Underline;
                run.FontWeight = FontWeights.SemiBold;
            }
            body.Inlines.Add(run);
        }
    }

    private void TryCancelled()
    {
        _results.Clear();
        TryError.Visibility = Visibility.Collapsed;
        TryColumns.Visibility = Visibility.Collapsed;
        TryLegend.Visibility = Visibility.Collapsed;
        // The cancel hides the columns, and the buttons are rebuilt for the new phase.
        RefreshTryState();
    }

    private void TryFailed(DictationError error)
    {
        var report = Ui.For(error);
        TryError.Text = string.IsNullOrWhiteSpace(report.Body) ? report.Title : report.Title + "\n" + report.Body;
        TryError.Visibility = Visibility.Visible;
        // Columns that already hold results stay visible under the error.
        if (_results.Count == 0)
        {
            TryColumns.Visibility = Visibility.Collapsed;
            TryLegend.Visibility = Visibility.Collapsed;
        }
    }

    private void StartTryMeter()
    {
        try
        {
            // If the microphone can't be opened, the hint shows at once and the timer is not
            // started.
            _tryMeter = MicrophoneLevelMeter.Start(_host.Settings.MicrophoneId);
        }
        catch (RecorderException ex)
        {
            _host.Log("try-it meter: " + ex.Message);
            TryMicHint.Text = Ui.Text("W8Silent");
            TryMicHint.Visibility = Visibility.Visible;
            return;
        }
        // A lock-free maximum. With 0.3 stored and a 0.5 peak, the swap succeeds. If another
        // report stored 0.6 in between, the swap fails and the value is read again; 0.5 is not
        // greater than 0.6, so the loop ends.
        _tryMeter.Level += peak =>
        {
            float current;
            do { current = Volatile.Read(ref _tryPeak); } while (peak > current
                && Interlocked.CompareExchange(ref _tryPeak, peak, current) != current);
        };
        // A new meter starts with an empty bar, nothing heard and a fresh silence clock.
        _tryBar = 0;
        _tryHeard = false;
        _tryMeterStarted = DateTime.UtcNow;
        TryMicHint.Visibility = Visibility.Collapsed;
        _tryTimer.Start();
    }

    private void StopTryMeter()
    {
        _tryTimer.Stop();
        _tryMeter?.Dispose();
        _tryMeter = null;
        TryLevel.Value = 0;
    }

    private void TryTick(object? sender, EventArgs e)
    {
        // Exchange takes the peak gathered since the last tick and resets it to 0, so each tick
        // sees only new audio.
        var peak = MicrophoneLevelMeter.ToBar(Interlocked.Exchange(ref _tryPeak, 0f));
        _tryBar = Math.Max(peak, _tryBar - 0.05);
        TryLevel.Value = _tryBar;
        if (peak > 0.4)
        {
            _tryHeard = true;
            TryMicHint.Visibility = Visibility.Collapsed;
        }
        else if (!_tryHeard && _controller.Phase == DictationPhase.Listening
                 && DateTime.UtcNow - _tryMeterStarted > TimeSpan.FromSeconds(8))
        {
            TryMicHint.Text = Ui.Text("W8Silent");
            TryMicHint.Visibility = Visibility.Visible;
        }
    }

    private sealed record TryColumn(Border Box, TextBlock Title, Border Badge, TextBlock Time, TextBlock Body, TextBlock Note);

    private void InitTry()
    {
        // Three columns are built in TryOrder and kept by mode. The phase subscription made here
        // is removed in StopTry.
        _sink = new DemoSink(this);
        foreach (var mode in TryOrder)
        {
            var title = new TextBlock { Style = (Style)Resources["Strong"] };
            var badge = new Border
            {
                Style = (Style)Resources["Badge"],
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Child = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold },
            };
            ((TextBlock)badge.Child).SetResourceReference(TextBlock.ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
            var time = new TextBlock { Style = (Style)Resources["Small"], HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(time, Dock.Right);
            head.Children.Add(time);
            head.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { title, badge } });
            var body = new TextBlock { Style = (Style)Resources["Strong"], FontWeight = FontWeights.Normal, LineHeight = 24 };
            var note = new TextBlock { Style = (Style)Resources["Small"], Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            note.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");
            var box = new Border
            {
                Style = (Style)Resources["Card"],
                Margin = new Thickness(0, 0, 12, 12),
                BorderThickness = new Thickness(1),
                Child = new StackPanel { Children = { head, body, note } },
            };
            _columns[mode] = new TryColumn(box, title, badge, time, body, note);
            TryColumns.Children.Add(box);
        }

        _tryTimer.Tick += TryTick;
        _controller.PhaseChanged += OnControllerPhase;
        _tryCard.SetResourceReference(BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        _tryCard.SetResourceReference(BorderBrushProperty, "CardStrokeColorDefaultBrush");
        TryHeardHost.Content = _tryCard;
    }

    private void TryHeardText(string text)
    {
        // Text that arrives after listening has ended is ignored.
        if (_controller.Phase != DictationPhase.Listening)
        {
            return;
        }
        // The brush and the contrast choice are taken when the card first appears for a take.
        if (!_tryCard.Shown)
        {
            _tryCard.TextBrush = (Brush)FindResource("TextFillColorPrimaryBrush");
            _tryCard.Plain = SystemParameters.HighContrast;
        }
        _tryCard.Add(text);
    }

    private void StopTry()
    {
        _closed = true;
        _controller.PhaseChanged -= OnControllerPhase;
        // The controller is released only if this window's sink still holds it.
        if (_controller.Demo == _sink)
        {
            _controller.Demo = null;
        }
        StopTryMeter();
        _tryCard.Reset();
    }

    // The demo takes the controller only while the try-it page is shown, the speech model is
    // there and the window is active.
    private void UpdateTry()
    {
        if (_sink is null || _closed)
        {
            return;
        }
        var wantsDemo = _page == TryPage && _downloads.AsrReady;
        // Deactivating the window returns the controller but keeps the meter running; the meter
        // stops only when the page is left or speech is not ready.
        var active = wantsDemo && IsActive;
        if (active)
        {
            _controller.Demo = _sink;
        }
        else if (_controller.Demo == _sink)
        {
            _controller.Demo = null;
        }
        if (active && _tryMeter is null)
        {
            StartTryMeter();
        }
        else if (!wantsDemo)
        {
            StopTryMeter();
        }
    }

    private void ShowTry()
    {
        var ready = _downloads.AsrReady;
        TryWaiting.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        TryArea.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        // While speech is not ready, the page shows why. UpdateTry then releases the controller
        // and stops the meter.
        if (!ready)
        {
            TryWaitingText.Text = _downloads.State == DownloadState.Downloading
                ? Ui.Text("W8Waiting", Ui.Text("DlAsr")) : Ui.Text("W8NotStarted");
            UpdateTry();
            return;
        }
        var said = Ui.Demo(DemoLanguage);
        TryIntro.Text = Ui.Text("W8Intro", KeyName(DictationMode.Clean));
        // The mixed sentence joins its lines with spaces, and the button label names the other
        // mode.
        TrySentence.Text = _tryMixed ? string.Join(" ", said.Mixed) : said.Said;
        TrySwitch.Content = Ui.Text(_tryMixed ? "W8TrySingle" : "W8TryMixed");
        foreach (var mode in TryOrder)
        {
            var column = _columns[mode];
            column.Title.Text = $"{KeyName(mode)} · {Ui.ModeName(mode)}";
            ((TextBlock)column.Badge.Child).Text = Ui.Text("W8YourKey");
        }
        RefreshTryState();
        UpdateTry();
    }

    private void TrySwitch_Click(object sender, RoutedEventArgs e)
    {
        // Each press toggles between the single and the mixed demo sentence, and the page is
        // redrawn.
        _tryMixed = !_tryMixed;
        ShowTry();
    }

    private void OnControllerPhase(DictationPhase phase)
    {
        // Redraws on the window's thread, and only if the window is still open and showing the
        // try-it page.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (!_closed && _page == TryPage)
            {
                RefreshTryState();
            }
        });
    }

    private void RefreshTryState()
    {
        var phase = _controller.Phase;
        // The heard card belongs to a take that is listening; any other phase folds it away.
        if (phase != DictationPhase.Listening)
        {
            _tryCard.Collapse(null);
        }
        TryState.Text = Ui.Text(
            phase == DictationPhase.Listening ? "W8Listening"
            : phase == DictationPhase.Processing ? "W8Working"
            : "W8Idle");
        TryButtons.Children.Clear();
        // Idle offers one start button, which presses the cleanup key. Listening offers one end
        // button per key, with cleanup as the accent button. Every phase other than idle adds a
        // cancel button.
        if (phase == DictationPhase.Idle)
        {
            TryButtons.Children.Add(TryButton(Ui.Text("W8Start"), DictationMode.Clean, accent: true));
        }
        else if (phase == DictationPhase.Listening)
        {
            foreach (var mode in TryOrder)
            {
                TryButtons.Children.Add(TryButton(Ui.Text("W8EndWith", KeyName(mode)), mode, accent: mode == DictationMode.Clean));
            }
        }
        if (phase != DictationPhase.Idle)
        {
            var cancel = new Button { Content = $"{Ui.Text("CancelKeyName")} ({_host.Settings.CancelKey.ToBinding()})", Margin = new Thickness(8, 0, 0, 0), MinWidth = 96 };
            cancel.Click += (_, _) =>
            {
                // The cancel runs on a pool thread so the UI thread is not held; failures are
                // logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _controller.CancelAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _host.Log($"try-it cancel failed: {ex}");
                    }
                });
            };
            TryButtons.Children.Add(cancel);
        }
    }

    private Button TryButton(string text, DictationMode mode, bool accent)
    {
        var button = new Button { Content = text, Margin = new Thickness(8, 0, 0, 0), MinWidth = 96 };
        if (accent)
        {
            button.Style = (Style)FindResource("AccentButtonStyle");
        }
        button.Click += (_, _) =>
        {
            // The press runs on a pool thread with ConfigureAwait(false), so the UI thread is not
            // held; failures are logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _controller.PressAsync(mode).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _host.Log($"try-it press failed: {ex}");
                }
            });
        };
        return button;
    }

    // Receives the controller's demo reports on its threads and plays them on the window's,
    // unless the window has closed by then.
    private sealed class DemoSink : IDemoSink
    {
        private readonly WelcomeWindow _window;

        public DemoSink(WelcomeWindow window)
        {
            _window = window;
        }

        /// <summary>
        /// Each report the controller makes is wrapped and posted to the window's dispatcher.
        /// </summary>
        public void TakeEnded(DictationMode endKey) => Post(() => _window.TakeEnded(endKey));

        public void ColumnReady(DictationMode column, string? text, double seconds, DictationError? notice)
            => Post(() => _window.ColumnReady(column, text, seconds, notice));

        public void Error(DictationError error) => Post(() => _window.TryFailed(error));

        public void Done() => Post(_window.RefreshTryState);

        public void Cancelled() => Post(_window.TryCancelled);

        public void Heard(string text) => Post(() => _window.TryHeardText(text));

        private void Post(Action action)
        {
            _ = _window.Dispatcher.BeginInvoke(() =>
            {
                // Work still queued after StopTry is dropped here.
                if (!_window._closed)
                {
                    action();
                }
            });
        }
    }
}
