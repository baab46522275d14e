/*
 * Modal dialog that collects one password in two modes. Enter mode asks for it with no checks,
 * while Set mode adds a repeat field and validates both fields before accepting. The value is
 * exposed through Password only after OK succeeds, and in Set mode an empty value means protection
 * is removed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Tunnel;

/// <summary>
/// Пароль доступа к агенту. <see cref="Mode.Enter"/> — спросить перед открытием защищённого
/// окна; <see cref="Mode.Set"/> — задать/сменить/снять (пустой результат = защита снята).
/// </summary>
internal sealed class PasswordForm : Form
{
    public enum Mode { Enter, Set }

    /// <summary>
    /// Stays empty unless OK succeeds, so a cancelled dialog leaves it as "".
    /// </summary>
    public string Password { get; private set; } = "";

    public PasswordForm(Mode mode, string? hint = null)
    {
        Text = mode == Mode.Enter ? "Пароль доступа · Туннель" : "Пароль доступа к агенту";
        Ui.Dialog(this);
        var grid = Ui.Grid();
        Ui.AddSection(grid, mode == Mode.Enter ? "Вход" : "Новый пароль");
        var pass = Ui.AddPassword(grid, "Пароль",
            "", mode == Mode.Enter ? "введите пароль агента" : "минимум 4 символа");
        // The repeat field is created only in Set mode and stays null in Enter mode.
        TextBox? again = null;
        if (mode == Mode.Set)
            again = Ui.AddPassword(grid, "Повторите", "", "тот же пароль ещё раз");
        // A caller-supplied hint replaces the default text in Enter mode only; in Set mode the
        // hint parameter is ignored.
        var hintLabel = new Label
        {
            Text = mode == Mode.Enter
                ? (hint ?? "Окно агента защищено паролем. Сбор данных для кабинета продолжается\nв фоне и пароля не требует.")
                : "Пароль спрашивается при открытии окна: коды подключения, добавление\nи активация баз будут закрыты. Пустое поле — снять защиту.",
            AutoSize = true, MaximumSize = new Size(540, 0), ForeColor = MainForm.TextMuted,
            Font = new Font("Segoe UI", 8.5f), Margin = new Padding(22, 4, 22, 10)
        };
        var ok = new PillButton { Text = mode == Mode.Enter ? "Войти" : "Сохранить", Primary = true, Height = 32, Width = 130 };
        var cancel = new PillButton { Text = "Отмена", Height = 32, Width = 110 };
        ok.Click += (_, _) =>
        {
            var p = pass.Text;
            if (mode == Mode.Set)
            {
                // An empty password is allowed so that protection can be removed, but lengths 1 to
                // 3 are refused: "abc" is rejected, while "" and "abcd" pass.
                if (p.Length > 0 && p.Length < 4)
                {
                    MessageBox.Show(this, "Пароль должен быть не короче 4 символов.",
                        "Пароль доступа", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The repeat must match exactly, which also means an empty pair is required when
                // removing protection.
                if (p != (again?.Text ?? ""))
                {
                    MessageBox.Show(this, "Пароли не совпадают.", "Пароль доступа",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            Password = p;
            DialogResult = DialogResult.OK;
            Close();
        };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        var bar = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Margin = new Padding(22, 6, 22, 16), BackColor = MainForm.Bg
        };
        // With the RightToLeft flow, ok (added first) sits at the far right and cancel sits to its
        // left.
        bar.Controls.AddRange(Ui.FitAll(bar, ok, cancel));
        Ui.Compose(this, grid, hintLabel, bar);
        AcceptButton = ok;
        CancelButton = cancel;
        Ui.ScaleTree(this);
    }
}
