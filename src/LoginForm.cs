/*
 * Builds a modal sign-in dialog with email and password fields, the email prefilled from the
 * caller. The sign-in button validates the input and awaits AccountAuth.SignInAsync. On success it
 * keeps the result in Session and closes with DialogResult.OK. The later button, or Esc through
 * CancelButton, closes with Cancel and leaves Session null. The password is only read from the
 * field for the call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Tunnel;

/// <summary>
/// Необязательный вход в учётную запись ФЯБ (почта + пароль — как в кабинете).
/// Пароль в форме не сохраняется.
/// </summary>
internal sealed class LoginForm : Form
{
    /// <summary>
    /// Null until a sign-in succeeds; it is set just before the dialog closes with OK.
    /// </summary>
    public AccountAuth.Session? Session { get; private set; }

    public LoginForm(AppConfig app, string prefillEmail)
    {
        Text = "Вход · Туннель к Ядру бизнеса";
        Ui.Dialog(this);

        var main = Ui.Grid();
        Ui.AddSection(main, "Учётная запись ФЯБ");
        var email = Ui.AddText(main, "Почта", prefillEmail ?? "", "как в кабинете cabinet.example");
        var pass = Ui.AddPassword(main, "Пароль", "", "пароль от кабинета");

        var hint = new Label
        {
            Text = "Вход подтверждает, что агентом управляет владелец баз.\n" +
                   "Пароль не сохраняется на компьютере; сбор данных для кабинета\n" +
                   "идёт в фоне и входа не требует.",
            AutoSize = true, MaximumSize = new Size(540, 0),
            ForeColor = MainForm.TextMuted, Font = new Font("Segoe UI", 8.5f),
            Margin = new Padding(22, 4, 22, 6),
        };
        var err = new Label
        {
            Text = "", AutoSize = true, MaximumSize = new Size(540, 0),
            ForeColor = MainForm.Danger, Font = new Font("Segoe UI", 8.5f),
            Margin = new Padding(22, 0, 22, 8), Visible = false,
        };

        var bOk = new PillButton { Text = "Войти", Primary = true, Height = 32, Width = 130 };
        var bSkip = new PillButton { Text = "Позже", Height = 32, Width = 110 };
        bOk.Click += async (_, _) =>
        {
            var em = email.Text.Trim();
            var pw = pass.Text;
            // An empty email or password stops here without a network call and reveals the hidden
            // error label.
            if (em.Length == 0 || pw.Length == 0) { err.Text = "Введите почту и пароль."; err.Visible = true; return; }
            // Disabling the button during the await keeps Enter or a second click from starting a
            // parallel sign-in.
            bOk.Enabled = false; bOk.Text = "Проверяю…";
            var (session, error) = await AccountAuth.SignInAsync(app, em, pw);
            bOk.Enabled = true; bOk.Text = "Войти";
            // On failure the returned error text is shown and the dialog stays open for another
            // try.
            if (session is null) { err.Text = error; err.Visible = true; return; }
            Session = session;
            DialogResult = DialogResult.OK;
            Close();
        };
        bSkip.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        var footRow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Margin = new Padding(22, 4, 22, 16), BackColor = MainForm.Bg,
        };
        footRow.Controls.AddRange(Ui.FitAll(footRow, bOk, bSkip));

        var info = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true,
            WrapContents = false, Margin = new Padding(0), BackColor = MainForm.Bg,
        };
        info.Controls.AddRange(Ui.FitAll(info, hint, err));

        Ui.Compose(this, main, info, footRow);

        // These make Enter run the sign-in handler and Esc the later handler.
        AcceptButton = bOk;
        CancelButton = bSkip;
        Ui.ScaleTree(this);
    }
}
