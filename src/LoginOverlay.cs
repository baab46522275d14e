/*
 * Fills the window with a centred card that offers two sign-ins. One uses email and password
 * through AccountAuth.SignInAsync; the other waits for a browser confirmation that the card polls
 * Portal for. On success both paths write the account email and refresh token into AppConfig, try
 * to save it and raise Done(true). The close cross and Escape cancel any site request and raise
 * Done(false); the registration button only raises Register. ShadowCard, RoundField and CloseCross
 * paint the card, the rounded inputs and the close button.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Tunnel;

/// <summary>
/// Карточка входа — рисуется в центре окна.
/// Вход через сайт или по почте и паролю.
/// </summary>
internal sealed class LoginOverlay : Panel
{
    /// <summary>
    /// CardW and CardH size the visible card; the ShadowCard control is Pad larger on each side so
    /// the shadow drawn in that margin is not clipped.
    /// </summary>
    private const int CardW = 430, CardH = 512, Pad = 18;

    private readonly AppConfig _app;
    private readonly RoundField _email, _pass;
    private readonly Label _err;
    private readonly PillButton _bOk;
    private readonly PillButton _bSite;
    private readonly LogoMark _logo;
    /// <summary>
    /// Token of the running site sign-in, if any. A new attempt, the close cross, Escape and
    /// Dispose cancel it, and the loop checks it after each await.
    /// </summary>
    private CancellationTokenSource? _siteCts;

    public event Action<bool>? Done;   // true — вошли
    public event Action? Register;

    public LoginOverlay(AppConfig app)
    {
        _app = app;
        BackColor = MainForm.Bg;
        DoubleBuffered = true;
        var card = new ShadowCard(Pad) { Size = new Size(CardW + Pad * 2, CardH + Pad * 2), Anchor = AnchorStyles.None };

        // Converts a position inside the card to control coordinates by skipping the shadow
        // margin: with Pad 18, L(177) is 195.
        int L(int x) => Pad + x;

        _logo = new LogoMark { Size = new Size(76, 76), Location = new Point(L(177), L(30)), Animated = false };

        var title = new Label
        {
            Text = "Вход в Фин. ядро", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = MainForm.TextMain, BackColor = MainForm.CardBg,
            Font = new Font("Segoe UI Semibold", 14f), Location = new Point(L(14), L(118)), Size = new Size(CardW - 28, 32),
        };
        var sub = new Label
        {
            Text = "Тем же способом, что в кабинете cabinet.example: паролем или ключом ЭЦП",
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = MainForm.TextMuted, BackColor = MainForm.CardBg,
            Font = new Font("Segoe UI", 8.75f), Location = new Point(L(14), L(150)), Size = new Size(CardW - 28, 20),
        };

        _bSite = new PillButton
        {
            Text = "Войти через сайт", Primary = true, OnCard = true,
            Height = 42, Width = CardW - 64, Location = new Point(L(32), L(184)), Font = new Font("Segoe UI Semibold", 9.75f),
        };
        _bSite.Click += async (_, _) => await SignInViaSiteAsync();
        var or = new Label
        {
            Text = "или по почте и паролю", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = MainForm.TextMuted, BackColor = MainForm.CardBg,
            Font = new Font("Segoe UI", 8.5f), Location = new Point(L(14), L(234)), Size = new Size(CardW - 28, Pad),
        };

        _email = MakeField(card, "Почта", L(32), L(256), CardW - 64, app.AccountEmail);
        _pass = MakeField(card, "Пароль", L(32), L(334), CardW - 64, "");
        _pass.Box.UseSystemPasswordChar = true;

        _err = new Label
        {
            Text = "", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Visible = false,
            ForeColor = MainForm.Danger, BackColor = MainForm.CardBg,
            Font = new Font("Segoe UI", 8.5f), Location = new Point(L(24), L(394)), Size = new Size(CardW - 48, 34),
        };

        _bOk = new PillButton
        {
            Text = "Войти", OnCard = true, Height = 42, Width = 178,
            Location = new Point(L(31), L(434)), Font = new Font("Segoe UI Semibold", 9.75f),
        };
        var bReg = new PillButton
        {
            Text = "Регистрация", OnCard = true, Height = 42, Width = 178,
            Location = new Point(L(221), L(434)), Font = new Font("Segoe UI", 9.75f),
        };
        _bOk.Click += async (_, _) => await SignInAsync();
        bReg.Click += (_, _) => Register?.Invoke();

        var close = new CloseCross { Size = new Size(32, 32), Location = new Point(L(386), L(14)) };
        close.Click += (_, _) => { _siteCts?.Cancel(); Done?.Invoke(false); };

        card.Controls.AddRange(Ui.FitAll(card,
            _logo, title, sub, _bSite, or, _err, _bOk, bReg, close));

        Controls.Add(Ui.Fit(card, this));
        // Centres the card and clamps at zero, so a window smaller than the card shows its
        // top-left part rather than giving it a negative location.
        void Place() => card.Location = new Point(Math.Max(0, (Width - card.Width) / 2), Math.Max(0, (Height - card.Height) / 2));
        Resize += (_, _) => Place();
        Place();

        // Enter — войти, Esc — позже
        foreach (var box in new[] { _email.Box, _pass.Box })
        {
            // Enter in either field starts the password sign-in directly; SuppressKeyPress stops
            // the key from being passed on to the text box.
            box.KeyDown += async (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SignInAsync(); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; _siteCts?.Cancel(); Done?.Invoke(false); }
            };
        }
    }

    /// <summary>Фокус в поле почты, а если она уже заполнена — в поле пароля.</summary>
    public void FocusEmail()
    {
        (_email.Box.Text.Length > 0 ? _pass : _email).Box.Focus();
    }

    /// <summary>
    /// Adds the caption label straight to the card and places the field 20 pixels below it; only
    /// the field is returned, so the caller reaches its TextBox through Box.
    /// </summary>
    private static RoundField MakeField(Control card, string label, int x, int y, int width, string value)
    {
        card.Controls.Add(new Label
        {
            Text = label, AutoSize = true, ForeColor = MainForm.TextMuted, BackColor = MainForm.CardBg,
            Font = new Font("Segoe UI", 8.5f),
            Location = new Point(x + 2, y),
        });
        var r = new RoundField(value) { Location = new Point(x, y + 20), Size = new Size(width, 42) };
        card.Controls.Add(Ui.Fit(r, card));
        return r;
    }

    private async Task SignInAsync()
    {
        string em = _email.Box.Text.Trim(), pw = _pass.Box.Text;
        if (em.Length == 0 || pw.Length == 0) { ShowError("Введите почту и пароль."); return; }
        // Disabling the button keeps repeated clicks from starting parallel requests, though Enter
        // in a field still calls SignInAsync directly.
        _bOk.Enabled = false; _bOk.Text = "Проверяем…";
        _logo.Animated = true;
        var (session, error) = await AccountAuth.SignInAsync(_app, em, pw);
        _logo.Animated = false;
        _bOk.Enabled = true; _bOk.Text = "Войти";

        // On failure the password is selected and focused so it can be retyped at once, while the
        // email stays.
        if (session is null) { ShowError(error); _pass.Box.SelectAll(); _pass.Box.Focus(); return; }
        _app.AccountEmail = session.Email;
        _app.AccountRefresh = session.RefreshToken;
        // A failed save is ignored, so the sign-in still completes for this run even if the token
        // is not written.
        try { _app.Save(); } catch { }
        Console.WriteLine("Вход выполнен: " + session.Email);
        Done?.Invoke(true);
    }

    private void ShowError(string text)
    {
        ShowNote(text, MainForm.Danger);
    }

    private void ShowNote(string text, Color color)
    {
        _err.ForeColor = color;
        _err.Text = text;
        _err.Visible = true;
    }

    /// <summary>
    /// Base64url without padding: '+' and '/' become '-' and '_' and trailing '=' is dropped, so 32
    /// bytes give 43 characters that fit in a URL query.
    /// </summary>
    private static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Вход через сайт: портал регистрирует запрос по хэшу секрета,
    /// а сессия выдаётся только тому, кто предъявит сам секрет.
    /// </summary>
    private async Task SignInViaSiteAsync()
    {
        // Cancelling a previous run first leaves only one polling loop live; the new token also
        // cancels itself after 10 minutes, which ends the loop.
        _siteCts?.Cancel();
        var cts = _siteCts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        // A fresh random secret for each attempt. Only its SHA-256 hash goes to the portal at
        // start and into the browser URL, while the secret itself is sent only when picking up the
        // result.
        var secretBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        string secret = B64Url(secretBytes);
        string challenge = B64Url(System.Security.Cryptography.SHA256.HashData(secretBytes));

        _bSite.Enabled = false; _bSite.Text = "Ждём подтверждения на сайте…";
        _logo.Animated = true;
        _err.Visible = false;

        // A non-empty return is an error message; the challenge is registered before the browser
        // opens the page that carries the same value.
        string setupError = await Portal.AppLoginStartAsync(challenge, Environment.MachineName);
        if (setupError.Length > 0) { Reset(); ShowError(setupError); return; }

        string url = _app.CabinetUrl + "/dallavik/settings/app-login?k=" + challenge;
        try
        {
            Program.StartUrl(url);
        }
        catch (Exception ex) { Reset(); ShowError("Не удалось открыть браузер: " + ex.Message); return; }

        ShowNote("В браузере войдите и нажмите «Подтвердить вход» — это окно войдёт само. Запрос действует 10 минут.",
            MainForm.TextMuted);
        Console.WriteLine("Вход через сайт: браузер открыт, жду подтверждения.");

        // Counts failed polls over the whole wait and is never reset, so the fifth error ends the
        // attempt even if pending polls came between.
        int netErrors = 0;
        while (!cts.IsCancellationRequested)
        {
            // Polls every 3 seconds, so the 10-minute limit allows about 200 pickups; cancellation
            // during the delay leaves the loop.
            try { await Task.Delay(3000, cts.Token); }
            catch (OperationCanceledException) { break; }

            var (state, tokenHash, pollError) = await Portal.AppLoginPickupAsync(secret);
            // Checked again after each await because the overlay may have been closed, or the time
            // may have run out, while the request was in flight.
            if (cts.IsCancellationRequested) break;
            switch (state)
            {
                case Portal.AppLoginState.Pending: continue;
                case Portal.AppLoginState.Error:
                    if (++netErrors >= 5) { Reset(); ShowError(pollError); return; }
                    continue;
                case Portal.AppLoginState.Gone:
                    Reset(); ShowError("Запрос входа устарел — нажмите «Войти через сайт» ещё раз."); return;
            }
            // Reached only for any other state (confirmed); the returned token hash is exchanged for a
            // session.
            var session = await AccountAuth.VerifyMagicLinkAsync(_app, tokenHash);
            if (cts.IsCancellationRequested) break;
            if (session is null)
            {
                Reset(); ShowError("Сайт подтвердил вход, но сессию получить не удалось — попробуйте ещё раз."); return;
            }
            _app.AccountEmail = session.Email;
            _app.AccountRefresh = session.RefreshToken;
            try { _app.Save(); } catch { }
            Console.WriteLine("Вход через сайт выполнен: " + session.Email);
            Reset();
            Done?.Invoke(true);
            return;
        }

        // Reached when the token is cancelled; the button is restored in every case, but the
        // timeout message appears only while the overlay is still shown and not disposed.
        Reset();
        if (!IsDisposed && Visible) ShowError("Подтверждение не пришло за 10 минут — нажмите «Войти через сайт» ещё раз.");
    }

    protected override void Dispose(bool disposing)
    {
        // Stops a running site loop so it makes no further portal calls once the overlay is gone.
        if (disposing) _siteCts?.Cancel();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Restores only the site button and logo; the password button and the error label are left as
    /// they are.
    /// </summary>
    private void Reset()
    {
        _logo.Animated = false;
        _bSite.Enabled = true; _bSite.Text = "Войти через сайт";
    }
}

/// <summary>Карточка с мягкой тенью.</summary>
internal sealed class ShadowCard : Panel
{
    private readonly int _pad;

    public ShadowCard(int pad)
    {
        _pad = pad;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = MainForm.Bg;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        float k = Ui.K;
        g.ScaleTransform(k, k);                       // далее всё в логических пикселях
        // The size is converted back into the units used after the transform, so the rectangle and
        // radii below do not depend on the factor k.
        int w = (int)Math.Round(Width / k), h = (int)Math.Round(Height / k);
        var rect = new Rectangle(_pad, _pad, w - _pad * 2 - 1, h - _pad * 2 - 1);

        // мягкая тень: в светлой теме бледнее, чем в тёмной
        int alpha = MainForm.LightTheme ? 5 : 7;
        // Draws Pad translucent rounded layers from the widest inward, each shifted down by at
        // least one pixel. With Pad 18 the outermost layer is grown by 18 and shifted by 6, and
        // because the layers overlap, points nearer the card lie under more of them and come out
        // darker.
        for (int i = _pad; i >= 1; i--)
        {
            var sr = Rectangle.Inflate(rect, i, i); sr.Offset(0, Math.Max(1, i / 3));
            using var b = new SolidBrush(Color.FromArgb(alpha, 0, 0, 0));
            // The radius grows with the inflation so each layer's corners stay concentric with the
            // card's 22-pixel corners.
            using var pp = MainForm.Rounded(sr, 22 + i);
            g.FillPath(b, pp);
        }
        using var path = MainForm.Rounded(rect, 22);
        using var fill = new SolidBrush(MainForm.CardBg);
        g.FillPath(fill, path);
        using var line = new Pen(MainForm.CardLine);
        g.DrawPath(line, path);
    }
}

/// <summary>Поле формы-пилюля; при фокусе рамка акцентного цвета.</summary>
internal sealed class RoundField : Panel
{
    public TextBox Box { get; }

    public RoundField(string value)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = MainForm.CardBg;
        // The padding insets the docked TextBox so the rounded border drawn in OnPaint stays
        // visible around it.
        Padding = new Padding(14, 11, 14, 10);
        Box = new TextBox { Text = value, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
            BackColor = Ui.FieldBg, ForeColor = MainForm.TextMain, Font = new Font("Segoe UI", 10.5f) };
        Controls.Add(Ui.Fit(Box, this));
        Box.GotFocus += (_, _) => Invalidate();
        Box.LostFocus += (_, _) => Invalidate();
        // Clicks on the rounded edge outside the TextBox still move focus into it.
        Click += (_, _) => Box.Focus();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The radius is half the height minus 4, so a 42-pixel field gets a radius of 17 and
        // nearly round ends.
        using var p = MainForm.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2 - 4);
        using (var f = new SolidBrush(Ui.FieldBg)) g.FillPath(f, p);
        using var stroke = new Pen(Box.Focused ? MainForm.Accent : Ui.FieldLine, Ui.Sf(Box.Focused ? 2f : 1f));
        g.DrawPath(stroke, p);
    }
}

/// <summary>Крестик закрытия в углу карточки.</summary>
internal sealed class CloseCross : Control
{
    public CloseCross()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        BackColor = MainForm.CardBg;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Set while the pointer is over the control; OnPaint uses it for the circle background and the
    /// darker pen.
    /// </summary>
    private bool _hover;

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if (_hover)
        {
            using var b = new SolidBrush(MainForm.BtnHover);
            g.FillEllipse(b, 0, 0, Width - 1, Height - 1);
        }
        using var pen = new Pen(_hover ? MainForm.TextMain : MainForm.TextMuted, Ui.Sf(1.6f))
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round,
        };
        // Keeps 34% of the width clear on each side: at 32 pixels the lines run from about 10.9 to
        // 21.1.
        float m = Width * 0.34f;
        g.DrawLine(pen, m, m, Width - m, Height - m);
        g.DrawLine(pen, Width - m, m, m, Height - m);
    }
}
