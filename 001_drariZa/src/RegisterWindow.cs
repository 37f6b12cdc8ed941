using System.Windows;
using System.Windows.Controls;
using static drariZa.DialogChrome;

namespace drariZa;

public sealed class RegisterWindow : Window
{
    public string Email => _email.Text.Trim();
    public string Password => _password.Password;
    public string DisplayName => _name.Text.Trim();
    private readonly TextBox _email = Input(new TextBox());
    private readonly PasswordBox _password = Input(new PasswordBox());
    private readonly TextBox _name = Input(new TextBox());

    public RegisterWindow(string email)
    {
        _email.Text = email;
        Build(this, "Регистрация", "новый аккаунт drariZa", 460,
            Stack(Label("Email"), _email, Label("Пароль"), _password, Label("Имя"), _name),
            Cancel(this), Ok(this, "Создать"));
        Loaded += (_, _) => _email.Focus();
    }
}
