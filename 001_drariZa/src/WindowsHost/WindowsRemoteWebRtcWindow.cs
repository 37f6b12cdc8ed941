using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace drariZa;

// A WebRTC session with an Android device in the page Resources/WindowsRemoteWebRtc.html.
// As "viewer" it shows the device's screen; as "host" it shares this PC's screen and, with control
// allowed, applies the viewer's input. The page's offers, answers and ICE candidates go through the gateway.
public sealed class WindowsRemoteWebRtcWindow : Window, IAsyncDisposable
{
    private const string PageHost = "drariza-remote.local";
    private const string PageUrl = "https://" + PageHost + "/WindowsRemoteWebRtc.html";
    private readonly WebView2 web = new();
    private readonly string role;
    private readonly bool controlAllowed;
    private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource stop = new();
    private WindowsRemoteSessionSnapshot session;
    private WindowsRemoteGateway? gateway;
    private bool proved;
    private bool closed;

    public WindowsRemoteWebRtcWindow(WindowsRemoteSessionSnapshot session, string role, bool controlAllowed)
    {
        this.session = session ?? throw new ArgumentNullException(nameof(session));
        this.role = role is "viewer" or "host" ? role : throw new ArgumentException("remote_webrtc_role_invalid", nameof(role));
        this.controlAllowed = controlAllowed;
        Title = WindowsAccessRdpConnectStrings.RemoteWindowTitle;
        Width = 1024;
        Height = 640;
        Background = new SolidColorBrush(Color.FromRgb(7, 16, 26));
        web.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "drariZa", "WebView2")
        };
        Content = web;
        Closed += (_, _) =>
        {
            closed = true;
            stop.Cancel();
            web.Dispose();
            completion.TrySetResult();
        };
    }

    internal Task Completion => completion.Task;

    // Opens the window through the presentation and keeps it until it ends or the token cancels.
    internal static async Task RunAsync(IWindowsRemoteWebRtcPresentation presentation, WindowsRemoteSessionSnapshot session,
        string role, bool controlAllowed, CancellationToken cancellationToken)
    {
        var window = await presentation.OpenWebRtcAsync(session, role, controlAllowed, cancellationToken);
        await using (window)
            await Task.WhenAny(window.Completion, Task.Delay(Timeout.Infinite, cancellationToken));
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        gateway = await WindowsRemoteGateway.OpenForCurrentUserAsync(cancellationToken);
        await web.EnsureCoreWebView2Async();
        var core = web.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping(PageHost, Path.Combine(AppContext.BaseDirectory, "Resources"),
            CoreWebView2HostResourceAccessKind.Deny);
        core.NavigationStarting += (_, e) => e.Cancel = e.Uri != PageUrl;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.PermissionRequested += (_, e) =>
        {
            if (e.PermissionKind is CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Microphone)
                e.State = CoreWebView2PermissionState.Deny;
        };
        core.ContainsFullScreenElementChanged += (_, _) =>
        {
            WindowStyle = core.ContainsFullScreenElement ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            WindowState = core.ContainsFullScreenElement ? WindowState.Maximized : WindowState.Normal;
        };
        core.WebMessageReceived += OnPageMessage;
        core.Navigate(PageUrl);
    }

    private async void OnPageMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var message = document.RootElement;
            switch (message.GetProperty("type").GetString())
            {
                case "ready":
                    Post(new
                    {
                        type = "init",
                        role,
                        control = controlAllowed,
                        ice_servers = session.IceServers.Select(value => new { urls = value.Urls, username = value.Username, credential = value.Credential }),
                        labels = WindowsAccessRdpConnectStrings.RemoteWebRtcLabels()
                    });
                    _ = PumpSignalsAsync(stop.Token);
                    break;
                case "signal":
                    session = (await gateway!.PublishSignalAsync(session, message.GetProperty("kind").GetString()!,
                        Encoding.UTF8.GetBytes(message.GetProperty("payload").GetString()!), stop.Token)).Session;
                    break;
                case "active" when !proved:
                    proved = true;
                    session = await gateway!.ProveActiveAsync(session, role == "host", stop.Token);
                    break;
                case "input" when role == "host" && controlAllowed:
                    WindowsRemoteInput.Apply(message.GetProperty("event"));
                    break;
                case "stop":
                    _ = Dispatcher.InvokeAsync(Close);
                    break;
            }
        }
        catch
        {
            // The page sees a lost signal in its connection state; the session watch ends a dead session.
        }
    }

    // Hands the peer's signals of the current transport to the page.
    private async Task PumpSignalsAsync(CancellationToken cancellationToken)
    {
        ulong cursor = 0;
        try
        {
            while (true)
            {
                try
                {
                    var batch = await gateway!.ReadSignalsAsync(session, cursor, cancellationToken);
                    session = batch.Session;
                    cursor = batch.Cursor;
                    foreach (var signal in batch.Signals.Where(value => value.FromAccessDeviceId != gateway.LocalAccessDeviceId &&
                                 value.Generation == session.TransportGeneration))
                        Post(new { type = "signal", kind = signal.Kind, payload = Encoding.UTF8.GetString(signal.Payload) });
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Read again on the next round.
                }
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Post(object message)
    {
        if (!closed)
            web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    public async ValueTask DisposeAsync()
    {
        await Dispatcher.InvokeAsync(() =>
        {
            if (!closed)
                Close();
        });
    }
}

// Applies the viewer's data-channel input on this PC: a pointer on the primary screen, typed text, Back.
internal static class WindowsRemoteInput
{
    private const uint InputMouse = 0, InputKeyboard = 1;
    private const uint MouseMove = 0x0001, MouseLeftDown = 0x0002, MouseLeftUp = 0x0004, MouseAbsolute = 0x8000;
    private const uint KeyUp = 0x0002, KeyUnicode = 0x0004;
    private const ushort BrowserBack = 0xA6;

    internal static void Apply(JsonElement input)
    {
        switch (input.GetProperty("kind").GetString())
        {
            case "pointer":
                var x = Math.Clamp(input.GetProperty("x").GetDouble(), 0, 1);
                var y = Math.Clamp(input.GetProperty("y").GetDouble(), 0, 1);
                var flags = MouseMove | MouseAbsolute | input.GetProperty("action").GetString() switch
                {
                    "down" => MouseLeftDown,
                    "up" => MouseLeftUp,
                    _ => 0u
                };
                Send(new Input { Type = InputMouse, Union = new InputUnion { Mouse = new MouseInput { X = (int)(x * 65535), Y = (int)(y * 65535), Flags = flags } } });
                break;
            case "text":
                Send(input.GetProperty("text").GetString()!.SelectMany(c => new[] { Key(0, c, KeyUnicode), Key(0, c, KeyUnicode | KeyUp) }).ToArray());
                break;
            case "back":
                Send(Key(BrowserBack, 0, 0), Key(BrowserBack, 0, KeyUp));
                break;
        }
    }

    private static Input Key(ushort key, ushort scan, uint flags) =>
        new() { Type = InputKeyboard, Union = new InputUnion { Keyboard = new KeyboardInput { Key = key, Scan = scan, Flags = flags } } };

    private static void Send(params Input[] inputs)
    {
        if (inputs.Length > 0)
            SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Union;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint Data;
        public uint Flags;
        public uint Time;
        public IntPtr Extra;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort Key;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public IntPtr Extra;
    }
}
