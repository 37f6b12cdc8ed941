using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using static drariZa.DialogChrome;

namespace drariZa;

public sealed class VlessChoiceWindow : Window
{
    public VlessProfile? SelectedProfile => Selected(_list, _profiles);
    private readonly List<VlessProfile> _profiles;
    private readonly ListBox _list;

    public VlessChoiceWindow(List<VlessProfile> profiles)
    {
        _profiles = profiles;
        _list = List(this, profiles, p => p.DisplayName);
        Build(this, "Выбор профиля", "импорт VLESS", 480,
            Stack(Label("Найдено ссылок: " + profiles.Count + ". Выберите профиль для добавления."), _list),
            Cancel(this), Ok(this, "Выбрать", () => SelectedProfile != null));
    }
}
