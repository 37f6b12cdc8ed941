namespace drariZa;

public partial class MainWindow
{
    private const string CabinetHomeUrl = "https://cabinet.example/cabinet/home";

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
