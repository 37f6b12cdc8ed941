/*
 * Shows a modal, styled message box and reports which button closed it. The public helpers fix the
 * icon kind and the button captions, and all of them go through Show. Show builds the icon and a
 * scrollable message body, makes three answer buttons and hands them with the window to
 * DialogChrome.Build, then blocks in ShowDialog. A local result variable, shared between Show and
 * the button click handlers, carries the answer back and stays Cancel unless a button is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using static drariZa.DialogChrome;

namespace drariZa;

public static class AppDialog
{
    /// <summary>
    /// The secondary and cancel captions are empty, so only the OK button is visible.
    /// </summary>
    public static void Info(Window? owner, string title, string message)
        => Show(owner, AppDialogKind.Info, title, message, "OK", "", "");

    public static void Warning(Window? owner, string title, string message)
        => Show(owner, AppDialogKind.Warning, title, message, "OK", "", "");

    /// <summary>
    /// True only when Да (Primary) is clicked; Нет, Esc or closing the window all give false.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string message)
        => Show(owner, AppDialogKind.Question, title, message, "Да", "", "Нет") == AppDialogChoice.Primary;

    // An empty secondaryText hides that button. The cancelText button answers Tertiary; Esc or close answers Cancel.
    public static AppDialogChoice Choice(Window? owner, string title, string message, string primaryText, string secondaryText, string cancelText)
        => Show(owner, AppDialogKind.Question, title, message, primaryText, secondaryText, cancelText);

    private static AppDialogChoice Show(Window? owner, AppDialogKind kind, string title, string message,
        string primaryText, string secondaryText, string cancelText)
    {
        var window = new Window();
        var result = AppDialogChoice.Cancel;

        // Each click handler writes the shared result and sets DialogResult, which ends
        // ShowDialog. DialogResult is true only for Primary, but Show returns result, so the exact
        // choice is kept.
        Button Answer(string text, bool primary, AppDialogChoice choice)
        {
            var button = Button(text, primary, double.NaN);
            button.MinWidth = 96;
            button.Click += (_, _) =>
            {
                result = choice;
                window.DialogResult = choice == AppDialogChoice.Primary;
            };
            // An empty caption still produces a button, so the Build call always gets three, but
            // the button is collapsed and takes no space.
            if (string.IsNullOrEmpty(text))
                button.Visibility = Visibility.Collapsed;
            return button;
        }

        var (glyph, color) = kind switch
        {
            AppDialogKind.Warning => ("!", Rgb(255, 184, 77)),
            AppDialogKind.Question => ("?", Rgb(142, 231, 255)),
            _ => ("i", Rgb(58, 208, 255))
        };
        var icon = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(19),
            Background = color,
            Child = new TextBlock
            {
                Text = glyph,
                FontSize = 22,
                FontWeight = FontWeights.Black,
                Foreground = Rgb(3, 16, 29),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var body = new ScrollViewer
        {
            MaxHeight = 380,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock { Text = message, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 2, 0) }
        };

        Build(window, title, "drariZa", 540, body, icon,
            Answer(cancelText, false, AppDialogChoice.Tertiary),
            Answer(secondaryText, false, AppDialogChoice.Secondary),
            Answer(primaryText, true, AppDialogChoice.Primary));

        // WPF rejects an Owner that has never been shown, so the owner is used only when it
        // already has a native handle; otherwise the dialog is centred on the screen.
        if (owner != null && new WindowInteropHelper(owner).Handle != IntPtr.Zero)
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        window.ShowDialog();
        return result;
    }
}
