/*
 * Shows a modal confirmation dialog whose result is true only when the user ticks the checkbox and
 * then presses the connect button. ShowConfirmAsync is the entry point: a set SkipPredicate
 * answers for the message without building any window, and a set OpenedCallback receives the
 * window once it opens. The connect button starts disabled, and OnTickChanged keeps it in step
 * with the tick. The button handlers and Escape record the choice in _ok before closing, and
 * ShowConfirmAsync reads it after ShowDialog completes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Rendering;
using UiText = Resources.UiText;

namespace Diagnostics;

sealed class ConfirmWindow : Window
{
    /// <summary>
    /// Fixed width of the body stack panel; with SizeToContent the window's width follows from it
    /// plus the body and footer padding.
    /// </summary>
    public const double RONG = 540;

    internal CheckBox Tick { get; }

    internal Button ConnectButton { get; }

    internal Button LaterButton { get; }

    internal TextBlock[] Labels { get; }

    /// <summary>
    /// When non-null, ShowConfirmAsync returns this function's answer for the message and no window
    /// is created.
    /// </summary>
    internal static Func<string, bool>? SkipPredicate;

    /// <summary>
    /// Hooked onto Opened before ShowDialog, so it runs when the dialog first opens and receives
    /// the live window.
    /// </summary>
    internal static Action<ConfirmWindow>? OpenedCallback;

    /// <summary>
    /// Stays false unless the connect handler sets it, so closing from the title bar yields false.
    /// </summary>
    private bool _ok;

    private ConfirmWindow(string message)
    {
        Title = DialogTexts.TieuDeCuaSo;
        CanResize = false;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Bind(BackgroundProperty, this.GetResourceObservable(UiText.Bcx()));
        TextBlock question = new() { Text = DialogTexts.QuestionText, FontSize = 17, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10) };
        // The status text depends only on whether the message equals one resource string, compared
        // with ordinary string equality.
        TextBlock status = new() { Text = DialogTexts.ChooseStatusMessage(message == UiText.BGo()), FontSize = 14, LineHeight = 20, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 12) };
        TextBlock warning = new() { Text = DialogTexts.CanhBao, FontSize = 14, LineHeight = 20, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 14) };
        question.Bind(TextBlock.ForegroundProperty, question.GetResourceObservable(UiText.BDA()));
        status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable(UiText.BDA()));
        warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable(UiText.BDd()));
        TextBlock tickText = new() { Text = DialogTexts.Tick, FontSize = 14, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
        tickText.Bind(TextBlock.ForegroundProperty, tickText.GetResourceObservable(UiText.BDA()));
        Tick = new() { Content = tickText, Margin = new(0, 0, 0, 4) };
        // Includes the tick's own text block, not only the three texts in the body.
        Labels = [question, status, warning, tickText];

        // Disabled until ticked, so IsDefault lets Enter confirm only after the box is checked.
        ConnectButton = new() { Content = DialogTexts.ReconnectButtonText, MinWidth = 112, HorizontalContentAlignment = HorizontalAlignment.Center, IsEnabled = false, IsDefault = true };
        LaterButton = new() { Content = DialogTexts.BackButtonText, MinWidth = 112, HorizontalContentAlignment = HorizontalAlignment.Center, IsCancel = true };
        ConnectButton.Classes.Add(UiText.BDz());
        ConnectButton.Classes.Add(UiText.Bdb());
        LaterButton.Classes.Add(UiText.BDz());

        Tick.IsCheckedChanged += OnTickChanged;
        ConnectButton.Click += OnConnectClick;
        LaterButton.Click += OnLaterClick;
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(ConnectButton);
        buttons.Children.Add(LaterButton);
        Border footer = new() { Child = buttons, Padding = new(22, 10), BorderThickness = new(0, 1, 0, 0) };
        footer.Bind(Border.BackgroundProperty, footer.GetResourceObservable(UiText.BcY()));
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable(UiText.Bcz()));
        StackPanel body = new() { Width = RONG };
        foreach (Control item in new Control[] { question, status, warning, Tick }) body.Children.Add(item);
        // The footer is added first and docked to the bottom, so the body border, added last,
        // fills the remaining space.
        DockPanel root = new();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new Border { Child = body, Padding = new(22, 18, 22, 12) });
        Content = root;
        KeyDown += OnKeyDown;
        Opened += OnOpened;
    }

    internal static async Task<bool> ShowConfirmAsync(Window owner, string message)
    {
        if (SkipPredicate is not null)
            return SkipPredicate(message);
        ConfirmWindow window = new(message);
        if (OpenedCallback is not null)
            window.Opened += (_, _) => OpenedCallback(window);
        await window.ShowDialog(owner);
        // Both the recorded choice and the current tick are required; IsChecked is nullable and a
        // null value counts as not ticked.
        return window._ok && window.Tick.IsChecked == true;
    }

    private void OnTickChanged(object? sender, RoutedEventArgs e)
    {
        ConnectButton.IsEnabled = Tick.IsChecked == true;
    }

    private void OnConnectClick(object? sender, RoutedEventArgs e)
    {
        // Repeats the tick check so a click can never produce a true result without the tick.
        if (Tick.IsChecked == true) { _ok = true; Close(); }
    }

    private void OnLaterClick(object? sender, RoutedEventArgs e) { _ok = false; Close(); }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { _ok = false; Close(); }
    }

    /// <summary>
    /// Initial focus goes to the tick rather than to the default button, which is still disabled at
    /// this point.
    /// </summary>
    private void OnOpened(object? sender, EventArgs e) => Tick.Focus(NavigationMethod.Unspecified);
}
