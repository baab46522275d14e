/*
 * Collects the settings of one 1C base over three pages and returns them as a BridgeConfig in
 * Result when the last page is confirmed. Page one gets a connection code and channel token from
 * the account portal, or takes a typed code. Page two picks where the base lives and how it is
 * read, and page three test-reads it. GoNext runs the current page's validator before ShowStep
 * moves on, and the Sync methods keep field visibility matched to the choices. Portal calls run on
 * worker threads: the list comes back through BeginInvoke, while code and cloud requests block the
 * dialog with a bounded Wait.
 */
namespace Tunnel;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Мастер добавления базы 1С — три экрана: организация · где живёт база · проверка.
/// </summary>
internal sealed class WizardForm : Form
{
    /// <summary>
    /// Application settings, read for the refresh token, account email, cabinet address and
    /// existing bases, and saved back when the portal issues a new refresh token.
    /// </summary>
    private readonly AppConfig _app;
    /// <summary>
    /// The three pages in step order; _step indexes into this array and ShowStep makes only that
    /// page visible.
    /// </summary>
    private readonly TableLayoutPanel[] _pages;
    private readonly Label _stepLabel;
    private readonly StepBar _stepBar;
    private readonly PillButton _bBack, _bNext, _bCancel;
    /// <summary>
    /// Current page index, kept in 0..2 by the clamp in ShowStep.
    /// </summary>
    private int _step;

    // — экран 1 —
    private TextBox _code = null!, _name = null!, _inn = null!;
    private DarkPicker _org = null!;
    private PillButton _bGen = null!, _bReload = null!;
    private Control _codeSection = null!, _lCode = null!, _lGen = null!, _fGen = null!;
    private Label _orgHint = null!;
    /// <summary>
    /// _manualCode mirrors whether the manual-entry item is selected and decides on page one
    /// whether the portal is asked for a code; _reloginOffered limits the unforced relogin prompt
    /// to one per dialog.
    /// </summary>
    private bool _manualCode, _reloginOffered;
    /// <summary>
    /// Code and name passed in by the caller, normalized once in the constructor and applied each
    /// time the organization list is filled.
    /// </summary>
    private readonly string _wantCode, _wantName;

    // — экран 2 —
    private RadioButton _rLocal = null!, _rServer = null!, _rCloud = null!;
    private RadioButton _mFileDirect = null!, _mFileCom = null!;
    private RadioButton _mSqlWin = null!, _mSqlLogin = null!, _mSqlCom = null!;
    private RadioButton _mCloudOwn = null!, _mCloudAtb = null!;
    private Control _lWay = null!, _fWay = null!, _lCloud = null!, _fCloud = null!;
    private TextBox _cloudUrl = null!, _cloudUser = null!, _cloudPass = null!, _clobusLogin = null!, _clobusCode = null!;
    private Control _lCloudUrl = null!, _fCloudUrl = null!, _hintCloudUrl = null!;
    private Control _lCloudUser = null!, _fCloudUser = null!, _lCloudPass = null!, _fCloudPass = null!;
    private Control _lClobusLogin = null!, _fClobusLogin = null!, _lClobusCode = null!, _fClobusCode = null!;
    private Control _hintClobus = null!;
    private Label _hintWay = null!;
    private Control _comSection = null!, _lUser = null!, _lPass = null!;
    private TextBox _file = null!, _sqlServer = null!, _sqlBase = null!,
                    _user = null!, _pass = null!, _sqlLogin = null!, _sqlPass = null!;
    private Control _lFile = null!, _fFile = null!, _lSrv = null!, _fSrv = null!, _lRef = null!, _fRef = null!;
    private Control _lMethod = null!, _fMethod = null!, _rWin = null!;
    private Control _lSqlL = null!, _fSqlL = null!, _lSqlP = null!, _fSqlP = null!;
    private Label _hintSql = null!, _hintMethod = null!;

    // — экран 3 —
    private Label _sumCode = null!, _sumBase = null!, _sumUser = null!, _probeResult = null!;
    private PillButton _bProbe = null!;
    private SwitchBox _skipProbe = null!;
    private bool _probeOk;

    /// <summary>
    /// Picker item texts compared by value in SyncOrgFields and ResolveCodeFromPortal, so a change
    /// here affects both.
    /// </summary>
    private const string ItemNew = "➕ Новая организация";
    private const string ItemManual = "✎ Ввести код вручную";
    /// <summary>Служебные пункты в начале списка организаций: «Новая» и «Вручную».</summary>
    private const int SpecialItems = 2;

    /// <summary>
    /// Raised just before the dialog closes itself with Cancel after the user agrees to sign in
    /// again.
    /// </summary>
    public event Action? ReloginRequested;

    /// <summary>
    /// Null until Finish runs; cancelling and the cloud path both leave it null.
    /// </summary>
    public BridgeConfig? Result { get; private set; }

    /// <summary>
    /// Organizations from the account portal, in the same order as the picker items that follow the
    /// SpecialItems service entries.
    /// </summary>
    private readonly List<Portal.Base> _portal = new();
    /// <summary>
    /// _access is a portal access token reused once obtained and is also written by worker threads;
    /// _channelToken and _clientId come from the link the portal returns on page one and are
    /// cleared when a code is typed by hand.
    /// </summary>
    private string _access = "", _channelToken = "", _clientId = "";
    /// <summary>Организация, уже заведённая мастером под этим названием: «Назад» и «Далее» не заводят вторую.</summary>
    private (string Name, Portal.Link Link)? _created;
    /// <summary>
    /// Counter bumped each time page three is entered; a probe remembers the value it started with,
    /// and its result is shown only if the counter has not moved since.
    /// </summary>
    private int _probeRun;

    /// <summary>
    /// Builds all three pages up front, so switching steps only toggles visibility; wantCode and
    /// wantName, when given, preselect the matching organization once the list arrives.
    /// </summary>
    public WizardForm(AppConfig app, string? wantCode = null, string? wantName = null)
    {
        _app = app;
        // Stored trimmed and upper-cased so it compares with portal codes and with CodeRx; null
        // becomes an empty string, which turns the preselection in FillOrgItems off.
        _wantCode = (wantCode ?? "").Trim().ToUpperInvariant();
        _wantName = (wantName ?? "").Trim();
        Text = "Добавить базу · Туннель к Ядру бизнеса";
        Ui.Dialog(this);

        // Шапка: подпись «Шаг N из 3» + полоска шагов.
        _stepLabel = new Label
        {
            AutoSize = true, ForeColor = MainForm.TextMain, BackColor = MainForm.Bg,
            Font = new Font("Segoe UI Semibold", 10.5f), Margin = new Padding(23, 20, 22, 0),
        };
        _stepBar = new StepBar { Width = 540, Height = 6, Margin = new Padding(23, 10, 22, 0) };

        // The page builders run here, before any of their fields is read; BuildStep2 ends with
        // SyncKindFields, which needs every control of that page already created.
        _pages = new[] { BuildStep1(), BuildStep2(), BuildStep3() };

        // Подвал: кнопки прижаты к правому краю — Отмена, Далее, Назад.
        var footer = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0), AutoSize = true,
            Padding = new Padding(12, 12, 22, 20), BackColor = MainForm.Bg,
        };
        // Added first to a right-to-left footer, so Cancel sits at the right edge, Next to its
        // left and Back leftmost.
        _bCancel = new PillButton { Text = "Отмена", Width = 104, Height = 36, TabStop = true, Margin = new Padding(14, 0, 0, 0) };
        _bNext = new PillButton { Text = "Далее →", Primary = true, Width = 128, Height = 36, Margin = new Padding(14, 0, 0, 0), TabStop = true };
        _bBack = new PillButton { Text = "← Назад", Width = 104, Height = 36, TabStop = true, Margin = new Padding(0) };
        _bCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        _bNext.Click += (_, _) => GoNext();
        // Back skips validation: it only calls ShowStep, whose clamp keeps the index at 0 or
        // above.
        _bBack.Click += (_, _) => ShowStep(_step - 1);
        footer.Controls.Add(Ui.Fit(_bCancel, footer));
        footer.Controls.Add(Ui.Fit(_bNext, footer));
        footer.Controls.Add(Ui.Fit(_bBack, footer));

        // Stacks the header, all three pages and the footer in one column; ShowStep keeps just one
        // page visible.
        var root = new TableLayoutPanel
        {
            ColumnCount = 1, Location = new Point(0, 0), Margin = new Padding(0),
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = MainForm.Bg,
        };
        root.Controls.Add(Ui.Fit(_stepLabel, root));
        root.Controls.Add(Ui.Fit(_stepBar, root));
        foreach (var page in _pages) root.Controls.Add(Ui.Fit(page, root));
        footer.Dock = DockStyle.Fill;
        root.Controls.Add(Ui.Fit(footer, root));
        Controls.Add(Ui.Fit(root, this));

        // Enter presses Next or Готово and Esc presses Cancel, so Enter in a field runs the same
        // validation as a click.
        AcceptButton = _bNext;
        CancelButton = _bCancel;

        // Sets the step label, bar and button texts before the form is shown; the portal list is
        // requested later, on Load.
        ShowStep(0);
        Load += (_, _) => LoadPortalBases();   // BeginInvoke ответа нужен готовый handle окна
        Ui.ScaleTree(this);
    }

    // ═══════════════════════════════════════════════════════════════════
    // Экран 1 — организация
    // ═══════════════════════════════════════════════════════════════════

    private TableLayoutPanel BuildStep1()
    {
        // Builds page one: organization picker, reload button, status hint, base name, and the
        // manual code block that SyncOrgFields shows only for the manual item.
        var grid = Ui.Grid();
        Ui.AddSection(grid, "Организация");
        AddHint(grid, "Выберите организацию из вашего кабинета — код подключения подставится сам, переписывать его из браузера не нужно. Можно завести новую организацию прямо здесь. По коду строится защищённый канал: наружу порты не открываются.");

        // Starts disabled with one placeholder item; FillOrgItems replaces the items and enables
        // the picker once the portal answers or no sign-in is found.
        _org = new DarkPicker { Dock = DockStyle.Fill, Margin = new Padding(1, 4, 1, 4) };
        _org.Items.Add("Загружаем список организаций…");
        _org.SelectedIndex = 0;
        _org.Enabled = false;
        // Every selection change, including those set from code in FillOrgItems, refreshes code,
        // name and INN through SyncOrgFields.
        _org.SelectedIndexChanged += (_, _) => SyncOrgFields();
        Ui.AddRow(grid, "Организация", _org);

        var reloadRow = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, BackColor = MainForm.Bg,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 2, 0, 4),
        };
        _bReload = MiniButton("Обновить список");
        _bReload.Click += (_, _) => LoadPortalBases();
        reloadRow.Controls.Add(Ui.Fit(_bReload, reloadRow));
        Ui.AddRow(grid, "", reloadRow);

        _orgHint = new Label
        {
            AutoSize = true, MaximumSize = new Size(430, 0), ForeColor = MainForm.TextMuted, BackColor = MainForm.Bg,
            Font = new Font("Segoe UI", 8.25f), Margin = new Padding(1, 0, 1, 6),
        };
        Ui.AddRow(grid, "", _orgHint);

        _name = Ui.AddText(grid, "Название базы", "", "для себя, напр. «Моя бухгалтерия»");
        // ИНН на экране не показывается — SyncOrgFields заполняет его из выбранной организации.
        _inn = new TextBox { Visible = false, MaxLength = 14 };

        _codeSection = Ui.AddSection(grid, "Код подключения");
        (_code, _lCode) = Ui.AddTextRow(grid, "Код подключения", "", "подставится из кабинета");
        // Upper casing and a 14-character limit fit the FYAB-XXXX-XXXX form checked by CodeRx; the
        // box stays read-only except for the manual item.
        _code.CharacterCasing = CharacterCasing.Upper;
        _code.MaxLength = 14;
        _code.ReadOnly = true;

        var genRow = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, BackColor = MainForm.Bg,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 2, 0, 4),
        };
        _bGen = MiniButton("Сгенерировать код");
        // Generates a code locally with Activation.GenerateCode; the button is enabled only while
        // the manual item is selected.
        _bGen.Click += (_, _) => _code.Text = Activation.GenerateCode();
        _bGen.Enabled = false;
        genRow.Controls.Add(Ui.Fit(_bGen, genRow));
        // Label and row are kept separately so SyncOrgFields can hide both.
        _lGen = Ui.AddRow(grid, "", genRow);
        _fGen = genRow;
        return grid;
    }

    private static PillButton MiniButton(string text)
    {
        var button = new PillButton { Text = text, Height = 26, Font = new Font("Segoe UI", 8.25f), TabStop = true };
        // Width is the measured caption plus 26 pixels of padding, so the pill fits its text at
        // the given font.
        button.Width = Ui.TextW(button.Text, button.Font, TextFormatFlags.Default) + 26;
        return button;
    }

    /// <summary>Индекс выбранной организации в списке кабинета; -1 — выбран служебный пункт.</summary>
    private int PortalIndex()
    {
        // Maps a picker index to a _portal index. Example: SelectedIndex 4 gives 2; SelectedIndex
        // 1, the manual item, gives -1, and so does the placeholder at index 0 shown while loading
        // or any index past the list.
        var i = _org.SelectedIndex - SpecialItems;
        return i < 0 || i >= _portal.Count ? -1 : i;
    }

    // — Сверка с кабинетом —

    private void LoadPortalBases()
    {
        // Without a stored refresh token there is no session, so the list gets only the service
        // items and the not-signed-in hint.
        if (_app.AccountRefresh.Length == 0)
        {
            FillOrgItems(false);
            return;
        }
        // Reload and picker stay disabled until the posted result arrives, so this button cannot
        // start a second load meanwhile.
        _bReload.Enabled = false;
        _org.Enabled = false;
        _org.Items.Clear();
        _org.Items.Add("Загружаем список организаций…");
        _org.SelectedIndex = 0;
        Task.Run(async () =>
        {
            // Runs off the UI thread, and ConfigureAwait(false) keeps the continuations off it
            // too. An error here skips the list request and is passed on as the hint text.
            var (access, refresh, err) = await Portal.AccessAsync(_app).ConfigureAwait(false);
            var bases = new List<Portal.Base>();
            if (err.Length == 0)
            {
                // A newly issued refresh token replaces the stored one; a failed save is ignored
                // and the in-memory value is still used.
                if (refresh.Length > 0 && refresh != _app.AccountRefresh)
                {
                    _app.AccountRefresh = refresh;
                    try { _app.Save(); } catch { }
                }
                (bases, err) = await Portal.ListBasesAsync(access).ConfigureAwait(false);
                // Kept for later portal calls, so ResolveCodeFromPortal and ConnectCloud can skip
                // a fresh token request.
                _access = access;
            }
            try
            {
                // Posts the result to the UI thread, where _portal is replaced and the picker
                // refilled. If the window has been closed by then, BeginInvoke throws and the
                // empty catch drops the result.
                BeginInvoke(() =>
                {
                    _portal.Clear();
                    _portal.AddRange(bases);
                    FillOrgItems(true, err);
                    // After the list is shown, a lost session brings up the once-only relogin
                    // prompt.
                    OfferRelogin(err);
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// Asks to sign in again, but only when error equals Portal.AuthLost. Without force it asks at
    /// most once per dialog; forced calls come from pressing Next and ask every time. Returns true
    /// only when the user chose Yes. By then ReloginRequested has been raised and the dialog is
    /// closing, so callers stop at once.
    /// </summary>
    private bool OfferRelogin(string? error, bool force = false)
    {
        if (error != Portal.AuthLost) return false;
        if (!force && _reloginOffered) return false;
        _reloginOffered = true;
        var answer = MessageBox.Show(this,
            "Сессия приложения устарела — сайт не подтвердил вход, поэтому список организаций и код подключения недоступны.\n\n" +
            "Войти заново сейчас? Мастер закроется, откроется окно входа; после входа нажмите «Добавить базу» ещё раз.\n" +
            "«Нет» — можно ввести код подключения вручную (его даёт кнопка «+ База» в кабинете).",
            "Добавить базу", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return false;
        ReloginRequested?.Invoke();
        DialogResult = DialogResult.Cancel;
        Close();
        return true;
    }

    private void FillOrgItems(bool signedIn, string error = "")
    {
        // Keeps the name typed so far, because setting SelectedIndex below runs SyncOrgFields,
        // which copies the selected organization's name into an empty name box.
        var typed = _name.Text;
        _org.Items.Clear();
        _org.Items.Add(ItemNew);
        _org.Items.Add(ItemManual);
        foreach (var b in _portal)
            _org.Items.Add(b.Inn.Length > 0 ? b.Name + " · ИНН " + b.Inn : b.Name);
        _org.Enabled = true;
        _bReload.Enabled = true;

        // Первая организация из кабинета, по которой на этом агенте ещё не заведена база.
        var firstNew = _portal.FindIndex(b => b.Code.Length == 0 ||
                                              !_app.Bases.Any(x => x.ClientCode.Equals(b.Code, StringComparison.OrdinalIgnoreCase)));
        // Example: portal entries A, whose code a local base already uses, and B, without a code,
        // give firstNew = 1 and SelectedIndex 3. If every entry is in use, the new-organization
        // item at index 0 is chosen.
        _org.SelectedIndex = firstNew >= 0 ? firstNew + SpecialItems : 0;

        // Код из кабинета: предвыбираем его организацию, иначе подставляем код вручную.
        if (_wantCode.Length > 0)
        {
            // A wanted code found among the portal entries selects that entry; otherwise the
            // manual item at index 1 is selected and the wanted code is put into the box.
            var wp = _portal.FindIndex(b => b.Code.Equals(_wantCode, StringComparison.OrdinalIgnoreCase));
            // The name filled in for the first unused organization gives way to the wanted one.
            _name.Text = typed;
            _org.SelectedIndex = wp >= 0 ? wp + SpecialItems : 1;
            if (wp < 0) _code.Text = _wantCode;
            // The caller's name is used only if the box is still empty after the selection.
            if (_name.Text.Trim().Length == 0) _name.Text = _wantName;
        }

        _orgHint.Visible = true;
        // Hint priority: not signed in, then a portal error, then an empty portal list; a
        // non-empty list without error hides the hint.
        _orgHint.Text = !signedIn
            ? "Вы не вошли в учётную запись ФЯБ — список организаций недоступен. Введите код подключения вручную или войдите в меню агента."
            : error.Length > 0
                ? error + " Можно ввести код подключения вручную."
                : _portal.Count == 0
                    ? "В кабинете пока нет организаций — заведите первую прямо здесь."
                    : "";
        _orgHint.Visible = _orgHint.Text.Length > 0;
        // Called directly, so the fields reflect the final selection regardless of which change
        // events the assignments above raised.
        SyncOrgFields();
    }

    /// <summary>Показывает/скрывает ручное поле кода и подставляет код выбранной организации.</summary>
    private void SyncOrgFields()
    {
        // Only the manual item makes the code box editable and shows its section, label, field and
        // generate button; any other item hides them.
        string sel = _org.SelectedItem ?? "";
        _manualCode = sel == ItemManual;
        bool isNew = sel == ItemNew;
        _code.ReadOnly = !_manualCode;
        _bGen.Enabled = _manualCode;
        _codeSection.Visible = _manualCode;
        _lCode.Visible = _code.Parent!.Visible = _manualCode;
        _lGen.Visible = _fGen.Visible = _manualCode;

        // A portal entry overwrites code and INN but fills the name only when the box is empty, so
        // a typed name survives switching organizations. The manual item leaves whatever code is
        // in the box, such as the one copied from the previous selection or the wanted code.
        if (!_manualCode && !isNew)
        {
            var i = PortalIndex();
            if (i >= 0)
            {
                var p = _portal[i];
                _code.Text = p.Code;
                if (_name.Text.Trim().Length == 0) _name.Text = p.Name;
                _inn.Text = p.Inn;
            }
        }
        else if (isNew)
        {
            _code.Text = "";                    // бэк присвоит новый код
        }
        // INN is editable only for the new-organization item; otherwise it comes from the portal
        // entry or stays as it was.
        _inn.ReadOnly = !isNew;
    }

    // ═══════════════════════════════════════════════════════════════════
    // Экран 2 — где живёт база и способ чтения
    // ═══════════════════════════════════════════════════════════════════

    private TableLayoutPanel BuildStep2()
    {
        // Builds page two: kind radios, all seven read methods in one panel, the file, SQL and
        // cloud field groups and the COM credentials, each as a label and field pair that
        // SyncKindFields toggles.
        var grid = Ui.Grid();
        Ui.AddSection(grid, "Где живёт база");
        AddHint(grid, "Сначала выберите, ГДЕ база, а способ чтения подставится сам — обычно подходит первый, отмеченный как рекомендуемый.");

        var kinds = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = MainForm.Bg,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 0, 4),
        };
        _rLocal = Ui.MkRadio("Своя локальная — файл .1CD на этом компьютере", true);
        _rServer = Ui.MkRadio("Серверная — 1С в офисе, данные в MS SQL", false);
        _rCloud = Ui.MkRadio("Облачная — база у провайдера (Clobus и другие)", false);
        // Caps each kind caption at the field width Ui.FieldW.
        foreach (var r in new[] { _rLocal, _rServer, _rCloud })
            r.MaximumSize = new Size(Ui.FieldW, 0);
        kinds.Controls.AddRange(Ui.FitAll(kinds, new Control[] { _rLocal, _rServer, _rCloud }));
        Ui.AddRow(grid, "Тип базы", kinds);

        var ways = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = MainForm.Bg,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 0, 2),
        };
        // Three of these start checked, one default per kind; SyncKindFields checks the first
        // method of the visible group whenever none of that group's buttons is checked.
        _mFileDirect = Ui.MkRadio("Прямое чтение файла — 1С не нужна, быстрее (рекомендуется)", true);
        _mFileCom = Ui.MkRadio("Через 1С (COM-коннектор) — нужна установленная 1С", false);
        _mSqlWin = Ui.MkRadio("Прямое чтение MS SQL по Windows-учётке (рекомендуется)", true);
        _mSqlLogin = Ui.MkRadio("Прямое чтение MS SQL по логину SQL", false);
        _mSqlCom = Ui.MkRadio("Через 1С (COM-коннектор) — если к SQL нет доступа", false);
        _mCloudOwn = Ui.MkRadio("Своя публикация OData (Clobus и другие) — ваш логин и пароль", true);
        _mCloudAtb = Ui.MkRadio("На серверах ATB — подключает оператор", false);
        var methods = new[] { _mFileDirect, _mFileCom, _mSqlWin, _mSqlLogin, _mSqlCom, _mCloudOwn, _mCloudAtb };
        foreach (var m in methods)
            m.MaximumSize = new Size(Ui.FieldW, 0);
        ways.Controls.AddRange(methods);
        _lWay = Ui.AddRow(grid, "Способ чтения", ways);
        _fWay = ways;
        _hintWay = AddHint(grid, "");

        // Any kind or method change reruns SyncKindFields, which swaps the visible methods, fields
        // and hint.
        foreach (var r in new[] { _rLocal, _rServer, _rCloud })
            r.CheckedChanged += (_, _) => SyncKindFields();
        foreach (var m in methods)
            m.CheckedChanged += (_, _) => SyncKindFields();

        // Каталог файловой базы + «Обзор…».
        var fileRow = new TableLayoutPanel
        {
            ColumnCount = 2, Dock = DockStyle.Fill, AutoSize = true, BackColor = MainForm.Bg, Margin = new Padding(0),
        };
        // The second column is 98 pixels: the 90-pixel Browse button plus its 8-pixel left margin.
        fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98f));
        var fileField = new DarkField("");
        _file = fileField.Box;
        Ui.Cue(_file, "папка базы — где лежит 1Cv8.1CD");
        var browse = new PillButton { Text = "Обзор…", Width = 90, Height = 34, Margin = new Padding(8, 4, 0, 4), TabStop = true };
        browse.Click += (_, _) => BrowseFolder();
        fileRow.Controls.Add(Ui.Fit(fileField, fileRow), 0, 0);
        fileRow.Controls.Add(Ui.Fit(browse, fileRow), 1, 0);
        _lFile = Ui.AddRow(grid, "Каталог базы", fileRow);
        _fFile = fileRow;

        var sqlServer = new DarkField("");
        _sqlServer = sqlServer.Box;
        Ui.Cue(_sqlServer, "имя или IP сервера 1С, напр. srv-1c или 192.168.1.10");
        _lSrv = Ui.AddRow(grid, "SQL-сервер 1С", sqlServer);
        _fSrv = sqlServer;

        var sqlBase = new DarkField("");
        _sqlBase = sqlBase.Box;
        Ui.Cue(_sqlBase, "имя информационной базы на сервере (Ref)");
        _lRef = Ui.AddRow(grid, "SQL-база (Ref)", sqlBase);
        _fRef = sqlBase;
        _hintSql = AddHint(grid, "Где посмотреть: окно запуска 1С → выделите базу → «Изменить». Там указаны «Сервер 1С:Предприятия» и «Имя информационной базы».");

        var sqlLogin = new DarkField("");
        _sqlLogin = sqlLogin.Box;
        Ui.Cue(_sqlLogin, "SQL-логин");
        _lSqlL = Ui.AddRow(grid, "SQL-логин", sqlLogin);
        _fSqlL = sqlLogin;

        var sqlPass = new DarkField("");
        _sqlPass = sqlPass.Box;
        _sqlPass.UseSystemPasswordChar = true;
        Ui.Cue(_sqlPass, "пароль SQL-логина");
        _lSqlP = Ui.AddRow(grid, "SQL-пароль", sqlPass);
        _fSqlP = sqlPass;

        // ── Облако: доступы вводятся здесь же, базу подключает кабинет.
        var cloudInfo = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = MainForm.Bg,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 2, 0, 4),
        };
        var cloudText = new Label
        {
            Text = "Облачную базу читает СЕРВЕР напрямую по OData — мост для неё не нужен. Но вводить\nдоступы можно прямо здесь: мы проверим адрес и соединимся вашим логином, пароль\nуйдёт в кабинет зашифрованным. Если OData у провайдера ещё не открыт — отсюда же\nотправим заявку в Clobus.",
            AutoSize = true, MaximumSize = new Size(Ui.FieldW, 0), ForeColor = MainForm.TextMuted, BackColor = MainForm.Bg,
            Font = new Font("Segoe UI", 8.75f), Margin = new Padding(0, 0, 0, 8),
        };
        var openCabinet = new PillButton { Text = "Открыть кабинет", Height = 30, TabStop = true };
        openCabinet.Width = Ui.TextW(openCabinet.Text, openCabinet.Font, TextFormatFlags.Default) + 30;
        // Opens the settings page of the configured cabinet address in the external browser.
        openCabinet.Click += (_, _) => Program.OpenUrlExternal(_app.CabinetUrl + "/settings");
        cloudInfo.Controls.AddRange(Ui.FitAll(cloudInfo, new Control[] { cloudText, openCabinet }));
        _lCloud = Ui.AddRow(grid, "Как подключить", cloudInfo);
        _fCloud = cloudInfo;

        var cloudUrl = new DarkField("");
        _cloudUrl = cloudUrl.Box;
        Ui.Cue(_cloudUrl, "https://…/odata/standard.odata");
        _lCloudUrl = Ui.AddRow(grid, "Адрес OData", cloudUrl);
        _fCloudUrl = cloudUrl;
        _hintCloudUrl = AddHint(grid, "Адрес даёт провайдер облака. У Clobus он выглядит как https://<ваш-сервер>.clobus.uz/<код базы>/odata/standard.odata");

        var cloudUser = new DarkField("");
        _cloudUser = cloudUser.Box;
        Ui.Cue(_cloudUser, "логин пользователя 1С");
        _lCloudUser = Ui.AddRow(grid, "Логин 1С", cloudUser);
        _fCloudUser = cloudUser;

        var cloudPass = new DarkField("");
        _cloudPass = cloudPass.Box;
        _cloudPass.UseSystemPasswordChar = true;
        Ui.Cue(_cloudPass, "пароль пользователя 1С");
        _lCloudPass = Ui.AddRow(grid, "Пароль 1С", cloudPass);
        _fCloudPass = cloudPass;

        var clobusLogin = new DarkField("");
        _clobusLogin = clobusLogin.Box;
        Ui.Cue(_clobusLogin, "логин в кабинете Clobus");
        _lClobusLogin = Ui.AddRow(grid, "Логин Clobus", clobusLogin);
        _fClobusLogin = clobusLogin;

        var clobusCode = new DarkField("");
        _clobusCode = clobusCode.Box;
        Ui.Cue(_clobusCode, "код из кабинета Clobus");
        _lClobusCode = Ui.AddRow(grid, "Код Clobus", clobusCode);
        _fClobusCode = clobusCode;
        _hintClobus = AddHint(grid, "Логин и код Clobus нужны только для заявки на открытие OData — если провайдер ещё не открыл доступ. Для самого подключения хватает адреса, логина и пароля 1С.");

        // ── Доступ к 1С — только для чтения через COM.
        _comSection = Ui.AddSection(grid, "Доступ к 1С · для COM-коннектора");
        (_user, _lUser) = Ui.AddTextRow(grid, "Логин 1С", "", "пользователь 1С с правом внешнего соединения");
        (_pass, _lPass) = Ui.AddTextRow(grid, "Пароль 1С", "", "пароль пользователя 1С");
        // Shown only for COM reading, yet BuildConfig copies this login and password whatever the
        // method.
        _pass.UseSystemPasswordChar = true;

        // Applies the initial state, a local base read directly, so the first display shows only
        // the file fields.
        SyncKindFields();
        return grid;
    }

    // ═══════════════════════════════════════════════════════════════════
    // Экран 3 — проверка
    // ═══════════════════════════════════════════════════════════════════

    private TableLayoutPanel BuildStep3()
    {
        // Builds page three: a summary filled by FillSummary, the probe button and its result
        // line, and the switch that allows finishing without a successful probe.
        var grid = Ui.Grid();
        Ui.AddSection(grid, "Проверка подключения");
        _sumCode = AddSummary(grid, "Код подключения");
        _sumBase = AddSummary(grid, "База");
        _sumUser = AddSummary(grid, "Логин 1С");

        _bProbe = new PillButton
        {
            Text = "Проверить подключение", Primary = true, Width = 196, Height = 30,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 0, 2), TabStop = true,
        };
        _bProbe.Click += (_, _) => Probe();
        Ui.AddRow(grid, "", _bProbe);

        _probeResult = new Label
        {
            Text = "", AutoSize = true, MaximumSize = new Size(Ui.FieldW, 0), ForeColor = MainForm.TextMuted,
            BackColor = MainForm.Bg, Margin = new Padding(0, 4, 0, 4),
        };
        Ui.AddRow(grid, "", _probeResult);

        _skipProbe = Ui.MkCheck("Подключить без проверки (не рекомендуется)", false);
        // Toggling the switch re-evaluates whether Готово is enabled.
        _skipProbe.CheckedChanged += (_, _) => UpdateFinishState();
        Ui.AddRow(grid, "", _skipProbe);
        return grid;
    }

    /// <summary>
    /// Adds a muted label that spans both grid columns on the next free row, and returns it so
    /// callers can change its text or visibility later.
    /// </summary>
    private static Label AddHint(TableLayoutPanel grid, string text)
    {
        var hint = new Label
        {
            Text = text, AutoSize = true, MaximumSize = new Size(540, 0), ForeColor = MainForm.TextMuted,
            BackColor = MainForm.Bg, Margin = new Padding(1, 0, 0, 8),
        };
        grid.Controls.Add(Ui.Fit(hint, grid), 0, Ui.NextRow(grid));
        grid.SetColumnSpan(hint, 2);
        return hint;
    }

    /// <summary>
    /// Adds a captioned one-line value whose text is set later; AutoEllipsis shortens long paths
    /// instead of wrapping them.
    /// </summary>
    private static Label AddSummary(TableLayoutPanel grid, string label)
    {
        var value = new Label
        {
            Text = "", Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
            MinimumSize = new Size(0, 26), ForeColor = MainForm.TextMain, BackColor = MainForm.Bg,
            Margin = new Padding(0, 2, 0, 2),
        };
        Ui.AddRow(grid, label, value);
        return value;
    }

    // ═══════════════════════════════════════════════════════════════════
    // Навигация
    // ═══════════════════════════════════════════════════════════════════

    private void ShowStep(int step)
    {
        // Clamped to 0..2, so Back on page one or an out-of-range index from ShowStepForShot stays
        // in range.
        _step = Math.Clamp(step, 0, _pages.Length - 1);
        // Layout is suspended while pages and labels change, then resumed with a forced layout
        // pass.
        SuspendLayout();
        for (int i = 0; i < _pages.Length; i++) _pages[i].Visible = i == _step;
        _stepLabel.Text = _step switch
        {
            0 => "Шаг 1 из 3 · Организация",
            1 => "Шаг 2 из 3 · Где живёт база",
            _ => "Шаг 3 из 3 · Проверка подключения",
        };
        _stepBar.Step = _step;
        _bBack.Visible = _step > 0;
        _bNext.Text = _step == _pages.Length - 1 ? "Готово" : "Далее →";
        // Runs on every entry to page three, including a return after going back, and rebuilds the
        // summary from the current fields.
        if (_step == 2)
        {
            _probeOk = false;                  // на экране проверки заново нужна проверка
            _probeRun++;                       // и результат прежней проверки уже не в счёт
            _probeResult.ForeColor = MainForm.TextMuted;
            _probeResult.Text = "";
            FillSummary();
        }
        UpdateFinishState();
        ResumeLayout(true);

        // Page two focuses the folder box for a local base and the SQL server box otherwise, the
        // cloud kind included.
        Control focus = _step switch
        {
            0 => _code,
            1 => _rLocal.Checked ? _file : _sqlServer,
            _ => _bProbe,
        };
        focus.Focus();
    }

    /// <summary>
    /// The only path forward: page one validates and may call the portal, page two validates and
    /// connects a cloud base, page three finishes. A failing validator leaves the page as it is.
    /// </summary>
    private void GoNext()
    {
        if (_step == 0 && !ValidateStep1()) return;
        if (_step == 1 && !ValidateStep2()) return;
        if (_step == 2) { Finish(); return; }
        ShowStep(_step + 1);
    }

    /// <summary>
    /// «Готово» на последнем шаге включает либо успешная проверка, либо сознательный
    /// пропуск проверки (<c>_skipProbe</c>).
    /// </summary>
    private void UpdateFinishState() => _bNext.Enabled = _step < _pages.Length - 1 || _probeOk || _skipProbe.Checked;

    // ═══════════════════════════════════════════════════════════════════
    // Валидация и построение ответа
    // ═══════════════════════════════════════════════════════════════════

    private bool ValidateStep1()
    {
        // For portal items the code comes from ResolveCodeFromPortal, which shows its own messages
        // and returns false on any failure.
        if (!_manualCode && !ResolveCodeFromPortal()) return false;
        // A typed code carries no channel key of an organization resolved earlier.
        if (_manualCode) _channelToken = _clientId = "";

        // Example: " fyab abcd 1234" is trimmed, upper-cased and stripped of spaces to
        // "FYABABCD1234", which the next line turns into "FYAB-ABCD-1234".
        var code = _code.Text.Trim().ToUpperInvariant().Replace(" ", "");
        // Код без дефисов — расставляем их сами.
        if (Regex.IsMatch(code, "^FYAB[A-Z0-9]{8}$")) code = "FYAB-" + code.Substring(4, 4) + "-" + code.Substring(8, 4);
        // The box shows the normalized code, and BuildConfig later reads it in this form.
        _code.Text = code;
        // A code that still does not match, such as "FYAB-ABC-1234", is rejected and focus returns
        // to the box.
        if (!CodeRx.IsMatch(code))
        {
            MessageBox.Show(this, "Код подключения должен быть в формате FYAB-XXXX-XXXX\n(буквы A–Z и цифры). Его выдаёт кабинет ФЯБ:\nНастройки → «Базы 1С» → «Добавить базу».",
                "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _code.Focus(); return false;
        }
        // Case-insensitive check against every base of this agent; a portal organization already
        // used locally is caught here too.
        if (_app.Bases.Any(b => b.ClientCode.Equals(code, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "Код «" + code + "» уже используется другой базой этого агента.\nКоды должны быть уникальны.",
                "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _code.Focus(); return false;
        }
        return true;
    }

    /// <summary>
    /// Берёт код подключения у кабинета: заводит новую организацию либо привязывает выбранную.
    /// </summary>
    private bool ResolveCodeFromPortal()
    {
        // Three outcomes: create a new organization, link the selected portal entry, or refuse
        // when a service or placeholder item is selected.
        bool isNew = _org.SelectedItem == ItemNew;
        int i = PortalIndex();
        if (!isNew && i < 0)
        {
            MessageBox.Show(this, "Выберите организацию из кабинета, создайте новую или введите код подключения вручную.",
                "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        var name = _name.Text.Trim();
        if (isNew && name.Length == 0)
        {
            MessageBox.Show(this, "Укажите название организации — под ним она появится в кабинете.",
                "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _name.Focus(); return false;
        }

        // The UI thread waits below, so the wait cursor is the only feedback; finally restores it
        // on every return.
        Cursor = Cursors.WaitCursor;
        try
        {
            // Runs on the thread pool, so the awaited portal calls never need the waiting UI
            // thread to continue.
            var task = Task.Run<(Portal.Link?, string)>(async () =>
            {
                if (_access.Length == 0)
                {
                    var (access, refresh, err) = await Portal.AccessAsync(_app).ConfigureAwait(false);
                    if (err.Length > 0) return (null, err);
                    _access = access;
                    if (refresh.Length > 0 && refresh != _app.AccountRefresh)
                    {
                        _app.AccountRefresh = refresh;
                        try { _app.Save(); } catch { }
                    }
                }
                // Reuses _created only while the trimmed name is unchanged; a new name creates
                // another organization. Existing entries are linked by their ClientId, read from
                // _portal inside the worker.
                return isNew
                    ? _created is { } c && c.Name == name ? (c.Link, "") : await Portal.CreateAsync(_access, name, "").ConfigureAwait(false)
                    : await Portal.LinkExistingAsync(_access, _portal[i].ClientId).ConfigureAwait(false);
            });
            // Waits at most 30 seconds; on timeout the task is not cancelled and may still finish
            // and set _access, but its link is discarded.
            if (!task.Wait(TimeSpan.FromSeconds(30)))
            {
                MessageBox.Show(this, "Кабинет не ответил за 30 секунд. Проверьте интернет или введите код вручную.",
                    "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var (link, error) = task.Result;
            if (link is null)
            {
                // A lost session is offered relogin even if it was offered before; if the user
                // accepts, the dialog is already closing.
                if (OfferRelogin(error, force: true))
                    return false;
                MessageBox.Show(this, error.Length > 0 ? error : "Кабинет не выдал код подключения.",
                    "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Stores what the portal issued: the code, normalized later by ValidateStep1, the
            // channel token and client id that BuildConfig and ConnectCloud use, and a new
            // organization for reuse.
            _code.Text = link.Code;
            if (isNew) _created = (name, link);
            _channelToken = link.Token;
            _clientId = link.ClientId;
            // The portal's name fills the base name only if the user left it empty.
            if (_name.Text.Trim().Length == 0) _name.Text = link.Name;
            return true;
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Облачную базу подключает кабинет по введённым доступам OData; мост для неё не нужен,
    /// поэтому при успехе мастер закрывается здесь же.
    /// </summary>
    private bool ConnectCloud()
    {
        var url = _cloudUrl.Text.Trim();
        var user = _cloudUser.Text.Trim();
        var pass = _cloudPass.Text;
        // Checks run in order: address, then login and password, with the password untrimmed, then
        // a session, meaning a cached access token or a stored refresh token.
        if (url.Length == 0)
        {
            MessageBox.Show(this, "Укажите адрес OData — его даёт провайдер облака.",
                "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _cloudUrl.Focus(); return false;
        }
        if (user.Length == 0 || pass.Length == 0)
        {
            MessageBox.Show(this, "Укажите логин и пароль пользователя 1С.",
                "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            (user.Length == 0 ? _cloudUser : _cloudPass).Focus(); return false;
        }
        if (_access.Length == 0 && _app.AccountRefresh.Length == 0)
        {
            MessageBox.Show(this, "Войдите в учётную запись ФЯБ — облачную базу подключает кабинет.",
                "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        var name = _name.Text.Trim();

        Cursor = Cursors.WaitCursor;
        try
        {
            // Same token handling as ResolveCodeFromPortal, but the wait allows 60 seconds.
            var task = Task.Run<Portal.CloudResult>(async () =>
            {
                if (_access.Length == 0)
                {
                    var (access, refresh, err) = await Portal.AccessAsync(_app).ConfigureAwait(false);
                    // A token failure becomes a failed CloudResult carrying the error text, so the
                    // handling below treats it like any other failure.
                    if (err.Length > 0) return new Portal.CloudResult(false, "", "", err, false);
                    _access = access;
                    if (refresh.Length > 0 && refresh != _app.AccountRefresh)
                    {
                        _app.AccountRefresh = refresh;
                        try { _app.Save(); } catch { }
                    }
                }
                // _clientId is set only when page one resolved an organization through the portal;
                // after a typed code it is empty.
                return await Portal.CloudConnectAsync(_access, _clientId, name, url, user, pass).ConfigureAwait(false);
            });
            if (!task.Wait(TimeSpan.FromSeconds(60)))
            {
                MessageBox.Show(this, "Кабинет не ответил за минуту. Проверьте интернет и попробуйте ещё раз.",
                    "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var result = task.Result;
            if (!result.Ok)
            {
                var clobusLogin = _clobusLogin.Text.Trim();
                var clobusCode = _clobusCode.Text.Trim();
                // The Clobus request is offered only when the portal marks the failure as
                // eligible, both Clobus fields are filled and an organization id is known; either
                // answer keeps the dialog on page two.
                if (result.CanAskClobus && clobusLogin.Length > 0 && clobusCode.Length > 0 && _clientId.Length > 0)
                {
                    if (MessageBox.Show(this, result.Error + "\n\nПохоже, доступ к OData ещё не открыт. Отправить заявку в Clobus?",
                            "Добавить базу", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        SendClobus(clobusLogin, clobusCode);
                    return false;
                }
                // Otherwise a lost session gets the forced relogin prompt, and any other error is
                // shown as it is.
                if (OfferRelogin(result.Error, force: true))
                    return false;
                MessageBox.Show(this, result.Error, "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // On success the TIN is appended when the portal returns one.
            MessageBox.Show(this, "Облачная база подключена" + (result.Tin.Length > 0 ? " (ИНН " + result.Tin + ")" : "") +
                ".\n\nДанные читает сервер напрямую по OData — мост для неё не нужен, поэтому мастер закрывается здесь. Отчёты уже доступны в кабинете.",
                "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Closes with Cancel and leaves Result null, since a cloud base needs no bridge entry.
            // Every path of this method returns false, so GoNext never advances to page three for
            // a cloud base.
            DialogResult = DialogResult.Cancel;
            Close();
            return false;
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Sends one Clobus request and blocks the dialog for up to a minute; on timeout the request is
    /// left running in the background.
    /// </summary>
    private void SendClobus(string login, string code)
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            var task = Task.Run(() => Portal.ClobusRequestAsync(_access, _clientId, login, code));
            if (!task.Wait(TimeSpan.FromSeconds(60)))
            {
                MessageBox.Show(this, "Заявка отправляется дольше минуты — проверьте позже в кабинете, не нажимайте ещё раз: повтор создаёт второе письмо.",
                    "Заявка в Clobus", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The portal's message is shown either way; only the icon reflects success.
            var (ok, message) = task.Result;
            MessageBox.Show(this, message, "Заявка в Clobus", MessageBoxButtons.OK,
                ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Cloud bases are handled entirely by ConnectCloud. Local bases need a folder, and a missing
    /// folder is accepted after confirmation. Server bases need server and Ref, plus login and
    /// password for the SQL-login method.
    /// </summary>
    private bool ValidateStep2()
    {
        if (_rCloud.Checked) return ConnectCloud();

        if (_rLocal.Checked)
        {
            var path = _file.Text.Trim();
            if (path.Length == 0)
            {
                MessageBox.Show(this, "Укажите каталог файловой базы (где лежит 1Cv8.1CD).",
                    "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _file.Focus(); return false;
            }
            // Directory.Exists is evaluated first, so the question appears only for a folder that
            // cannot be found.
            if (!Directory.Exists(path) &&
                MessageBox.Show(this, "Каталог не найден:\n" + path + "\n\nПродолжить с этим путём всё равно?",
                    "Добавить базу", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                _file.Focus(); return false;
            }
            return true;
        }

        if (_sqlServer.Text.Trim().Length == 0 || _sqlBase.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "Для серверной базы укажите SQL-сервер 1С и имя базы (Ref).",
                "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            (_sqlServer.Text.Trim().Length == 0 ? _sqlServer : _sqlBase).Focus();
            return false;
        }
        // The login is trimmed but the password is checked as typed, so a password made of spaces
        // passes.
        if (_mSqlLogin.Checked && (_sqlLogin.Text.Trim().Length == 0 || _sqlPass.Text.Length == 0))
        {
            MessageBox.Show(this, "Для чтения по логину SQL укажите логин и пароль.",
                "Добавить базу", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _sqlLogin.Focus(); return false;
        }

        // В поля SQL часто вставляют путь к папке файловой базы — предлагаем переключиться.
        var typed = _sqlServer.Text + _sqlBase.Text;
        // Example: server "D:\1C\Buh" contains a backslash and triggers the question; so would
        // "C:/Bases" through ":/" or any text with ".1CD" in any case.
        if (typed.Contains('\\') || typed.Contains(":/") || typed.Contains(".1CD", StringComparison.OrdinalIgnoreCase))
        {
            if (MessageBox.Show(this,
                    "Похоже, вы вставили путь к папке с базой.\n\n" +
                    "Путь к папке (где лежит 1Cv8.1CD) — это ЛОКАЛЬНАЯ база: выберите «Своя локальная».\n" +
                    "Поля SQL — для серверной 1С: имя или IP-адрес сервера (напр. srv-1c или 192.168.1.10) и имя базы в кластере.\n\n" +
                    "Переключить на «Своя локальная» и подставить путь?",
                    "Добавить базу", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Takes the longer trimmed field as the path; with server "srv" and Ref
                // "C:\Bases\Buh" that is the Ref text.
                var path = _sqlServer.Text.Trim().Length > _sqlBase.Text.Trim().Length
                    ? _sqlServer.Text.Trim() : _sqlBase.Text.Trim();
                _rLocal.Checked = true;
                _file.Text = path;
                _file.Focus();
            }
            // Returns false whether or not the user switched, so the page stays open and Next
            // checks it again.
            return false;
        }
        return true;
    }

    /// <summary>
    /// Example: name "Моя бухгалтерия", a server base on srv-1c with Ref buh, read by Windows
    /// login, gives "«Моя бухгалтерия» · серверная · srv-1c/buh · прямое чтение SQL по
    /// Windows-учётке"; an empty name drops the leading part. Only local and server are described,
    /// since a cloud base never reaches page three.
    /// </summary>
    private void FillSummary()
    {
        var code = _code.Text.Trim();
        var name = _name.Text.Trim();
        _sumCode.Text = code;
        _sumBase.Text = (name.Length > 0 ? "«" + name + "» · " : "")
            + (_rLocal.Checked
                ? "локальная · " + _file.Text.Trim()
                : "серверная · " + _sqlServer.Text.Trim() + "/" + _sqlBase.Text.Trim())
            + " · " + WayName();
        // Shows the COM login even for direct methods, where it is still copied into the config.
        _sumUser.Text = _user.Text.Trim().Length > 0 ? _user.Text.Trim() : "(без логина)";
    }

    /// <summary>
    /// Tests the settings as they are at the click: the config is built now, the run counter
    /// captured, and Готово disabled until an answer arrives.
    /// </summary>
    private void Probe()
    {
        var cfg = BuildConfig();
        var run = _probeRun;
        _bProbe.Enabled = false;
        _probeOk = false;
        UpdateFinishState();
        _probeResult.ForeColor = MainForm.TextMuted;
        _probeResult.Text = "Проверяю подключение к базе… это может занять до минуты.";
        Task.Run(() =>
        {
            bool ok;
            string info = "";
            try
            {
                IOneCReader reader = OneCReaderFactory.Create(cfg);
                // The probe runs under ComGate.Lock, serialized with any other code that takes the
                // same lock; an exception from creation or probe becomes a failure carrying its
                // message.
                lock (ComGate.Lock) { ok = reader.Probe(out info); }
            }
            catch (Exception ex) { ok = false; info = ex.Message; }
            // The outcome is also written to the console, tagged with the client code.
            Console.WriteLine($"[{cfg.ClientCode}] Проверка в мастере: {(ok ? "успех" : "ошибка")} — {info}");
            try
            {
                BeginInvoke(() =>
                {
                    // A result from before the latest entry to page three only re-enables the
                    // button; the status line and flag belong to the newer state.
                    if (run != _probeRun) { _bProbe.Enabled = true; return; }
                    _probeOk = ok;
                    _probeResult.ForeColor = ok ? MainForm.Success : MainForm.Danger;
                    _probeResult.Text = ok ? "Подключение успешно: " + info + "." : "Не удалось подключиться: " + info;
                    _bProbe.Enabled = true;
                    UpdateFinishState();
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// Builds the config again from the current fields rather than reusing the probed one, then
    /// closes with OK so the caller can read Result.
    /// </summary>
    private void Finish()
    {
        Result = BuildConfig();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Собирает настройки базы из полей мастера.</summary>
    private BridgeConfig BuildConfig()
    {
        // The code is taken as shown in the box, where ValidateStep1 left it normalized.
        var code = _code.Text.Trim();
        var name = _name.Text.Trim();
        // Kind is Sql only for a server base, File otherwise. SQL credentials are kept only for
        // the SQL-login method, DirectRead only for direct file reading, and UseCom for COM under
        // either kind; a server base read by Windows login has both flags off and no SQL
        // credentials. The base name falls back to the code.
        return new BridgeConfig
        {
            ClientCode = code,
            Account = _app.AccountEmail,
            ChannelToken = _channelToken,
            BaseName = name.Length > 0 ? name : code,
            Kind = _rServer.Checked ? BaseKind.Sql : BaseKind.File,
            FilePath = _file.Text.Trim(),
            SqlServer = _sqlServer.Text.Trim(),
            SqlBase = _sqlBase.Text.Trim(),
            OneCUser = _user.Text.Trim(),
            OneCPassword = _pass.Text,
            SqlLogin = _rServer.Checked && _mSqlLogin.Checked ? _sqlLogin.Text.Trim() : "",
            SqlPassword = _rServer.Checked && _mSqlLogin.Checked ? _sqlPass.Text : "",
            DirectRead = _rLocal.Checked && _mFileDirect.Checked,
            UseCom = _rLocal.Checked && _mFileCom.Checked || _rServer.Checked && _mSqlCom.Checked,
        };
    }

    /// <summary>
    /// Starts in the typed folder when it exists, and writes the chosen folder back to the box only
    /// on OK.
    /// </summary>
    private void BrowseFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Каталог файловой базы 1С (где лежит 1Cv8.1CD)",
            SelectedPath = Directory.Exists(_file.Text) ? _file.Text : "",
            ShowNewFolderButton = false,
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _file.Text = dialog.SelectedPath;
    }

    /// <summary>Показывает способы чтения и поля, подходящие выбранному типу базы.</summary>
    private void SyncKindFields()
    {
        // Runs on every radio change, including the changes it causes itself by checking a default
        // method.
        SuspendLayout();
        bool file = _rLocal.Checked;
        bool server = _rServer.Checked;
        bool cloud = _rCloud.Checked;

        _mFileDirect.Visible = _mFileCom.Visible = file;
        _mSqlWin.Visible = _mSqlLogin.Visible = _mSqlCom.Visible = server;
        _mCloudOwn.Visible = _mCloudAtb.Visible = cloud;
        // Example: switching from local to server with no server method checked selects the
        // Windows-login method.
        if (file && !_mFileDirect.Checked && !_mFileCom.Checked) _mFileDirect.Checked = true;
        if (server && !_mSqlWin.Checked && !_mSqlLogin.Checked && !_mSqlCom.Checked) _mSqlWin.Checked = true;
        if (cloud && !_mCloudOwn.Checked && !_mCloudAtb.Checked) _mCloudOwn.Checked = true;

        // COM credentials are needed only for a COM method under the file or server kind.
        bool viaCom = file && _mFileCom.Checked || server && _mSqlCom.Checked;

        _lFile.Visible = _fFile.Visible = file;
        _lSrv.Visible = _fSrv.Visible = server;
        _lRef.Visible = _fRef.Visible = server;
        if (_hintSql is not null) _hintSql.Visible = server;

        bool sqlLogin = server && _mSqlLogin.Checked;
        _lSqlL.Visible = _fSqlL.Visible = sqlLogin;
        _lSqlP.Visible = _fSqlP.Visible = sqlLogin;

        _lCloud.Visible = _fCloud.Visible = cloud;
        _lCloudUrl.Visible = _fCloudUrl.Visible = cloud;
        _hintCloudUrl.Visible = cloud;
        _lCloudUser.Visible = _fCloudUser.Visible = cloud;
        _lCloudPass.Visible = _fCloudPass.Visible = cloud;
        _lClobusLogin.Visible = _fClobusLogin.Visible = cloud;
        _lClobusCode.Visible = _fClobusCode.Visible = cloud;
        _hintClobus.Visible = cloud;

        _comSection.Visible = viaCom;
        _lUser.Visible = _user.Parent!.Visible = viaCom;
        _lPass.Visible = _pass.Parent!.Visible = viaCom;

        // Hint priority: cloud, any COM method, direct file, SQL login, and otherwise
        // Windows-login SQL.
        if (_hintWay is not null)
        {
            _hintWay.Text = cloud
                ? "Введите доступы ниже — кабинет проверит их и подключит базу; мост для неё не нужен."
                : viaCom
                    ? "Через COM нужна установленная 1С и пользователь с правом внешнего соединения."
                    : file
                        ? "Прямое чтение файла работает без платформы 1С; часть отчётов (подписанты, помесячная зарплата) пока требует 1С."
                        : _mSqlLogin.Checked
                            ? "Нужен SQL-логин с правом db_datareader на базе."
                            : "Нужен грант db_datareader для учётной записи компьютера — паролей не храним.";
            _hintWay.Visible = _hintWay.Text.Length > 0;
        }
        ResumeLayout(true);
    }

    /// <summary>
    /// Shows a page directly, without the validation GoNext would run.
    /// </summary>
    internal void ShowStepForShot(int index) => ShowStep(index);

    /// <summary>
    /// Returns the summary text of the method that matches the selected kind; a server base with
    /// neither COM nor SQL login gets the Windows-login text.
    /// </summary>
    private string WayName()
    {
        if (_rCloud.Checked)
            return _mCloudAtb.Checked ? "OData на серверах ATB" : "OData своей публикации";
        if (_rLocal.Checked)
            return _mFileCom.Checked ? "через 1С (COM)" : "прямое чтение файла";
        if (_mSqlCom.Checked) return "через 1С (COM)";
        return _mSqlLogin.Checked ? "прямое чтение SQL по логину" : "прямое чтение SQL по Windows-учётке";
    }

    /// <summary>
    /// Full code form: FYAB, then two groups of four upper-case letters or digits, e.g.
    /// "FYAB-ABCD-1234"; ValidateStep1 upper-cases before matching.
    /// </summary>
    private static readonly Regex CodeRx = new("^FYAB-[A-Z0-9]{4}-[A-Z0-9]{4}$");

    /// <summary>Полоска из трёх сегментов: пройденные шаги подсвечены акцентом.</summary>
    private sealed class StepBar : Control
    {
        /// <summary>
        /// Index of the last lit segment, set only through Step.
        /// </summary>
        private int _step;

        public int Step
        {
            // Write-only; each assignment invalidates the control so the next paint shows the new
            // step.
            set { _step = value; Invalidate(); }
        }

        public StepBar()
        {
            // Painting is fully custom and double-buffered, and a resize repaints the whole
            // control.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = MainForm.Bg;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(MainForm.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int gap = Ui.S(8f);
            // Example: with Width 540 and Ui.S(8f) giving 8, each segment is (540 - 16) / 3 = 174
            // pixels wide, at x = 0, 182 and 364.
            int width = (Width - gap * 2) / 3;
            for (int i = 0; i < 3; i++)
            {
                // A radius of half the height gives round ends; the rectangle is one pixel shorter
                // than the control.
                using var path = MainForm.Rounded(new Rectangle(i * (width + gap), 0, width, Height - 1), Height / 2);
                // Segments up to and including the current step use the accent color: step 0
                // lights one segment, step 2 all three.
                using var brush = new SolidBrush(i <= _step ? MainForm.Accent : MainForm.CardLine);
                g.FillPath(brush, path);
            }
        }
    }
}
