using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using static drariZa.DialogChrome;

namespace drariZa;

public sealed class DevicePickerWindow : Window
{
    public ClientDevice? SelectedDevice => Selected(_list, _devices);
    public bool CreateNewRequested { get; private set; }
    private readonly List<ClientDevice> _devices;
    private readonly ListBox _list;

    public DevicePickerWindow(List<ClientDevice> devices, string token, ClientApi api)
    {
        _devices = devices;
        _list = List(this, devices, d => d.UiTitle + " · осталось дней: " + d.RemainingDays);

        var create = Button("Новое устройство", false, 150);
        create.Click += (_, _) =>
        {
            CreateNewRequested = true;
            DialogResult = true;
        };

        // Checks the selected device's access through a short local xray run.
        var check = Button("Проверить", false, 100);
        check.Click += async (_, _) =>
        {
            if (SelectedDevice is not { } device)
                return;
            check.IsEnabled = false;
            try
            {
                var profile = (await api.DeviceConfigAsync(token, device.Id)).Profile;
                var result = await DeviceHealthChecker.CheckAsync(string.IsNullOrWhiteSpace(profile?.VlessUri) ? profile?.QrPayload ?? "" : profile.VlessUri);
                if (result.Ok)
                    AppDialog.Info(this, "Проверка доступа", result.Message);
                else
                    AppDialog.Warning(this, "Проверка доступа", (result.Message + "\n\n" + result.Details).Trim());
            }
            catch (Exception ex)
            {
                AppDialog.Warning(this, "Проверка доступа", ex.Message);
            }
            finally
            {
                check.IsEnabled = true;
            }
        };

        Build(this, "Мои устройства", "доступ из личного кабинета", 540,
            Stack(Label("Выберите устройство, доступ которого загрузить на этот компьютер, или создайте новое."), _list),
            create, check, Cancel(this), Ok(this, "Загрузить", () => SelectedDevice != null));
    }
}
