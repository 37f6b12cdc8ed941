using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using static drariZa.DialogChrome;

namespace drariZa;

public sealed class PlanPickerWindow : Window
{
    public LocalPlan? SelectedPlan => Selected(_list, _plans);
    private readonly List<LocalPlan> _plans = LocalPlan.DefaultPlans();
    private readonly ListBox _list;

    public PlanPickerWindow(decimal balanceRub)
    {
        _list = List(this, _plans, p => p.Title + " · " + p.PriceRub.ToString("0.##") + " ₽"
            + (p.PriceRub > balanceRub ? " · не хватает " + (p.PriceRub - balanceRub).ToString("0.##") + " ₽" : ""));
        Build(this, "Срок доступа", "тариф устройства", 460,
            Stack(Label("Баланс: " + balanceRub.ToString("0.##") + " ₽. Выберите срок доступа для нового устройства."), _list),
            Cancel(this), Ok(this, "Выбрать", () => SelectedPlan != null));
    }
}
