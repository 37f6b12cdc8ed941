/*
 * Asks the user for a device name in a borderless, fixed-size window and exposes the trimmed text
 * through DeviceName. The constructor builds a rounded, shadowed shell around a four-row grid: a
 * header with the logo and a close button, a hint, the text box and the buttons. Cancel, the ×
 * button and Esc set DialogResult to false. Создать and Enter set it to true only when the trimmed
 * name has at least two characters. Setting DialogResult closes the window only when it was opened
 * with ShowDialog, after which the caller reads DeviceName.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace drariZa;

public sealed class DeviceNameWindow : Window
{
    /// <summary>
    /// Computed from the text box on every read, so leading and trailing spaces never reach the
    /// caller.
    /// </summary>
    public string DeviceName => _name.Text.Trim();
    private readonly TextBox _name = new();

    public DeviceNameWindow(string defaultName = "")
    {
        Title = "Новое устройство";
        Width = 460;
        Height = 300;
        MinWidth = 460;
        MinHeight = 300;
        // Min, max and actual size are all equal, so the window stays 460×300.
        MaxWidth = 460;
        MaxHeight = 300;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // WPF allows AllowsTransparency only with WindowStyle.None. Together with the transparent
        // background, this lets the rounded Border draw the whole visible frame, shadow included.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Foreground = Brushes.White;

        var shell = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(7, 16, 26)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(39, 75, 112)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(26),
            Padding = new Thickness(20),
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 28,
                ShadowDepth = 0,
                Opacity = 0.42
            }
        };

        var root = new Grid();
        shell.Child = root;

        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = BuildHeader();
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var hint = new TextBlock
        {
            Text = "Введите понятное имя для устройства: например “Домашний ПК”, “Ноутбук” или “Телефон”.",
            Foreground = new SolidColorBrush(Color.FromRgb(142, 168, 197)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 0, 2, 16)
        };
        Grid.SetRow(hint, 1);
        root.Children.Add(hint);

        // A blank default falls back to the computer's name, so the box never starts empty.
        _name.Text = string.IsNullOrWhiteSpace(defaultName) ? Environment.MachineName : defaultName;
        _name.Height = 42;
        _name.FontSize = 15;
        _name.Padding = new Thickness(13, 8, 13, 8);
        _name.Background = new SolidColorBrush(Color.FromRgb(9, 18, 31));
        _name.Foreground = Brushes.White;
        _name.BorderBrush = new SolidColorBrush(Color.FromRgb(39, 75, 112));
        _name.BorderThickness = new Thickness(1);
        Grid.SetRow(_name, 2);
        root.Children.Add(_name);

        var buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };

        // Cancel is added first to the right-aligned row, so Создать ends up at the right edge.
        var cancel = MakeButton("Отмена", false, 96);
        cancel.Click += (_, _) => DialogResult = false;

        var ok = MakeButton("Создать", true, 108);
        ok.Click += (_, _) =>
        {
            // Example: "  A " trims to "A", length 1, so the user gets a message and the window
            // stays open.
            if (string.IsNullOrWhiteSpace(DeviceName) || DeviceName.Length < 2)
            {
                AppDialog.Info(this, "Новое устройство", "Введите имя устройства от 2 символов.");
                return;
            }

            DialogResult = true;
        };

        buttonsPanel.Children.Add(cancel);
        buttonsPanel.Children.Add(ok);

        Grid.SetRow(buttonsPanel, 3);
        root.Children.Add(buttonsPanel);

        Content = shell;

        // Focus and select-all on load let the first keystroke replace the prefilled name.
        Loaded += (_, _) =>
        {
            _name.Focus();
            _name.SelectAll();
        };

        // Enter applies the same two-character rule as Создать but silently ignores a short name
        // instead of showing a message.
        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
                DialogResult = false;

            if (e.Key == System.Windows.Input.Key.Enter && !string.IsNullOrWhiteSpace(DeviceName) && DeviceName.Length >= 2)
                DialogResult = true;
        };
    }

    private Grid BuildHeader()
    {
        var header = new Grid
        {
            Height = 52,
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 14)
        };

        // The header stands in for the missing title bar: pressing the left button on it drags the
        // window.
        header.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;

        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        left.Children.Add(new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("Resources/app-logo.png", UriKind.Relative)),
            Width = 38,
            Height = 38,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 10, 0)
        });

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = "Новое устройство",
            FontSize = 22,
            FontWeight = FontWeights.Black,
            Foreground = new SolidColorBrush(Color.FromRgb(238, 247, 255))
        });
        text.Children.Add(new TextBlock
        {
            Text = "создание доступа drariZa",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(142, 168, 197)),
            Margin = new Thickness(0, 1, 0, 0)
        });

        left.Children.Add(text);

        Grid.SetColumn(left, 0);
        header.Children.Add(left);

        var closeBtn = MakeWindowButton("×");
        closeBtn.Click += (_, _) => DialogResult = false;

        Grid.SetColumn(closeBtn, 1);
        header.Children.Add(closeBtn);

        return header;
    }

    /// <summary>
    /// DragMove throws if the left button is no longer down when it runs, so the state is checked
    /// and any remaining exception is swallowed.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Compact reddish button in a title-bar style, used here only for the × close control.
    /// </summary>
    private static Button MakeWindowButton(string text)
    {
        return new Button
        {
            Content = text,
            Width = 32,
            Height = 28,
            Padding = new Thickness(0),
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand,
            Foreground = new SolidColorBrush(Color.FromRgb(255, 220, 232)),
            Background = new SolidColorBrush(Color.FromRgb(42, 20, 33)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(111, 49, 80)),
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// Primary buttons get the light-blue accent fill with dark text, others a dark fill with white
    /// text. The left margin spaces buttons placed side by side.
    /// </summary>
    private static Button MakeButton(string text, bool primary, double width)
    {
        var b = new Button
        {
            Content = text,
            Width = width,
            Height = 35,
            Margin = new Thickness(6, 0, 0, 0),
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(10, 6, 10, 6)
        };

        if (primary)
        {
            b.Background = new SolidColorBrush(Color.FromRgb(58, 208, 255));
            b.Foreground = new SolidColorBrush(Color.FromRgb(3, 16, 29));
            b.BorderBrush = new SolidColorBrush(Color.FromRgb(142, 231, 255));
        }
        else
        {
            b.Background = new SolidColorBrush(Color.FromRgb(17, 36, 58));
            b.Foreground = Brushes.White;
            b.BorderBrush = new SolidColorBrush(Color.FromRgb(39, 75, 112));
        }

        b.BorderThickness = new Thickness(1);
        return b;
    }
}
