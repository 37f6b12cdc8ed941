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

        Build(this, "Мои устройства", "доступ из личного кабинета", 500,
            Stack(Label("Выберите устройство, доступ которого загрузить на этот компьютер, или создайте новое."), _list),
            create, Cancel(this), Ok(this, "Загрузить", () => SelectedDevice != null));
    }
}
