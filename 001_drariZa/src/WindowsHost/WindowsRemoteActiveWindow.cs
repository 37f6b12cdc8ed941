using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using static drariZa.DialogChrome;

namespace drariZa;

// Stays on top while another device is connected to this PC. Stop, or closing it, runs stop once.
public sealed class WindowsRemoteActiveWindow : Window
{
    private Action? stop;
    private bool closed;

    public WindowsRemoteActiveWindow(string sourceDisplayName, Action stop)
    {
        this.stop = stop ?? throw new ArgumentNullException(nameof(stop));
        Title = WindowsAccessRdpConnectStrings.ActiveTitle;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Foreground = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.Manual;

        var button = Button(WindowsAccessRdpConnectStrings.StopButton, true);
        button.HorizontalAlignment = HorizontalAlignment.Right;
        button.Click += (_, _) => Close();
        Content = new Border
        {
            Background = Rgb(7, 16, 26),
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(18),
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 20, ShadowDepth = 0, Opacity = 0.42 },
            Child = Stack(
                new TextBlock { Text = Title, FontSize = 17, FontWeight = FontWeights.Black, Foreground = Rgb(238, 247, 255) },
                Label(WindowsAccessRdpConnectStrings.ActiveBody(sourceDisplayName)),
                button)
        };

        MouseLeftButtonDown += (_, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        };
        Loaded += (_, _) =>
        {
            Left = SystemParameters.WorkArea.Right - ActualWidth - 16;
            Top = SystemParameters.WorkArea.Bottom - ActualHeight - 16;
        };
        Closed += (_, _) =>
        {
            closed = true;
            Interlocked.Exchange(ref this.stop, null)?.Invoke();
        };
    }

    public void CloseWithoutStop()
    {
        stop = null;
        if (!closed)
            Close();
    }
}
