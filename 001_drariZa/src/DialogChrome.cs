using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace drariZa;

// The chrome of DeviceNameWindow (rounded dark shell, header, accent buttons), shared by the code-built dialogs.
internal static class DialogChrome
{
    public static readonly Brush Muted = Rgb(142, 168, 197);
    public static readonly Brush Line = Rgb(39, 75, 112);

    public static SolidColorBrush Rgb(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

    public static Image Logo() => new()
    {
        Source = new BitmapImage(new Uri("Resources/app-logo.png", UriKind.Relative)),
        Width = 38,
        Height = 38,
        Stretch = Stretch.Uniform
    };

    // Esc, the × button and closing leave DialogResult false; the caller's buttons set it true.
    public static void Build(Window window, string title, string subtitle, double width, UIElement body, UIElement icon, params Button[] buttons)
    {
        window.Title = title;
        window.Width = width;
        window.SizeToContent = SizeToContent.Height;
        window.ResizeMode = ResizeMode.NoResize;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.WindowStyle = WindowStyle.None;
        window.AllowsTransparency = true;
        window.Background = Brushes.Transparent;
        window.Foreground = Brushes.White;

        var header = new Grid { Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 14) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.MouseLeftButtonDown += (_, e) =>
        {
            try
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                    window.DragMove();
            }
            catch
            {
            }
        };

        var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 22, FontWeight = FontWeights.Black, TextWrapping = TextWrapping.Wrap, Foreground = Rgb(238, 247, 255) });
        text.Children.Add(Label(subtitle));
        var left = new DockPanel();
        left.Children.Add(icon);
        left.Children.Add(text);
        header.Children.Add(left);

        var close = new Button
        {
            Content = "×",
            Width = 32,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Top,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand,
            Foreground = Rgb(255, 220, 232),
            Background = Rgb(42, 20, 33),
            BorderBrush = Rgb(111, 49, 80)
        };
        close.Click += (_, _) => window.DialogResult = false;
        Grid.SetColumn(close, 1);
        header.Children.Add(close);

        var buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        foreach (var button in buttons)
            buttonsPanel.Children.Add(button);

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(buttonsPanel, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(buttonsPanel);
        root.Children.Add(body);

        window.Content = new Border
        {
            Background = Rgb(7, 16, 26),
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(26),
            Padding = new Thickness(20),
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 28, ShadowDepth = 0, Opacity = 0.42 },
            Child = root
        };

        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                window.DialogResult = false;
        };
    }

    public static void Build(Window window, string title, string subtitle, double width, UIElement body, params Button[] buttons)
        => Build(window, title, subtitle, width, body, Logo(), buttons);

    // The primary button answers Enter.
    public static Button Button(string text, bool primary, double width = 108) => new()
    {
        Content = text,
        Width = width,
        Height = 35,
        Margin = new Thickness(6, 0, 0, 0),
        FontWeight = FontWeights.Bold,
        Cursor = Cursors.Hand,
        Padding = new Thickness(10, 6, 10, 6),
        IsDefault = primary,
        Background = primary ? Rgb(58, 208, 255) : Rgb(17, 36, 58),
        Foreground = primary ? Rgb(3, 16, 29) : Brushes.White,
        BorderBrush = primary ? Rgb(142, 231, 255) : Line,
        BorderThickness = new Thickness(1)
    };

    // A button that sets DialogResult true after onOk, unless onOk returns false.
    public static Button Ok(Window window, string text, Func<bool>? onOk = null)
    {
        var ok = Button(text, true);
        ok.Click += (_, _) =>
        {
            if (onOk?.Invoke() != false)
                window.DialogResult = true;
        };
        return ok;
    }

    public static Button Cancel(Window window)
    {
        var cancel = Button("Отмена", false, 96);
        cancel.Click += (_, _) => window.DialogResult = false;
        return cancel;
    }

    public static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = Muted,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 8, 2, 4)
    };

    public static T Input<T>(T input) where T : Control
    {
        input.MinHeight = 36;
        input.FontSize = 14;
        input.Padding = new Thickness(11, 7, 11, 7);
        input.Background = Rgb(9, 18, 31);
        input.Foreground = Brushes.White;
        input.BorderBrush = Line;
        input.BorderThickness = new Thickness(1);
        return input;
    }

    // One line per item, the first selected; a double click means OK. Selected(list, items) reads the pick back.
    public static ListBox List<T>(Window window, IList<T> items, Func<T, string> line, int selected = 0)
    {
        var list = Input(new ListBox { ItemsSource = items.Select(line).ToList(), MaxHeight = 320, SelectedIndex = selected });
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedIndex >= 0)
                window.DialogResult = true;
        };
        return list;
    }

    public static T? Selected<T>(ListBox list, IList<T> items) where T : class
        => list.SelectedIndex >= 0 ? items[list.SelectedIndex] : null;

    public static StackPanel Stack(params UIElement[] children)
    {
        var stack = new StackPanel();
        foreach (var child in children)
            stack.Children.Add(child);
        return stack;
    }
}
