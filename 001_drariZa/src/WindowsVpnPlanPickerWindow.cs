using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using static drariZa.DialogChrome;

namespace drariZa;

public sealed class WindowsVpnPlanPickerWindow : Window
{
    public WindowsVpnPlan? SelectedPlan => Selected(_list, _plans);
    private readonly List<WindowsVpnPlan> _plans;
    private readonly ListBox _list;

    public WindowsVpnPlanPickerWindow(Window owner, List<WindowsVpnPlan> plans, string? currentCode)
    {
        Owner = owner;
        _plans = plans;
        bool IsCurrent(WindowsVpnPlan plan) => string.Equals(plan.Code, currentCode, StringComparison.Ordinal);
        _list = List(this, plans, p => p.Title + " · сессий: " + p.EffectiveSessionLimit + " · " + p.DailyPriceRub + " ₽/день"
            + (IsCurrent(p) ? " · текущий" : ""), Math.Max(0, plans.FindIndex(IsCurrent)));
        Build(this, "Тариф VPN", "одновременные VPN-сессии", 500,
            Stack(Label("Выберите тариф: сколько устройств могут быть подключены одновременно."), _list),
            Cancel(this), Ok(this, "Выбрать", () => SelectedPlan != null));
    }
}
