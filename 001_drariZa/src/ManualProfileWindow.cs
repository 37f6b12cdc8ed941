using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static drariZa.DialogChrome;

namespace drariZa;

public sealed class ManualProfileWindow : Window
{
    public VlessProfile Profile { get; }

    private static readonly (string Property, string Label)[] Fields =
    {
        ("Name", "Название"), ("Address", "Адрес сервера"), ("Port", "Порт"), ("Id", "UUID"),
        ("Type", "Транспорт (tcp, xhttp)"), ("Security", "Защита (reality, tls)"), ("Flow", "Flow"), ("Sni", "SNI"),
        ("Fingerprint", "Fingerprint"), ("PublicKey", "Public key"), ("ShortId", "Short ID"), ("Path", "Path"),
        ("Host", "Host"), ("Mode", "Mode"), ("Extra", "Extra")
    };

    public ManualProfileWindow(VlessProfile profile)
    {
        Profile = profile;
        var grid = new UniformGrid { Columns = 2 };
        var inputs = new TextBox[Fields.Length];
        for (var i = 0; i < Fields.Length; i++)
        {
            inputs[i] = Input(new TextBox { Text = Convert.ToString(typeof(VlessProfile).GetProperty(Fields[i].Property)!.GetValue(profile)) });
            grid.Children.Add(new StackPanel { Margin = new Thickness(0, 0, 8, 0), Children = { Label(Fields[i].Label), inputs[i] } });
        }

        Build(this, "Профиль VLESS", "ручная настройка", 640, grid, Cancel(this), Ok(this, "Сохранить", () =>
        {
            // Fields[2] is the port.
            if (!int.TryParse(inputs[2].Text.Trim(), out var port))
            {
                AppDialog.Info(this, "Профиль VLESS", "Порт должен быть числом.");
                return false;
            }

            for (var i = 0; i < Fields.Length; i++)
            {
                var property = typeof(VlessProfile).GetProperty(Fields[i].Property)!;
                property.SetValue(Profile, i == 2 ? port : inputs[i].Text.Trim());
            }

            return true;
        }));
    }
}
