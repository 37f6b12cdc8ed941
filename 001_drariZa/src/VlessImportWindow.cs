using System.Windows;
using System.Windows.Controls;
using static drariZa.DialogChrome;

namespace drariZa;

public sealed class VlessImportWindow : Window
{
    public string VlessText => _text.Text;
    private readonly TextBox _text = Input(new TextBox
    {
        Height = 170,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    });

    public VlessImportWindow()
    {
        Build(this, "Импорт VLESS", "добавление профиля", 520,
            Stack(Label("Вставьте одну или несколько ссылок vless://"), _text),
            Cancel(this), Ok(this, "Импорт"));
        Loaded += (_, _) => _text.Focus();
    }
}
