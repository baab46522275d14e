/*
 * Edits the update settings and the list of connected bases held in a shared AppConfig, which the
 * form changes in place. The constructor builds one grid in this order: update fields, a one-off
 * check button, up to InlineRows base rows with an optional show-all button, then the add button
 * and the Save/Cancel bar. Base edits, additions and show-all edits are written to _app.Bases as
 * soon as each dialog returns OK, and they set BasesChanged. The update fields reach _app.Update
 * only in SaveAndClose. When the show-all window closes, each inline row re-reads its base through
 * the callbacks in _syncRows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Tunnel;

/// <summary>Параметры туннеля: обновления и подключённые базы (вкладка «Параметры»).</summary>
internal sealed class OptionsForm : Form
{
    /// <summary>
    /// Becomes true once any base is edited or added. It stays true even if the form is then
    /// cancelled, because those changes are already in _app.Bases.
    /// </summary>
    public bool BasesChanged { get; private set; }

    /// <summary>Сколько баз рисовать инлайн-строками таблицы. Остальные прячутся за «Показать все…».</summary>
    private const int InlineRows = 5;

    /// <summary>
    /// Shared configuration: base edits mutate its Bases list directly, and SaveAndClose replaces
    /// its Update object.
    /// </summary>
    private readonly AppConfig _app;
    private readonly TextBox _updUrl;
    private readonly SwitchBox _autoCheck;
    /// <summary>
    /// Holds the raw interval text, which is parsed and clamped only on save by ParsedInterval.
    /// </summary>
    private readonly TextBox _interval;
    private readonly Label _checkResult;
    private readonly TableLayoutPanel _grid;
    /// <summary>Инлайн-строки баз: перечитать свою базу из _app.Bases после окна всех баз.</summary>
    private readonly List<Action> _syncRows = new();

    /// <summary>
    /// Controls are appended to _grid in call order, so BuildBaseRows, called between the base
    /// section heading and the add button, places the base rows between them.
    /// </summary>
    public OptionsForm(AppConfig app)
    {
        _app = app;
        Text = "Параметры туннеля";
        Ui.Dialog(this);
        _grid = Ui.Grid();

        Ui.AddSection(_grid, "Обновления");
        _autoCheck = Ui.MkCheck("Проверять автоматически (при старте и по таймеру)", app.Update.AutoCheck);
        Ui.AddRow(_grid, "Автопроверка", _autoCheck);
        _interval = Ui.AddText(_grid, "Интервал (часов)", app.Update.IntervalHours.ToString(), "от 1 до 168");
        // Three digits are enough for the 168 upper bound; ParsedInterval still clamps whatever is
        // typed, so 999 becomes 168.
        _interval.MaxLength = 3;
        _updUrl = Ui.AddText(_grid, "URL манифеста", app.Update.Url, "https://…/manifest.json {version,url}");

        var bCheck = new PillButton { Text = "Проверить сейчас", Width = 150, Height = 30,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 0, 2), TabStop = true };
        // The button is passed in so CheckNow can disable it while the request runs and enable it
        // again afterwards.
        bCheck.Click += (_, _) => CheckNow(bCheck);
        Ui.AddRow(_grid, "", bCheck);
        _checkResult = new Label
        {
            Text = "", AutoSize = true, MaximumSize = new Size(Ui.FieldW, 0),
            ForeColor = MainForm.TextMuted, BackColor = MainForm.Bg, Margin = new Padding(0, 2, 0, 4)
        };
        Ui.AddRow(_grid, "", _checkResult);

        Ui.AddSection(_grid, "Подключённые базы");
        BuildBaseRows();
        var addBase = new PillButton { Text = "+ Добавить базу", Primary = true, Height = 30,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 0, 2), TabStop = true };
        addBase.Width = Ui.TextW(addBase.Text, addBase.Font) + 32;
        addBase.Click += (_, _) => AddBaseViaWizard();
        Ui.AddRow(_grid, "", addBase);

        var bar = Ui.ButtonBar(out var ok, out var cancel, "Сохранить");
        ok.Click += (_, _) => SaveAndClose();
        // Cancel only closes the form: the update fields are discarded, but base edits and
        // additions already written to _app.Bases remain.
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Ui.Compose(this, _grid, bar);
        AcceptButton = ok;
        CancelButton = cancel;
        Ui.ScaleTree(this);
    }

    private void BuildBaseRows()
    {
        // With no bases, a hint label takes the place of the header and rows, and no show-all
        // button is added.
        if (_app.Bases.Count == 0)
        {
            Ui.AddRow(_grid, "", new Label
            {
                Text = "Базы не подключены — нажмите «+ Добавить базу» ниже.", AutoSize = true,
                ForeColor = MainForm.TextMuted, BackColor = MainForm.Bg, Margin = new Padding(0, 6, 0, 6)
            });
            return;
        }
        AddBaseHeader();
        // Only the first InlineRows bases get inline rows; with 8 bases, rows are built for the
        // first 5 and AddMoreRow reports the other 3.
        foreach (var b in _app.Bases.Take(InlineRows))
            AddBaseRow(b);
        if (_app.Bases.Count > InlineRows)
            AddMoreRow();
    }

    /// <summary>Строка-призыв под таблицей: счётчик скрытых баз и кнопка раскрытия.</summary>
    private void AddMoreRow()
    {
        // This is the number of bases not shown inline, and it is positive here because AddMoreRow
        // is only called when Count exceeds InlineRows.
        var rest = _app.Bases.Count - InlineRows;
        var more = new PillButton
        {
            Text = $"Показать все базы ({_app.Bases.Count})", Height = 32,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 0, 2), TabStop = true
        };
        // The width follows the measured caption plus padding, so the caption, including its total
        // count, fits inside the pill.
        more.Width = Ui.TextW(more.Text, more.Font) + 34;
        more.Click += (_, _) => ShowAllBaseRows();
        var cnt = new Label
        {
            Text = $"ещё {rest} в списке", AutoSize = true,
            ForeColor = MainForm.TextMuted, BackColor = MainForm.Bg,
            Font = new Font("Segoe UI", 8.25f), Margin = new Padding(0, 10, 0, 2)
        };
        var flow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
            BackColor = MainForm.Bg, Margin = new Padding(0)
        };
        flow.Controls.Add(Ui.Fit(more, flow));
        flow.Controls.Add(Ui.Fit(cnt, flow));
        Ui.AddRow(_grid, "", flow);
    }

    /// <summary>Раскрыть все базы отдельным окном большой таблицей. «Изменить…» из окна
    /// сразу применяет правку к _app.Bases и обновляет строку окна.</summary>
    private void ShowAllBaseRows()
    {
        Label Cap(string t) => new()
        {
            Text = t.ToUpperInvariant(), AutoSize = true, ForeColor = MainForm.TextMuted,
            BackColor = MainForm.Bg, Font = new Font("Segoe UI", 7.8f, FontStyle.Bold),
            Margin = new Padding(0, 4, 0, 8)
        };

        // The window is disposed when the method returns, after ShowDialog has closed it.
        using var win = new FramelessForm
        {
            Text = "Все базы · Фин. ядро бизнеса", StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(820, 560), MinimumSize = new Size(620, 360), BackColor = MainForm.Bg
        };
        var head = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = MainForm.CardBg };
        var title = new Label
        {
            Text = $"Подключённые базы · {_app.Bases.Count}", AutoSize = true,
            Location = new Point(20, 16), ForeColor = MainForm.TextMain, BackColor = MainForm.CardBg,
            Font = new Font("Segoe UI Semibold", 11f)
        };
        var close = new WinButton(WinButton.Kind.Close);
        // Keeps the close button pinned to the header's right edge on every resize; Math.Max stops
        // the X position from going negative while the header is narrower than the button.
        void Reposition() => close.Location = new Point(Math.Max(0, head.Width - close.Width), 1);
        head.Resize += (_, _) => Reposition();
        Reposition();
        head.Controls.AddRange(Ui.FitAll(head, title, close));

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, BackColor = MainForm.Bg, ColumnCount = 3,
            Padding = new Padding(18, 10, 18, 14), GrowStyle = TableLayoutPanelGrowStyle.AddRows
        };
        // Код — фиксированная колонка; название тянется на всю лишнюю ширину, кнопка — фиксированная справа.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        grid.Controls.Add(Ui.Fit(Cap("Код базы"), grid), 0, 0);
        grid.Controls.Add(Ui.Fit(Cap("Название и тип"), grid), 1, 0);
        grid.Controls.Add(Ui.Fit(Cap(""), grid), 2, 0);

        int row = 1;
        // One row is built per base with no InlineRows limit; row 0 holds the captions, so data
        // rows start at 1.
        foreach (var b0 in _app.Bases)
        {
            var current = b0;   // копия: переменную foreach нельзя передать по ref
            var codeL = new Label
            {
                Text = current.ClientCode, AutoSize = false, Height = 32, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
                ForeColor = MainForm.TextMuted, BackColor = MainForm.Bg
            };
            var info = new Label
            {
                Text = BaseInfo(current), AutoSize = false, Height = 32, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
                ForeColor = MainForm.TextMain, BackColor = MainForm.Bg
            };
            var ed = new PillButton
            {
                Text = "Изменить…", Width = 98, Height = 30, TabStop = true,
                Margin = new Padding(0, 1, 0, 1)
            };
            // Passing ref current lets EditBase replace the captured local, so a second click on
            // the same button opens the already edited base and finds it in _app.Bases.
            ed.Click += (_, _) => EditBase(win, ref current, codeL, info);
            grid.Controls.Add(Ui.Fit(codeL, grid), 0, row);
            grid.Controls.Add(Ui.Fit(info, grid), 1, row);
            grid.Controls.Add(Ui.Fit(ed, grid), 2, row);
            row++;
        }

        win.Controls.Add(Ui.Fit(grid, win));
        win.Controls.Add(Ui.Fit(head, win));
        win.MakeCaption(head);
        // Modal; edits made here change _app.Bases directly, and the inline rows of this form then
        // take their bases from it again.
        win.ShowDialog(this);
        _syncRows.ForEach(sync => sync());
    }

    /// <summary>«Изменить…» для базы из окна всех баз: проверка уникальности кода,
    /// замена в _app.Bases и обновление строки окна.</summary>
    private void EditBase(IWin32Window owner, ref BridgeConfig current, Label codeLabel, Label info)
    {
        using var dlg = new SettingsForm(current);
        // Nothing changes if the dialog is cancelled or returns no result.
        if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.Result == null) return;
        var edited = dlg.Result;
        var cur = current;
        // The edit is refused if another base already uses the new code; the base being edited is
        // excluded, so keeping its own code passes.
        if (CodeTaken(_app, cur, edited, owner)) return;
        var idx = _app.Bases.IndexOf(cur);
        // The old object is located with IndexOf, and if it is no longer in the list, the edited
        // base is appended rather than dropped.
        if (idx >= 0) _app.Bases[idx] = edited; else _app.Bases.Add(edited);
        current = edited;
        codeLabel.Text = edited.ClientCode;
        info.Text = BaseInfo(edited);
        BasesChanged = true;
    }

    /// <summary>Код правленой базы уже занят другой базой агента — предупредить и вернуть true.</summary>
    internal static bool CodeTaken(AppConfig app, BridgeConfig current, BridgeConfig edited, IWin32Window owner)
    {
        // Reference comparison skips the base being edited, and codes are compared ignoring case,
        // so changing a base's code to "abc" is refused when another base has "ABC".
        if (!app.Bases.Any(b => !ReferenceEquals(b, current)
            && b.ClientCode.Equals(edited.ClientCode, StringComparison.OrdinalIgnoreCase))) return false;
        MessageBox.Show(owner,
            $"Код клиента «{edited.ClientCode}» уже используется другой базой.\nКоды должны быть уникальны.",
            "Туннель к Ядру бизнеса", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return true;
    }

    /// <summary>Заголовок таблицы: метки только у своих колонок, колонка кнопок без подписи.</summary>
    private void AddBaseHeader()
    {
        Label Cap(string text) => new()
        {
            Text = text.ToUpperInvariant(), AutoSize = true, ForeColor = MainForm.TextMuted,
            BackColor = MainForm.Bg, Font = new Font("Segoe UI", 7.8f, FontStyle.Bold),
            Margin = new Padding(0, 8, 0, 2)
        };
        // Та же раскладка, что у строк: название тянется, колонка кнопки фиксированная.
        var h = new TableLayoutPanel
        {
            ColumnCount = 2, Dock = DockStyle.Fill, AutoSize = true,
            BackColor = MainForm.Bg, Margin = new Padding(0)
        };
        h.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // This 98-pixel column matches the button column of the inline rows, so the name caption
        // lines up with the names below it.
        h.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98));
        h.Controls.Add(Ui.Fit(Cap("Название и тип"), h), 0, 0);
        h.Controls.Add(Ui.Fit(new Label { Text = "", AutoSize = true, BackColor = MainForm.Bg }, h), 1, 0);
        var capRow = Ui.AddRow(_grid, "", h);
        // The label that AddRow returns for the left column becomes the heading of the code
        // column.
        capRow.Text = "КОД БАЗЫ";
        capRow.ForeColor = MainForm.TextMuted;
        capRow.Font = new Font("Segoe UI", 7.8f, FontStyle.Bold);
    }

    /// <summary>Строка базы в три колонки: [Код] [Название и тип… | в одну линию] [Изменить].</summary>
    private void AddBaseRow(BridgeConfig cfg)
    {
        // This mutable local is shared by the click handler and the sync callback, and each
        // replaces it so that later clicks work on the current object.
        var current = cfg;
        var inner = new TableLayoutPanel
        {
            ColumnCount = 2, Dock = DockStyle.Fill, AutoSize = true,
            BackColor = MainForm.Bg, Margin = new Padding(0)
        };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));    // название и тип тянутся
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98));    // кнопка «Изменить»
        var info = new Label
        {
            Text = BaseInfo(current), Dock = DockStyle.Fill, AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft, MinimumSize = new Size(0, 30),
            ForeColor = MainForm.TextMain, BackColor = MainForm.Bg, Margin = new Padding(0, 4, 0, 4)
        };
        var edit = new PillButton { Text = "Изменить…", Width = 90, Height = 30, Margin = new Padding(8, 4, 0, 4), TabStop = true };
        inner.Controls.Add(Ui.Fit(info, inner), 0, 0);
        inner.Controls.Add(Ui.Fit(edit, inner), 1, 0);
        var codeLabel = Ui.AddRow(_grid, current.ClientCode, inner);   // слева — код базы
        // The row keeps its place in _app.Bases, so an edit made in the show-all window reaches it.
        var pos = _app.Bases.IndexOf(cfg);
        // For example, a row built for the base at index 2 re-reads _app.Bases[2] after the
        // show-all window, picking up the object EditBase stored there.
        _syncRows.Add(() => { current = _app.Bases[pos]; codeLabel.Text = current.ClientCode; info.Text = BaseInfo(current); });
        edit.Click += (_, _) =>
        {
            using var dlg = new SettingsForm(current);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null) return;
            if (CodeTaken(_app, current, dlg.Result, this)) return;
            // This uses the same replace-or-append rule as EditBase, so inline edits and show-all
            // edits leave _app.Bases in the same shape.
            var idx = _app.Bases.IndexOf(current);
            if (idx >= 0) _app.Bases[idx] = dlg.Result; else _app.Bases.Add(dlg.Result);
            current = dlg.Result;
            codeLabel.Text = current.ClientCode;
            info.Text = BaseInfo(current);
            BasesChanged = true;
        };
    }

    /// <summary>Новая база — через мастер подключения.</summary>
    private void AddBaseViaWizard()
    {
        // The wizard receives the shared config, and the new base is added only when the wizard
        // returns OK with a result.
        using var dlg = new WizardForm(_app, null);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null) return;
        _app.Bases.Add(dlg.Result);
        BasesChanged = true;
        // The row is added however many bases already exist, so bases added here are not limited
        // by InlineRows.
        AddBaseRow(dlg.Result);
    }

    /// <summary>
    /// For example, a base with a blank name and Kind File shows "(без названия) · файловая"; any
    /// Kind other than File is labelled SQL.
    /// </summary>
    private static string BaseInfo(BridgeConfig b)
        => (string.IsNullOrWhiteSpace(b.BaseName) ? "(без названия)" : b.BaseName)
           + " · " + (b.Kind == BaseKind.File ? "файловая" : "SQL");

    private void SaveAndClose()
    {
        // The previous UpdateConfig object is replaced rather than modified, and only the three
        // values set here are taken from the form.
        _app.Update = new UpdateConfig
        {
            AutoCheck = _autoCheck.Checked,
            IntervalHours = ParsedInterval(),
            Url = _updUrl.Text.Trim()
        };
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Разовая проверка по текущему URL из формы (сохранять не нужно).</summary>
    private void CheckNow(PillButton btn)
    {
        btn.Enabled = false;
        _checkResult.Text = "Проверяю…";
        // A throwaway config carries just the typed URL, so the check uses unsaved input without
        // touching _app.
        var probe = new AppConfig { Update = new UpdateConfig { Url = _updUrl.Text.Trim() } };
        // The query runs off the UI thread, and the task is discarded rather than awaited, so the
        // result reaches the form only through BeginInvoke.
        _ = Task.Run(async () =>
        {
            var r = await Updater.QueryAsync(probe);
            // И ошибка, и «у вас актуальная» — явный результат, плюс строка в консоль.
            var text = r.Error != null ? "Ошибка: " + r.Error
                : r.Newer ? $"Доступна версия {r.Latest} (текущая {r.Current})."
                : $"Актуально: установлена {r.Current}, в манифесте {r.Latest}.";
            Console.WriteLine("Проверка обновлений (параметры): " + text);
            // BeginInvoke moves the label and button updates back onto the form's UI thread.
            try { BeginInvoke(() =>
            {
                _checkResult.Text = text;
                // The colour encodes the outcome: Danger for an error, Accent when a newer version
                // exists, and muted otherwise.
                _checkResult.ForeColor = r.Error != null ? MainForm.Danger
                    : r.Newer ? MainForm.Accent : MainForm.TextMuted;
                btn.Enabled = true;
            }); }
            catch { /* форма закрыта до финала — ок */ }
        });
    }

    /// <summary>
    /// For example, "200" gives 168, "0" gives 1, "12" gives 12, and empty or non-numeric text
    /// falls back to 6.
    /// </summary>
    private int ParsedInterval()
        => int.TryParse(_interval.Text.Trim(), out var h) ? Math.Min(Math.Max(h, 1), 168) : 6;
}
