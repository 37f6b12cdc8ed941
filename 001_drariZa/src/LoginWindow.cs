using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using static drariZa.DialogChrome;

namespace drariZa;

public sealed class LoginWindow : Window
{
    public string Email => _email.Text.Trim();
    public string Password => _password.Password;
    public bool RegisterRequested { get; private set; }
    private readonly TextBox _email = Input(new TextBox());
    private readonly PasswordBox _password = Input(new PasswordBox());
    private readonly TextBlock _error = Label("");

    public LoginWindow(string email)
    {
        _email.Text = email;
        _error.Foreground = Rgb(255, 120, 150);
        _error.Visibility = Visibility.Collapsed;

        var register = new Hyperlink(new Run("Создать аккаунт")) { Foreground = Rgb(58, 208, 255) };
        register.Click += (_, _) =>
        {
            RegisterRequested = true;
            DialogResult = false;
        };
        var registerLine = Label("Нет аккаунта? ");
        registerLine.Inlines.Add(register);

        Build(this, "Вход", "личный кабинет drariZa", 460,
            Stack(Label("Email"), _email, Label("Пароль"), _password, _error, registerLine),
            Cancel(this), Ok(this, "Войти"));

        Loaded += (_, _) => (string.IsNullOrWhiteSpace(email) ? (Control)_email : _password).Focus();
    }

    public void ShowError(string message)
    {
        _error.Text = message;
        _error.Visibility = Visibility.Visible;
    }
}
