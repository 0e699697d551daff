/*
 * The hardware survey's pieces of interface that Settings and the welcome window share: the card
 * with its yes and no choice, and the preview of the report exactly as it would be sent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Weldevo.App;

public static class SurveyUi
{
    /// <summary>
    /// The survey card: title, description with a preview link, yes and no, and a note that stays
    /// hidden until the caller shows it (finish pressed with neither picked). Picking either hides it.
    /// </summary>
    /// <param name="answer">The choice to show checked; null checks neither.</param>
    /// <param name="owner">The window the preview belongs to.</param>
    public static (FrameworkElement panel, RadioButton on, RadioButton off, TextBlock note) Choice(
        bool? answer, Func<Window> owner, HardwareSurveyService service)
    {
        var title = new TextBlock { Text = Ui.Text("SurveyTitle") };
        title.SetResourceReference(FrameworkElement.StyleProperty, "CardTitle");
        var desc = new TextBlock { TextWrapping = TextWrapping.Wrap };
        desc.SetResourceReference(FrameworkElement.StyleProperty, "CardDesc");
        desc.Inlines.Add(new Run(Ui.Text("SurveyDesc") + " "));
        var link = new Hyperlink(new Run(Ui.Text("SurveyPreview")));
        link.Click += (_, _) => ShowPreview(owner(), service);
        desc.Inlines.Add(link);
        // Two radio buttons under one parent form one group of their own.
        var on = new RadioButton { Content = Ui.Text("SurveyYes"), IsChecked = answer == true, Margin = new Thickness(0, 8, 0, 0) };
        var off = new RadioButton { Content = Ui.Text("SurveyNo"), IsChecked = answer == false, Margin = new Thickness(0, 4, 0, 0) };
        var note = new TextBlock { Text = Ui.Text("SurveyNeedAnswer"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        note.SetResourceReference(FrameworkElement.StyleProperty, "ErrorText");
        on.Checked += (_, _) => note.Visibility = Visibility.Collapsed;
        off.Checked += (_, _) => note.Visibility = Visibility.Collapsed;
        var panel = new StackPanel();
        panel.Children.Add(title);
        panel.Children.Add(desc);
        panel.Children.Add(on);
        panel.Children.Add(off);
        panel.Children.Add(note);
        return (panel, on, off, note);
    }

    /// <summary>Shows the report this machine gives now, as the JSON that would be sent.</summary>
    public static async void ShowPreview(Window owner, HardwareSurveyService service)
    {
        string json;
        try { json = (await service.ReportAsync()).Json(); }
        catch (Exception x) when (HardwareSurveyService.CannotReport(x))
        {
            json = x.Message;
        }
        var text = new TextBox
        {
            Text = json,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(12),
        };
        var window = new Window
        {
            Title = Ui.Text("SurveyPreview"),
            Content = text,
            Width = 460,
            Height = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        if (owner.IsLoaded) window.Owner = owner;
        window.ShowDialog();
    }
}
