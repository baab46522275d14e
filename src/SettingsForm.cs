/*
 * Edits one base connection profile in a modal dialog and, only when the user confirms, produces a
 * new BridgeConfig in Result. The constructor fills every field from the given config (or an empty
 * one when null), builds two radio groups for base kind and read method, and hooks their changes
 * to SyncKindFields, which shows only the rows that apply to the current choice. SaveAndClose
 * validates the client code and, for a file base, the folder, then assembles the new config.
 * BrowseFolder only fills the folder box.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Tunnel;

/// <summary>Диалог параметров базы.</summary>
sealed class SettingsForm : Form
{
    private readonly TextBox _code, _base, _file;
    private readonly TextBox _sqlServer, _sqlBase, _user, _pass, _sqlLogin, _sqlPass;
    private readonly RadioButton _mSqlWin, _mSqlLogin, _mSqlCom;
    private readonly RadioButton _rFile, _rSql, _rDirect, _rCom;
    private readonly TableLayoutPanel _grid;
    /// <summary>
    /// Each _l/_f pair is the control Ui.AddRow returns for a row plus that row's input control;
    /// SyncKindFields toggles both together, so a hidden field never leaves its caption behind.
    /// </summary>
    private readonly Control _lFile, _fFile, _lSrv, _fSrv, _lRef, _fRef, _lMethod, _fMethod,
                              _lSqlL, _fSqlL, _lSqlP, _fSqlP;
    /// <summary>
    /// The config the dialog opened with; SaveAndClose reads it only to decide whether the channel
    /// token and pickup secret carry over.
    /// </summary>
    private readonly BridgeConfig _orig;
    /// <summary>
    /// Stays null until SaveAndClose succeeds, so it is meaningful only after DialogResult.OK.
    /// </summary>
    public BridgeConfig Result { get; private set; } = null!;

    public SettingsForm(BridgeConfig? cfg)
    {
        bool isNew = cfg is null;
        // A null config means a new base; an empty config is used so every field below can be read
        // without null checks.
        cfg ??= new BridgeConfig { ClientCode = "", BaseName = "" };
        _orig = cfg;
        Text = isNew ? "Новая база · Туннель к Ядру бизнеса" : "Параметры базы · Туннель к Ядру бизнеса";
        Ui.Dialog(this);

        _grid = Ui.Grid();

        Ui.AddSection(_grid, "База");
        _code = Ui.AddText(_grid, "Код клиента", cfg.ClientCode, "например DEMO-0001 — вход в кабинет по этому коду");
        _base = Ui.AddText(_grid, "Название базы", cfg.BaseName, "как показывать в кабинете, напр. «БУХ 1.3»");
        var kindBox = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
            BackColor = MainForm.Bg, Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 0, 4),
        };
        _rFile = Ui.MkRadio("Своя локальная — файл .1CD на этом компьютере", cfg.Kind == BaseKind.File);
        _rSql = Ui.MkRadio("Серверная — 1С в офисе, данные в MS SQL", cfg.Kind == BaseKind.Sql);
        kindBox.Controls.AddRange(Ui.FitAll(kindBox, _rFile, _rSql));
        Ui.AddRow(_grid, "Тип базы", kindBox);

        Ui.AddSection(_grid, "Подключение");
        var fileRow = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, AutoSize = true, BackColor = MainForm.Bg, Margin = new Padding(0) };
        fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98));
        var fileField = new DarkField(cfg.FilePath);
        _file = fileField.Box;
        Ui.Cue(_file, "папка базы — где лежит 1Cv8.1CD");
        var btnBrowse = new PillButton { Text = "Обзор…", Width = 90, Height = 30, Margin = new Padding(8, 4, 0, 4), TabStop = true };
        btnBrowse.Click += (_, _) => BrowseFolder();
        fileRow.Controls.Add(Ui.Fit(fileField, fileRow), 0, 0);
        fileRow.Controls.Add(Ui.Fit(btnBrowse, fileRow), 1, 0);
        _lFile = Ui.AddRow(_grid, "Каталог базы", fileRow);
        _fFile = fileRow;

        var methodBox = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
            BackColor = MainForm.Bg, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 0, 2),
        };
        // A new base defaults to direct reading; an existing file base saved with neither
        // DirectRead nor UseCom gets no method checked here, and SyncKindFields then falls back to
        // direct reading.
        bool useDirect = isNew || cfg.DirectRead;
        bool useCom = cfg.UseCom;
        _rDirect = Ui.MkRadio("Прямое чтение файла — 1С не нужна, быстрее (рекомендуется)", useDirect && !useCom);
        _rCom = Ui.MkRadio("Через 1С (COM-коннектор) — нужна установленная 1С", useCom && cfg.Kind == BaseKind.File);
        // The SQL method is inferred from the stored login: an empty SqlLogin without COM means
        // Windows authentication, a non-empty one means SQL login.
        _mSqlWin = Ui.MkRadio("Прямое чтение MS SQL по Windows-учётке (рекомендуется)", !useCom && cfg.SqlLogin.Length == 0);
        _mSqlLogin = Ui.MkRadio("Прямое чтение MS SQL по логину SQL", !useCom && cfg.SqlLogin.Length > 0);
        _mSqlCom = Ui.MkRadio("Через 1С (COM-коннектор) — если к SQL нет доступа", useCom && cfg.Kind == BaseKind.Sql);
        // All five method radios share one panel; only the ones matching the base kind are visible
        // at a time.
        var methodAll = new[] { _rDirect, _rCom, _mSqlWin, _mSqlLogin, _mSqlCom };
        foreach (var r in methodAll) r.MaximumSize = new Size(Ui.FieldW, 0);
        methodBox.Controls.AddRange(methodAll);
        _lMethod = Ui.AddRow(_grid, "Способ чтения", methodBox);
        _fMethod = methodBox;
        foreach (var r in methodAll)
            r.CheckedChanged += (_, _) => SyncKindFields();

        var sqlServerField = new DarkField(cfg.SqlServer);
        _sqlServer = sqlServerField.Box;
        Ui.Cue(_sqlServer, "имя или IP сервера 1С, напр. srv-1c или 192.168.1.10");
        _lSrv = Ui.AddRow(_grid, "SQL-сервер 1С", sqlServerField);
        _fSrv = sqlServerField;
        var sqlBaseField = new DarkField(cfg.SqlBase);
        _sqlBase = sqlBaseField.Box;
        Ui.Cue(_sqlBase, "имя информационной базы на сервере (Ref)");
        _lRef = Ui.AddRow(_grid, "SQL-база (Ref)", sqlBaseField);
        _fRef = sqlBaseField;
        var sqlLoginField = new DarkField(cfg.SqlLogin);
        _sqlLogin = sqlLoginField.Box;
        Ui.Cue(_sqlLogin, "пусто = вход Windows-учёткой машины (рекомендуется)");
        _lSqlL = Ui.AddRow(_grid, "SQL-логин · опц.", sqlLoginField);
        _fSqlL = sqlLoginField;
        var sqlPassField = new DarkField(cfg.SqlPassword);
        _sqlPass = sqlPassField.Box;
        _sqlPass.UseSystemPasswordChar = true;
        Ui.Cue(_sqlPass, "пароль SQL-логина (если задан логин)");
        _lSqlP = Ui.AddRow(_grid, "SQL-пароль · опц.", sqlPassField);
        _fSqlP = sqlPassField;

        Ui.AddSection(_grid, "Доступ к 1С · для COM-коннектора");
        _user = Ui.AddText(_grid, "Логин 1С", cfg.OneCUser, "для COM: пользователь 1С с правом чтения и «Внешним соединением»");
        _pass = Ui.AddText(_grid, "Пароль 1С", cfg.OneCPassword, "пароль пользователя 1С");
        _pass.UseSystemPasswordChar = true;
        var bar = Ui.ButtonBar(out var ok, out var cancel, isNew ? "Добавить" : "Сохранить");
        ok.Click += (_, _) => SaveAndClose();
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Ui.Compose(this, _grid, bar);
        AcceptButton = ok; CancelButton = cancel;
        // Attached only after every row that SyncKindFields touches exists; the call below then
        // sets the initial visibility.
        _rFile.CheckedChanged += (_, _) => SyncKindFields();
        _rSql.CheckedChanged += (_, _) => SyncKindFields();
        SyncKindFields();
        Ui.ScaleTree(this);
    }

    private void SaveAndClose()
    {
        var code = _code.Text.Trim();
        // Trimming comes first and inner whitespace is then refused, so " AB12 " is accepted as
        // "AB12" while "AB 12" is rejected.
        if (code.Length == 0 || code.Any(char.IsWhiteSpace))
        {
            MessageBox.Show(this, "Код клиента обязателен и не должен содержать пробелов.\n" +
                "Код выдаёт кабинет «Финансовое ядро бизнеса» (например FYAB-K3M9-P7Q2).",
                "Параметры базы", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _code.Focus();
            return;
        }
        if (_rFile.Checked)
        {
            var dir = _file.Text.Trim();
            // An empty path is saved without asking; a non-empty path that does not exist needs an
            // explicit Yes, otherwise the dialog stays open with focus on the path.
            if (dir.Length > 0 && !Directory.Exists(dir)
                && MessageBox.Show(this, "Каталог не найден:\n" + dir + "\n\nСохранить путь всё равно?",
                    "Параметры базы", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            { _file.Focus(); return; }
        }
        // Kind-specific values are derived from both radio groups, so hidden choices of the other
        // kind never leak. For a new base _orig.ClientCode is empty while code cannot be, so both
        // tokens start empty.
        Result = new BridgeConfig
        {
            ClientCode = code,
            BaseName = _base.Text.Trim(),
            Kind = _rSql.Checked ? BaseKind.Sql : BaseKind.File,
            FilePath = _file.Text.Trim(),
            SqlServer = _sqlServer.Text.Trim(),
            SqlBase = _sqlBase.Text.Trim(),
            OneCUser = _user.Text.Trim(),
            OneCPassword = _pass.Text,
            SqlLogin = _rSql.Checked && _mSqlLogin.Checked ? _sqlLogin.Text.Trim() : "",
            SqlPassword = _rSql.Checked && _mSqlLogin.Checked ? _sqlPass.Text : "",
            UseCom = (_rFile.Checked && _rCom.Checked) || (_rSql.Checked && _mSqlCom.Checked),
            DirectRead = _rFile.Checked && _rDirect.Checked,
            // канал к кабинету привязан к коду клиента; код изменили — привязка сбрасывается.
            // Секрет доставки привязан так же.
            ChannelToken = code == _orig.ClientCode ? _orig.ChannelToken : "",
            PickupSecret = code == _orig.ClientCode ? _orig.PickupSecret : "",
        };
        // Setting OK before Close lets the caller tell a saved result from Cancel or the window's
        // close box.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void BrowseFolder()
    {
        using var d = new FolderBrowserDialog { Description = "Каталог файловой базы 1С (где лежит 1Cv8.1CD)" };
        // The picker starts at the typed folder only when it exists; otherwise it opens at its
        // default location.
        d.SelectedPath = Directory.Exists(_file.Text) ? _file.Text : "";
        d.ShowNewFolderButton = false;
        if (d.ShowDialog(this) == DialogResult.OK) _file.Text = d.SelectedPath;
    }

    private void SyncKindFields()
    {
        bool isFile = _rFile.Checked;
        // Layout is suspended so the many visibility changes below cause one relayout at
        // ResumeLayout(true) instead of one per control.
        SuspendLayout();
        _grid.SuspendLayout();
        _rDirect.Visible = _rCom.Visible = isFile;
        _mSqlWin.Visible = _mSqlLogin.Visible = _mSqlCom.Visible = !isFile;
        // After a kind switch, ensures a method of the current kind is checked, defaulting to
        // direct reading for a file base and Windows authentication for an SQL base.
        if (isFile && !_rDirect.Checked && !_rCom.Checked) _rDirect.Checked = true;
        if (!isFile && !_mSqlWin.Checked && !_mSqlLogin.Checked && !_mSqlCom.Checked) _mSqlWin.Checked = true;
        _lFile.Visible = _fFile.Visible = isFile;
        _lSrv.Visible = _fSrv.Visible = !isFile;
        _lRef.Visible = _fRef.Visible = !isFile;
        // Login and password rows appear only for an SQL base using the SQL-login method; the
        // server and base rows follow the kind alone.
        bool sqlLogin = !isFile && _mSqlLogin.Checked;
        _lSqlL.Visible = _fSqlL.Visible = sqlLogin;
        _lSqlP.Visible = _fSqlP.Visible = sqlLogin;
        _grid.ResumeLayout(true);
        ResumeLayout(true);
    }
}
