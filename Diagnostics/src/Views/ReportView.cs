using Avalonia;
using Avalonia.Controls;

namespace Views;

/// <summary>
/// The screen MainWindow shows for a key that has no screen of its own: the key's name, nothing
/// more.
/// </summary>
internal sealed class ReportView : UserControl
{
    internal ReportView(string name)
    {
        Content = new TextBlock { Text = name, Margin = new Thickness(24) };
    }
}
