using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Diagnostics;
using Mirovia.Preview;
using Rendering;
using UiText = global::Resources.UiText;

namespace Views;

/// <summary>
/// The About screen that Home opens: a header with a back button and the help text. Back returns
/// to the screen shown before.
/// </summary>
internal sealed class HelpView : UserControl
{
    internal HelpView(MainWindow w)
    {
        var header = HeaderBorderFactory.CreateHeader(out var back, out var title);
        title.Text = UiLabels.GioiThieu;
        back.Content = DialogLabels.Dong;
        back.Click += (_, _) => w.RevertToPreviousScreen();
        var body = new TextBlock { Text = UiText.HelpText(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 18) };
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(new ScrollViewer { Content = body });
        Content = root;
    }
}
