namespace drariZa;

public partial class MainWindow
{
    private const string CabinetHomeUrl = "https://cabinet.example/cabinet/home";
    private WindowsAccessRuntimeClient? _windowsAccessRuntime;
    private WindowsRemoteHostLoop? _windowsRemoteHostLoop;

    // The Windows Access heartbeat and the incoming remote-session loop live as long as the window.
    private void StartWindowsAccessLoops()
    {
        try
        {
            _windowsAccessRuntime = WindowsAccessRuntimeClient.CreateForCurrentUser();
            _windowsAccessRuntime.Start();
        }
        catch (Exception ex)
        {
            OnLog("[windows-access] runtime_start_failed reason=" + WindowsVpnLaunchPolicy.SafeReason(ex.Message));
        }

        var presentation = new WindowsRemoteHostPresentation(Dispatcher, () => this);
        WindowsRemoteWebRtcConnectionOwner.Presentation = presentation;
        _windowsRemoteHostLoop = WindowsRemoteHostLoop.CreateForCurrentUser(presentation, presentation);
        _windowsRemoteHostLoop.Start();
    }

    private async Task StopWindowsAccessLoopsAsync()
    {
        var stops = new[] { _windowsRemoteHostLoop?.StopAsync(), _windowsAccessRuntime?.StopAsync() }.OfType<Task>();
        try
        {
            await Task.WhenAll(stops).WaitAsync(TimeSpan.FromMilliseconds(2000));
        }
        catch
        {
        }
    }

    private void RefreshLocalAccountView()
    {
        try
        {
            AccountEmailBlock.Text = _appSettings.ClientApiEmail ?? "Вход выполнен";
            AccountNameBlock.Text = string.IsNullOrWhiteSpace(_appSettings.ClientApiDisplayName) ? "Клиент drariZa" : _appSettings.ClientApiDisplayName;
            AccountBalanceBlock.Text = _appSettings.ClientApiBalanceRub.ToString("0.##") + " ₽";
            AccountDevicesBlock.Text = _appSettings.ClientApiDevicesCount > 0
                ? _appSettings.ClientApiDevicesCount + " / активных " + _appSettings.ClientApiActiveDevicesCount
                : "0";
        }
        catch
        {
        }

        RefreshUserMenu();
    }

    private async Task RefreshClientCabinetAsync()
    {
        var token = CurrentClientToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        try
        {
            var me = await _clientApi.MeAsync(token);
            SaveClientAccount(token, me.User);
        }
        catch (Exception ex)
        {
            if (await HandleSessionExpiredAsync(ex))
            {
                return;
            }

            OnLog("[account] refresh failed: " + ex.Message);
        }
    }
}
