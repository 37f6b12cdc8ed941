using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using static drariZa.DialogChrome;

namespace drariZa;

public sealed class VlessChoiceWindow : Window
{
    public VlessProfile? SelectedProfile => _list.SelectedItem as VlessProfile;
    private readonly ListBox _list;

    public VlessChoiceWindow(List<VlessProfile> profiles)
    {
        _list = List(this, profiles, () => true);
        Build(this, "Выбор профиля", "импорт VLESS", 480,
            Stack(Label("Найдено ссылок: " + profiles.Count + ". Выберите профиль для добавления."), _list),
            Cancel(this), Ok(this, "Выбрать", () => SelectedProfile != null));
    }
}
