/*
 * Runs the main window of a file manager that browses folders and archive contents, and starts
 * compression, extraction, testing, deletion and updates through SevenZipEngine, Ops and the
 * dialogs it opens. The window is in one of two modes, kept in shared fields: folder browsing
 * (_browsePath, which is null for the drive list) or archive viewing (_archiveMode and
 * _archivePath, with _pwd holding the password entered for that archive). NavigateTo and
 * OpenArchiveAsync switch between the modes and refill the list. Both then call RebuildPath and
 * UpdateNavSelection, which redraw the breadcrumb and sidebar from those fields. Long jobs go
 * through SetBusy, and while _busy is set, navigation, drag and drop and most actions return
 * early; a launch request from the command line is handled after the form is first shown.
 */
using System.Diagnostics;

namespace ZipClean;

public sealed class MainForm : Form
{
    /// <summary>
    /// Lower-case extensions, each with its leading dot, that IsArchive compares against the last
    /// extension of a path. For "backup.TAR.GZ", Path.GetExtension gives ".GZ", which is lowered to
    /// ".gz" and found here, so the file opens as an archive instead of going through the shell.
    /// </summary>
    internal static readonly string[] ArchiveExts =
        { ".7z", ".zip", ".zipx", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz", ".tbz2", ".xz", ".txz",
          ".lzma", ".z", ".cab", ".iso", ".wim", ".arj", ".lzh", ".001", ".r01" };

    /// <summary>
    /// The launch request, or null for a plain start. The Shown handlers read its Mode to choose
    /// between showing the start folder, showing an archive and bringing the window forward.
    /// </summary>
    private readonly CliRequest? _req;
    /// <summary>
    /// One list serves both modes. PopulateFolder and OpenArchiveAsync each clear and recreate its
    /// columns. Item Tags hold a full path string in folder mode and an ArchiveEntry in archive
    /// mode.
    /// </summary>
    private readonly ListView _list = new();
    private readonly FlatBar _bar = new();
    private readonly Label _status = new();
    private readonly Panel _toolbar = new();
    private readonly TableLayoutPanel _crumb = new();     // 地址栏 + 搜索框
    private readonly RoundFlow _pathHost = new();         // 圆角地址栏
    private readonly Panel _side = new();                 // 左侧边栏
    private readonly TableLayoutPanel _body = new();      // 边栏 + 列表
    private const int SideW = 214;
    /// <summary>
    /// Toolbar buttons, including the more button, kept so that SetBusy can disable them together
    /// and ApplyTheme can repaint them.
    /// </summary>
    private readonly List<FlatButton> _buttons = new();
    private readonly List<FlatButton> _navItems = new();  // 左侧导航条目(选中态用)
    private readonly FlatButton _btnBack = new();
    private readonly FlatButton _btnFwd = new();
    private readonly FlatButton _btnUp = new();
    private readonly SearchBox _search = new();
    /// <summary>
    /// Back and forward history, each used as a stack whose last element is the top. An entry may
    /// be null, which stands for the drive list.
    /// </summary>
    private readonly List<string> _back = new();
    private readonly List<string> _fwd = new();
    /// <summary>
    /// Paths waiting to be compressed. AddPending fills it without duplicates, and CreateArchive
    /// empties it whether the options dialog is confirmed or cancelled.
    /// </summary>
    private readonly List<string> _pending = new();
    private ContextMenuStrip? _moreMenu;   // 「更多」下拉菜单(工具栏收纳次要操作)
    private ContextMenuStrip? _listMenu;   // 列表的右键菜单

    // 当前所处模式: 浏览文件夹 / 查看压缩包内部
    private string? _browsePath;   // null = 此电脑(盘符列表)
    /// <summary>
    /// Set only after an archive listing succeeds, together with _archiveMode; NavigateTo clears
    /// both.
    /// </summary>
    private string? _archivePath;
    private bool _archiveMode;
    /// <summary>
    /// Reset to null by NavigateTo and at the start of OpenArchiveAsync, then set by AskPassword
    /// when Guard meets a password error, so a password never carries over to another archive.
    /// </summary>
    private string? _pwd;          // 本次已输入的密码(加密压缩包用)
    /// <summary>
    /// Changed only by SetBusy. While it is true, NavigateTo, Go, drag and drop, item activation
    /// and the archive actions return without doing anything.
    /// </summary>
    private bool _busy;

    public MainForm(CliRequest? req)
    {
        _req = req;

        Text = "七亿压缩";
        MinimumSize = new Size(860, 580);
        Size = new Size(1060, 680);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 9F);
        BackColor = Theme.Bg;
        // Takes the icon embedded in the running executable; if that fails, the form keeps its
        // default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { /* 用默认图标即可 */ }

        AllowDrop = true;
        DragEnter += OnDragEnter;
        DragDrop += OnDragDrop;

        BuildToolbar();
        BuildCrumb();
        BuildSide();      // 左侧边栏
        BuildList();

        // Both the progress bar and the status label dock to the bottom. Following the docking
        // rule noted below, _bar is added last and so becomes the bottom-most strip, under the
        // status text.
        _bar.Dock = DockStyle.Bottom; _bar.Height = 6;
        _status.Dock = DockStyle.Bottom; _status.Height = 30;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.Padding = new Padding(15, 0, 8, 0);

        // 主体区: 左侧边栏 + 右侧列表
        _body.Dock = DockStyle.Fill;
        _body.BackColor = Theme.Bg;
        _body.ColumnCount = 2;
        _body.RowCount = 1;
        // The sidebar column is fixed at SideW (214) pixels, which holds the 194-pixel items that
        // BuildSide places at Left 8.
        _body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SideW));   // 左侧边栏固定宽度
        _body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));      // 右侧列表填满
        _body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _side.Dock = DockStyle.Fill;
        _list.Dock = DockStyle.Fill;
        _body.Controls.Add(_side, 0, 0);
        _body.Controls.Add(_list, 1, 0);

        // 注意: DockStyle.Fill 的控件先添加, 停靠在边上的后添加, 否则会把地址栏盖住
        Controls.Add(_body);                                // 内容区
        Controls.Add(_crumb);                               // 搜索 + 地址栏
        Controls.Add(_toolbar);                             // 工具栏: 窗口顶端
        Controls.Add(_status);
        Controls.Add(_bar);
        ApplyTheme();
        RestoreSavedBounds();

        // Shown handlers run in the order they were attached. This first one fills the list with
        // the start folder only for a plain start or an Add request; any other request leaves the
        // list empty here.
        Shown += (_, _) =>    // 命令行打开压缩包时直接进它的界面, 不先显示文件夹
        {
            if (_req == null || _req.Mode == CliMode.Add)
                NavigateTo(StartFolder(), push: false);
        };
        // Handles the launch request after the start-folder handler above; for a plain start it
        // returns at once.
        Shown += async (_, _) => await RunCliAsync();
        // 从资源管理器右键启动时窗口可能不在前台, 这里强制置顶一次
        Shown += (_, _) => { if (_req != null) BringToFrontNow(); };

        // 自动检查更新 (6 小时内不重复查询)
        Shown += (_, _) =>
        {
            // The check runs only for a plain start with automatic checks turned on, and only when
            // the last recorded check is more than 6 hours old in UTC ticks. A check recorded 7
            // hours ago qualifies; one recorded 2 hours ago does not.
            if (_req == null && AppConfig.AutoCheckUpdate &&
                DateTime.UtcNow.Ticks - AppConfig.LastUpdateCheck > TimeSpan.FromHours(6).Ticks)
            {
                // One-shot delay: the timer fires after 3 seconds, and its first Tick stops the
                // timer before the check starts, so the check runs at most once per start.
                var t = new System.Windows.Forms.Timer { Interval = 3000 };
                t.Tick += async (_, _) => { t.Stop(); await CheckUpdatesAsync(manual: false); };
                t.Start();
            }
        };
        // Window bounds and the rest of AppConfig are saved on every close, including closes made
        // by CloseSoon.
        FormClosing += (_, _) => SaveBounds();

        Diag.Reset();
        Diag.Log("ctor done");
    }

    // -------------------------------------------------------------- 启动

    private static string StartFolder()
    {
        // Falls back from the desktop to the user profile, then to the process working directory,
        // checking that each folder exists. An empty result from GetFolderPath fails
        // Directory.Exists and moves on to the next choice.
        string dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!Directory.Exists(dir))
            dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!Directory.Exists(dir)) dir = Environment.CurrentDirectory;
        return dir;
    }

    // -------------------------------------------------------------- 界面

    private void BuildToolbar()
    {
        _toolbar.Dock = DockStyle.Top;        // 主工具栏贴窗口顶部
        _toolbar.Height = 74;
        _toolbar.BackColor = Theme.Bar;       // 与边栏/搜索框同底色

        // 常用操作做成「图标 + 文字」大按钮, 次要功能进「更多」菜单
        foreach (var (text, glyph, tint, click) in new[]
        {
            ("添加文件",   Glyph.Plus,     Theme.G_Blue,
             (EventHandler)((_, _) => AddFiles())),
            ("添加文件夹", Glyph.Folder,   Theme.G_Green,
             (EventHandler)((_, _) => AddFolder())),
            ("打开",       Glyph.BoxOpen,  Theme.G_Cyan,
             (EventHandler)(async (_, _) => await OpenDialogAsync())),
            ("解压到",     Glyph.Extract,  Theme.G_Indigo,
             (EventHandler)((_, _) => ExtractTo())),
            ("压缩到",     Glyph.Pack,     Theme.G_Amber,
             (EventHandler)((_, _) => CompressSelection())),
            ("删除",       Glyph.Trash,    Theme.G_Red,
             (EventHandler)((_, _) => DeleteSelection())),
            ("测试",       Glyph.Check,    Theme.G_Violet,
             (EventHandler)(async (_, _) => await TestAsync())),
        })
        {
            // Each tuple becomes a tile button with its icon, tint and click handler. Fit sets the
            // width, and the final Left is assigned afterwards by the local Add helper.
            var b = new FlatButton
            {
                Text = text,
                Icon = glyph,
                Kind = BtnKind.Ghost,
                Tile = true,
                Tint = tint,
                Height = 70,
                Top = 2,                 // 工具栏高 74, Top=2 让 70 高按钮垂直居中
            };
            b.Fit(padX: 14, gap: 6);
            if (click != null) b.Click += click;
            _toolbar.Controls.Add(b);
            _buttons.Add(b);
        }
        // 按钮从左到右依次排开
        int x = 12;
        // Places a button at the running x, then moves x on by the button width plus a 4-pixel
        // gap. Starting from 12, a first button 80 pixels wide sits at 12 and the next one at 96.
        void Add(FlatButton b) { b.Left = x; x += b.Width + 4; }

        // Controls[0] to [6] are the seven buttons in the order of the array above, so reordering
        // the array reorders the toolbar.
        Add((FlatButton)_toolbar.Controls[0]);          // 添加文件
        Add((FlatButton)_toolbar.Controls[1]);          // 添加文件夹
        Add((FlatButton)_toolbar.Controls[2]);          // 打开
        Add((FlatButton)_toolbar.Controls[3]);          // 解压到
        Add((FlatButton)_toolbar.Controls[4]);          // 压缩到
        Add((FlatButton)_toolbar.Controls[5]);          // 删除
        Add((FlatButton)_toolbar.Controls[6]);          // 测试

        // Placed at the x the seven buttons left behind, so it always follows the last of them.
        var more = new FlatButton
        {
            Text = "更多", Icon = Glyph.Dots, Kind = BtnKind.Ghost, Tile = true, Tint = Theme.G_Slate,
            Height = 70, Top = 2, Left = x,
        };
        more.Fit(padX: 14, gap: 6);
        // Opens the menu just under the button, two pixels below its bottom edge.
        more.Click += (_, _) => _moreMenu?.Show(more, 0, more.Height + 2);
        _toolbar.Controls.Add(more);
        _buttons.Add(more);

        // 「更多」下拉菜单: 设置 / 关于 / 校验 / 粉碎 / 更新 / 反馈 / 刷新
        _moreMenu = new ContextMenuStrip { Renderer = Ui.MenuRenderer(), Font = new Font("Microsoft YaHei UI", 10F), ShowImageMargin = true, ShowCheckMargin = false };
        _moreMenu.Items.Add(Mi("设置",          Glyph.Gear,  Theme.G_Slate, OpenSettings));
        _moreMenu.Items.Add(Mi("关于 七亿压缩", Glyph.Info,  Theme.G_Blue,  ShowAbout));
        _moreMenu.Items.Add(new ToolStripSeparator());
        _moreMenu.Items.Add(Mi("校验文件 (MD5/SHA)…", Glyph.Hash,  Theme.G_Cyan,  () =>
        {
            using var f = new HashForm(null); f.ShowDialog(this);
        }));
        _moreMenu.Items.Add(Mi("文件粉碎…",     Glyph.Shred, Theme.G_Red,   ShredDialog));
        // The menu lambda discards the returned task, so the click handler returns while the
        // manual check carries on.
        _moreMenu.Items.Add(Mi("检查更新",      Glyph.Update, Theme.G_Green, () => CheckUpdatesAsync(true)));
        _moreMenu.Items.Add(Mi("反馈建议",      Glyph.Chat,   Theme.G_Violet, () =>
        {
            using var f = new FeedbackDialog(); f.ShowDialog(this);
        }));
        _moreMenu.Items.Add(new ToolStripSeparator());
        // NavigateTo always leaves archive mode, so refreshing while an archive is open goes back
        // to the folder list of _browsePath.
        _moreMenu.Items.Add(Mi("刷新",          Glyph.Update, Theme.G_Amber,
            () => NavigateTo(_browsePath, push: false)));  // 刷新排在菜单最末

        // Builds a menu item whose 20-pixel glyph is drawn without scaling, with a click that runs
        // the given action.
        static ToolStripMenuItem Mi(string text, Glyph g, Color tint, Action act)
        {
            var it = new ToolStripMenuItem(text) { Image = Ui.GlyphImage(g, tint, 20, true), ImageScaling = ToolStripItemImageScaling.None };
            it.Click += (_, _) => act();
            return it;
        }
    }

    private void BuildCrumb()
    {
        _crumb.Dock = DockStyle.Top;
        _crumb.Height = 48;
        _crumb.BackColor = Theme.Bar;
        _crumb.ColumnCount = 3;
        _crumb.RowCount = 1;
        _crumb.Padding = new Padding(8, 8, 8, 8);
        // 134 pixels holds the three 38-pixel navigation buttons placed at 0, 42 and 84, which end
        // at 122.
        _crumb.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 134)); // 左:导航按钮
        _crumb.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));  // 中:地址栏填满
        _crumb.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240)); // 右:搜索框
        _crumb.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // 导航按钮: 后退 / 前进 / 上一级
        void Nav(FlatButton b, Glyph g, EventHandler h)
        {
            b.Icon = g; b.Kind = BtnKind.Secondary; b.Height = 30; b.Width = 38; b.Top = 1;
            b.Click += h;
        }
        // Back and forward step through _back and _fwd. Up either leaves the archive or goes to
        // the parent folder.
        Nav(_btnBack, Glyph.ChevronL, (_, _) => Go(-1));
        Nav(_btnFwd, Glyph.ChevronR, (_, _) => Go(1));
        Nav(_btnUp, Glyph.Up, (_, _) => GoUp());

        // 左列: 外壳 Panel + 三个绝对定位的按钮
        var navHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bar, Margin = new Padding(0) };
        navHost.Controls.Add(_btnBack);
        navHost.Controls.Add(_btnFwd);
        navHost.Controls.Add(_btnUp);
        _btnBack.Left = 0; _btnFwd.Left = 42; _btnUp.Left = 84;

        // 中列: 圆角地址栏
        _pathHost.Dock = DockStyle.Fill;
        _pathHost.BackColor = Theme.Bar;
        _pathHost.WrapContents = false;          // 地址栏单行显示, 与搜索框对齐
        _pathHost.AutoScroll = false;
        _pathHost.Margin = new Padding(3, 0, 3, 0);
        _pathHost.Padding = new Padding(10, 3, 10, 3);
        _pathHost.Radius = 9;                    // 与搜索框同档圆角

        var searchHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bar, Margin = new Padding(3, 0, 0, 0) };
        _search.Dock = DockStyle.Fill;          // 右列直接填充
        _search.BackColor = Theme.Bar;
        _search.Radius = 9;
        _search.Placeholder = "在当前文件夹中搜索";
        _search.Inner.BackColor = Theme.Bar;    // 文本框底色与搜索框一致
        _search.Inner.ForeColor = Theme.Text;
        // Each edit relists the current folder with the new filter through NavigateTo, without
        // pushing history. While an archive is shown the text is ignored, so the search never
        // filters archive entries.
        _search.Inner.TextChanged += (_, _) => { if (!_archiveMode) NavigateTo(_browsePath, push: false); };
        searchHost.Controls.Add(_search);

        _crumb.Controls.Add(navHost, 0, 0);
        _crumb.Controls.Add(_pathHost, 1, 0);
        _crumb.Controls.Add(searchHost, 2, 0);
    }

    /// <summary>
    /// Recreates the breadcrumb from PathSegments each time the list is refilled, and updates the
    /// back and forward buttons from the history counts.
    /// </summary>
    private void RebuildPath()
    {
        _pathHost.SuspendLayout();
        // 旧的面包屑按钮和分隔符要释放, 光 Clear 会留着它们的窗口句柄
        foreach (var c in _pathHost.Controls.Cast<Control>().ToList()) c.Dispose();
        _pathHost.Controls.Clear();
        // Enabled only when there is history to step through. SetBusy does not touch these
        // buttons, so Go checks _busy itself.
        _btnBack.Enabled = _back.Count > 0;
        _btnFwd.Enabled = _fwd.Count > 0;

        // 面包屑: 此电脑 > 盘符 > 各级文件夹
        var items = PathSegments().ToList();
        for (int i = 0; i < items.Count; i++)
        {
            var (label, path, isLast) = items[i];
            // A chevron label goes before every segment except the first, so n segments get n-1
            // separators.
            if (i > 0)
                _pathHost.Controls.Add(new Label { Text = "›", Width = 14, Height = 26,
                    ForeColor = Theme.Light, TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(0), BackColor = Color.Transparent });
            var b = new FlatButton { Text = label, Kind = BtnKind.Ghost, Height = 26, Margin = new Padding(0) };
            b.Fit(padX: 9, gap: 6);
            // The last segment is shown as selected and gets no click handler; each earlier
            // segment navigates with history.
            if (isLast) b.Selected = true;
            var target = path;
            if (!isLast) b.Click += (_, _) => NavigateTo(target, push: true);
            _pathHost.Controls.Add(b);
        }
        _pathHost.ResumeLayout();
    }

    /// <summary>
    /// Yields the drive-list root first, then either one segment per folder level of _browsePath or
    /// a single segment for the open archive, flagging the segment for the current location as
    /// last.
    /// </summary>
    private IEnumerable<(string label, string? path, bool last)> PathSegments()
    {
        yield return ("此电脑", null, _browsePath == null && !_archiveMode);
        if (_browsePath != null && !_archiveMode)
        {
            // For "C:\Work\Docs" the split gives C:, Work, Docs. acc grows as C:\, C:\Work,
            // C:\Work\Docs, and the first label becomes the drive label followed by "(C:)".
            var parts = Path.GetFullPath(_browsePath).Split('\\', StringSplitOptions.RemoveEmptyEntries);
            string acc = "";
            for (int i = 0; i < parts.Length; i++)
            {
                // The drive segment gets a trailing backslash because Path.Combine on "C:" would
                // produce the drive-relative "C:Work".
                acc = i == 0 ? parts[0] + "\\" : Path.Combine(acc, parts[i]);
                string label = i == 0 ? DriveLabel(parts[0]) + " (" + parts[0] + ")" :
                               parts[i];
                yield return (label, acc, i == parts.Length - 1);
            }
        }
        else if (_archiveMode && _archivePath != null)
        {
            yield return (Path.GetFileName(_archivePath), _archivePath, true);
        }
    }

    // -------------------------------------------------------------- 左侧边栏

    // 构建左侧边栏: 快速访问(桌面/下载/文档/图片) + 此电脑(各磁盘带容量条)
    private void BuildSide()
    {
        _side.Dock = DockStyle.Fill;
        _side.BackColor = Theme.Bar;          // 与工具栏同底色
        _side.AutoScroll = true;

        // y is the running top offset shared by both local helpers. A heading takes 28 pixels, a
        // plain item 38, and a drive item with a usage bar 43.
        int y = 10;
        void Section(string t)
        {
            _side.Controls.Add(new Label { Text = t, Left = 16, Top = y + 6, Width = 184, Height = 18,
                ForeColor = Theme.Light, Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold),
                BackColor = Color.Transparent });
            y += 28;
        }
        void Nav(string text, Glyph g, string path, string? cap = null, int bar = -1)
        {
            var item = new FlatButton
            {
                Text = text, Icon = g, Kind = BtnKind.Ghost, AlignLeft = true,
                Height = 36, Left = 8, Width = 194, Top = y, Caption = cap, BarValue = bar,
                IconSize = 17,
            };
            // The Tag holds the target path so that UpdateNavSelection can match it against
            // _browsePath.
            item.Tag = path;
            item.Click += (_, _) => NavigateTo(path, push: true);
            _side.Controls.Add(item);
            _navItems.Add(item);
            y += bar >= 0 ? 43 : 38;
        }

        Section("快速访问");
        Nav("桌面", Glyph.Desktop, SafeFolder(Environment.SpecialFolder.DesktopDirectory));
        // Downloads is taken as a subfolder of the user profile; if it does not exist, SafeFolder
        // falls back to the profile itself.
        Nav("下载", Glyph.Download, SafeFolder(Environment.SpecialFolder.UserProfile, "Downloads"));
        Nav("文档", Glyph.Doc, SafeFolder(Environment.SpecialFolder.MyDocuments));
        Nav("图片", Glyph.Image, SafeFolder(Environment.SpecialFolder.MyPictures));

        Section("此电脑");
        try
        {
            // Only ready drives are listed, because reading the size or label of a drive that is
            // not ready throws.
            foreach (var d in DriveInfo.GetDrives())
            {
                if (!d.IsReady) continue;
                // Used space as a whole percentage, rounded down. A 500 GB drive with 125 GB free
                // gives 375 * 100 / 500 = 75. A zero total gives 0 instead of dividing.
                int percent = d.TotalSize > 0 ? (int)((d.TotalSize - d.TotalFreeSpace) * 100 / d.TotalSize) : 0;
                percent = Math.Clamp(percent, 0, 100);
                string label = string.IsNullOrEmpty(d.VolumeLabel)
                    ? (d.DriveType == DriveType.Fixed ? "本地磁盘" : "磁盘")
                    : d.VolumeLabel;
                Nav(label + " (" + d.Name.TrimEnd('\\') + ")", Glyph.Disk, d.RootDirectory.FullName,
                    cap: percent + "%", bar: percent);
            }
        }
        catch
        {
            // 磁盘枚举失败时边栏只剩快速访问
        }
    }

    /// <summary>
    /// Returns the special folder, with an optional subfolder, when it exists, otherwise the user
    /// profile. If anything throws, it returns the process working directory.
    /// </summary>
    private static string SafeFolder(Environment.SpecialFolder sf, string? sub = null)
    {
        try
        {
            string? p = Environment.GetFolderPath(sf);
            if (sub != null) p = Path.Combine(p, sub);
            return !string.IsNullOrEmpty(p) && Directory.Exists(p)
                ? p
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        catch { return Environment.CurrentDirectory; }
    }

    // 盘符卷标; 取不到就退回通用名
    private static string DriveLabel(string driveLetter)
    {
        try
        {
            // Input longer than one character, such as "C:" from PathSegments, is passed
            // unchanged; a single character gets a backslash appended.
            var d = new DriveInfo(driveLetter.Length > 1 ? driveLetter : driveLetter + "\\");
            if (!string.IsNullOrEmpty(d.VolumeLabel)) return d.VolumeLabel;
            // Uses the same fallback names as the sidebar and the drive list: fixed drives get one
            // generic name and all other drives another.
            return d.DriveType == DriveType.Fixed ? "本地磁盘" : "磁盘";
        }
        catch { return "本地磁盘"; }
    }

    // 同步左侧导航的选中态: 当前文件夹命中哪一条就高亮哪一条
    private void UpdateNavSelection()
    {
        // Paths are compared exactly but without regard to case, so the item for a root folder
        // lights up only on that root, not on its subfolders. Nothing is highlighted in archive
        // mode.
        foreach (var item in _navItems)
        {
            string? p = item.Tag as string;
            item.Selected = p != null
                ? !_archiveMode && string.Equals(p, _browsePath, StringComparison.OrdinalIgnoreCase)
                : _browsePath == null && !_archiveMode;
        }
    }

    /// <summary>
    /// The list uses the shared FileIcons image list and the form's own drag handlers, so a drop on
    /// the list behaves like a drop on the window.
    /// </summary>
    private void BuildList()
    {
        _list.Dock = DockStyle.Fill;
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.GridLines = false;
        _list.BorderStyle = BorderStyle.None;
        _list.HideSelection = false;
        _list.MultiSelect = true;
        _list.AllowDrop = true;
        _list.SmallImageList = FileIcons.List;
        _list.DragEnter += OnDragEnter;
        _list.DragDrop += OnDragDrop;
        _list.ItemActivate += OnItemActivate;
        _list.Resize += (_, _) => FitColumns();   // 「名称」列吃掉剩余宽度
        // 右键点中某行即选中它, 确保右键菜单操作的是按下的那一项
        _list.MouseUp += (_, e) =>
        {
            // Right-clicking a row marks it selected and focused before the context menu acts;
            // rows that were already selected stay selected.
            if (e.Button == MouseButtons.Right)
            {
                var hit = _list.GetItemAt(e.X, e.Y);
                if (hit != null) { hit.Selected = true; hit.Focused = true; }
            }
        };

        // Builds a context-menu item with an unscaled 20-pixel glyph that runs the given action
        // when clicked.
        ToolStripMenuItem LM(string text, Glyph g, Color tint, Action act)
        {
            var it = new ToolStripMenuItem(text) { Image = Ui.GlyphImage(g, tint, 20, true), ImageScaling = ToolStripItemImageScaling.None };
            it.Click += (_, _) => act();
            return it;
        }

        _listMenu = new ContextMenuStrip { Renderer = Ui.MenuRenderer(), Font = new Font("Microsoft YaHei UI", 10F), ShowImageMargin = true };
        // Opening goes through OnItemActivate, so it acts on the first selected item exactly as
        // activation does.
        _listMenu.Items.Add(LM("打开", Glyph.BoxOpen, Theme.G_Cyan, () => OnItemActivate(null, EventArgs.Empty)));
        _listMenu.Items.Add(LM("压缩到…", Glyph.Pack, Theme.G_Amber, CompressSelection));

        _listMenu.Items.Add(LM("解压到…", Glyph.Extract, Theme.G_Indigo, ExtractTo));
        _listMenu.Items.Add(LM("删除", Glyph.Trash, Theme.G_Red, DeleteSelection));
        _listMenu.Items.Add(new ToolStripSeparator());
        _listMenu.Items.Add(LM("在资源管理器中显示", Glyph.Folder, Theme.G_Green, () =>
        {
            // SelectedPath is null in archive mode, where items carry ArchiveEntry tags, so reveal
            // and copy-path do nothing there.
            var p = SelectedPath();
            if (p != null) RevealInExplorer(p);
        }));
        _listMenu.Items.Add(LM("复制路径", Glyph.Doc, Theme.G_Slate, () =>
        {
            var p = SelectedPath();
            if (p == null) return;
            try { Clipboard.SetText(p); _status.Text = "已复制路径。"; }
            catch { /* 剪贴板被占用时忽略 */ }
        }));
        _list.ContextMenuStrip = _listMenu;
    }

    /// <summary>
    /// Returns the first selected item's Tag when it is a string; drive rows give their root
    /// folder.
    /// </summary>
    private string? SelectedPath()
        => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as string : null;

    /// <summary>
    /// A negative index from FileIcons.IndexOf means there is no icon, and the lookup for an empty
    /// extension that is not a folder supplies the replacement.
    /// </summary>
    private static int IconIndex(string? ext, bool isDir)
    {
        int i = FileIcons.IndexOf(ext, isDir);
        return i >= 0 ? i : FileIcons.IndexOf("", false); // 缺图标时退回通用图标
    }

    // 常见类型给中文名, 其余用扩展名大写 + 文件 (对齐 Windows「类型」列)
    private static string FileTypeName(string ext)
    {
        // Case is folded first, so ".ZIP" and ".zip" get the same name. An unknown extension falls
        // to the last arm, so ".psd" becomes "PSD 文件".
        ext = ext.ToLowerInvariant();
        return ext switch
        {
            ".zip" or ".rar" or ".tar" or ".tgz" or ".bz2" or ".7z" or ".gz" or ".xz" or ".cab" or ".iso" or ".wim" => "压缩文件",
            ".txt" or ".log" or ".md" => "文本文档",
            ".pdf" => "PDF 文档",
            ".doc" or ".docx" => "Word 文档",
            ".xls" or ".xlsx" or ".csv" => "Excel 工作表",
            ".ppt" or ".pptx" => "PowerPoint",
            ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" => "图片",
            ".mp4" or ".avi" or ".mkv" or ".mov" => "视频",
            ".mp3" or ".wav" or ".flac" => "音频",
            ".exe" or ".msi" => "应用程序",
            ".dll" => "应用程序扩展",
            ".htm" or ".html" => "HTML 文档",
            ".ini" or ".cfg" or ".json" or ".xml" => "配置文件",
            "" => "文件",
            _ => ext.TrimStart('.').ToUpperInvariant() + " 文件",
        };
    }

    // -------------------------------------------------------------- 目录浏览

    private void NavigateTo(string? dir, bool push)
    {
        // All folder navigation goes through here. It does nothing while busy, so history changes
        // only when a listing actually happens.
        if (_busy) return;
        if (push)
        {
            // Only a folder location is pushed. Leaving an archive does not push the archive, and
            // the drive list is pushed as null. Any new navigation discards the forward history.
            if (!_archiveMode) _back.Add(_browsePath!);
            _fwd.Clear();
        }
        // Leaving archive mode clears the archive path and its password, so the next archive
        // starts without a password.
        _archiveMode = false;
        _archivePath = null;
        _pwd = null;
        _browsePath = dir;
        PopulateFolder();
    }

    private void PopulateFolder()
    {
        // Folder columns are name, modified date, type and size; FitColumns recomputes the name
        // width at the end.
        _list.Columns.Clear();
        _list.Columns.Add("名称", 260);
        _list.Columns.Add("修改日期", 140);
        _list.Columns.Add("类型", 110);
        _list.Columns.Add("大小", 90, HorizontalAlignment.Right);
        _list.SmallImageList = FileIcons.List;

        _list.Items.Clear();
        // The trimmed search text is matched as a case-insensitive substring of each name; it does
        // not apply to the drive list.
        string filter = _search.Query.Trim();

        try
        {
            if (_browsePath == null)
            {
                // 此电脑: 枚举逻辑驱动器
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (!d.IsReady) continue;
                    var item = new ListViewItem(
                        (string.IsNullOrEmpty(d.VolumeLabel) ? (d.DriveType == DriveType.Fixed ? "本地磁盘" : "磁盘") : d.VolumeLabel)
                        + " (" + d.Name.TrimEnd('\\') + ")")
                    {
                        Tag = d.RootDirectory.FullName,
                        ImageIndex = IconIndex(null, true),
                    };
                    item.SubItems.Add("");
                    item.SubItems.Add("驱动器");
                    // For drives, the size column shows the total size with the free space in
                    // parentheses.
                    item.SubItems.Add(SevenZipEngine.PrettySize(d.TotalSize) + " (可用 " + SevenZipEngine.PrettySize(d.TotalFreeSpace) + ")");
                    _list.Items.Add(item);
                }
                _status.Text = "此电脑 — 双击进入磁盘; 选中文件点「压缩到」开始压缩。";
            }
            else
            {
                var di = new DirectoryInfo(_browsePath);
                // Folders are listed before files, each in the order the file system returns them,
                // with no sorting.
                foreach (var sub in di.GetDirectories())
                {
                    if (filter.Length > 0 && !sub.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
                    var item = new ListViewItem(sub.Name)
                    {
                        Tag = sub.FullName,
                        ImageIndex = IconIndex(null, true),
                    };
                    item.SubItems.Add(sub.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                    item.SubItems.Add("文件夹");
                    item.SubItems.Add("");
                    _list.Items.Add(item);
                }
                foreach (var f in di.GetFiles())
                {
                    if (filter.Length > 0 && !f.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
                    var item = new ListViewItem(f.Name)
                    {
                        Tag = f.FullName,
                        ImageIndex = IconIndex(f.Extension, false),
                    };
                    item.SubItems.Add(f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                    item.SubItems.Add(FileTypeName(f.Extension));
                    item.SubItems.Add(SevenZipEngine.PrettySize(f.Length));
                    _list.Items.Add(item);
                }
                // The status shows the last path component and the item count after filtering.
                _status.Text = $"{Path.GetFileName(_browsePath.TrimEnd('\\'))} — {_list.Items.Count} 项";
            }
        }
        catch (Exception ex)
        {
            // A failure such as denied access keeps whatever rows were added before the exception
            // and shows the message; the row colours, column fit, breadcrumb and sidebar still
            // update below.
            _status.Text = "无法打开: " + ex.Message;
        }

        // 交替行底色
        for (int i = 0; i < _list.Items.Count; i++)
        {
            _list.Items[i].UseItemStyleForSubItems = true;
            // Even rows use the list background and odd rows the alternate colour;
            // UseItemStyleForSubItems makes every column of a row take that colour.
            _list.Items[i].BackColor = i % 2 == 0 ? Theme.ListBg : Theme.AltRow;
        }
        FitColumns();
        RebuildPath();
        UpdateNavSelection();
    }

    private void Go(int delta)
    {
        // 任务进行中 NavigateTo 不动, 历史也不能动
        if (_busy) return;
        // Going back pushes the current location onto the forward stack and pops the top of the
        // back stack. NavigateTo is then called with push false so it does not push again. At C
        // with back [A, B], the result is B with back [A] and forward [C].
        if (delta < 0 && _back.Count > 0)
        {
            _fwd.Add(_browsePath!);
            string target = _back[_back.Count - 1];
            _back.RemoveAt(_back.Count - 1);
            NavigateTo(target, false);
        }
        else if (delta > 0 && _fwd.Count > 0)
        {
            // Forward mirrors going back: the current location goes onto the back stack, and the
            // top of the forward stack becomes the target.
            _back.Add(_browsePath!);
            string target = _fwd[_fwd.Count - 1];
            _fwd.RemoveAt(_fwd.Count - 1);
            NavigateTo(target, false);
        }
    }

    private void GoUp()
    {
        if (_archiveMode) { NavigateTo(_browsePath, push: false); return; } // 关掉压缩包浏览, 回到它所在文件夹
        if (_browsePath == null) return;
        NavigateTo(Directory.GetParent(_browsePath)?.FullName, push: true); // null = 顶到「此电脑」
    }

    private async void OnItemActivate(object? s, EventArgs e)
    {
        // Only the first selected item is used, even when several rows are selected.
        if (_busy || _list.SelectedItems.Count == 0) return;
        var item = _list.SelectedItems[0];

        if (_archiveMode)
        {
            // 压缩包内部: 文件就临时解压出来打开看
            if (item.Tag is not ArchiveEntry ent) return;
            if (ent.IsDir) return; // 包内文件夹不做处理
            await ViewArchiveEntryAsync(ent);
            return;
        }

        if (item.Tag is not string path) return; // 「此电脑」里盘符的 Tag 也是路径字符串
        // Checked in this order: an existing folder, then an archive by extension, then the
        // shell's associated program for anything else.
        if (Directory.Exists(path)) { NavigateTo(path, push: true); return; }
        if (File.Exists(path) && IsArchive(path)) { await OpenArchiveAsync(path); return; }
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { _status.Text = "系统不知道怎么打开这个文件。"; }
    }

    private async Task ViewArchiveEntryAsync(ArchiveEntry ent)
    {
        // 把单个条目解压到临时目录后用系统关联程序打开
        string entryPath = ent.Path.Replace('\\', '/');
        // Every viewed entry shares this one fixed temp folder, so an entry with the same path
        // from another archive lands on the same file.
        string viewDir = Path.Combine(Path.GetTempPath(), "7eZip", "view");
        SetBusy(true);
        // Passes the stored password, the "-aoa" option string as given, and the single entry path
        // in the list argument.
        var res = await SevenZipEngine.ExtractAsync(_archivePath!, viewDir, _pwd, null, default, null, "-aoa",
            new[] { entryPath });
        SetBusy(false);

        string local = Path.Combine(viewDir, entryPath.Replace('/', '\\'));
        // 条目名带 .. 或是绝对路径时会指到临时目录外面, 那里的文件不打开也不删
        bool inside = Path.GetFullPath(Path.Combine(viewDir, entryPath))
            .StartsWith(Path.GetFullPath(viewDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        // An entry such as "../x.txt" resolves outside viewDir, so the prefix test fails and
        // nothing is opened. Appending the separator also keeps a sibling folder such as "view2"
        // from passing the test.
        if (!res.Ok || !inside || !File.Exists(local)) { _status.Text = "取出文件失败。"; return; }

        // 记下取出时的修改时间, 程序退出后比较判断文件有没有被改过
        DateTime before = File.GetLastWriteTimeUtc(local);
        // The write time taken just before opening is the baseline the Exited handler compares
        // against.
        _status.Text = $"已打开 {Path.GetFileName(local)}(临时副本)";
        Process? proc;
        try { proc = Process.Start(new ProcessStartInfo(local) { UseShellExecute = true }); }
        catch { _status.Text = "系统不知道怎么打开这个文件。"; return; }
        // With shell execution, Process.Start can return null when no new process is started; then
        // there is nothing to watch, and the copy stays in the temp folder.
        if (proc == null) return;

        // The archive path and its password are captured now, because _archivePath may point at
        // another archive, or be null, by the time the viewer exits.
        string archive = _archivePath!;
        string? pwd = _pwd;
        // Exited fires only with EnableRaisingEvents set. The handler runs on a thread-pool
        // thread, which is why the question is shown through BeginInvoke.
        proc.EnableRaisingEvents = true;
        proc.Exited += (_, _) =>
        {
            try
            {
                DateTime after = File.GetLastWriteTimeUtc(local);
                // A file that the viewer deleted counts as unmodified. If the file still exists
                // and its UTC write time has moved, the user is asked whether to write it back.
                bool modified = File.Exists(local) && after != before;
                BeginInvoke(new Action(() =>
                {
                    if (modified && MessageBox.Show(this,
                            $"{Path.GetFileName(local)} 被修改过。\n要把修改更新回压缩包吗?",
                            "七亿压缩", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // Uses the archive and password captured when the entry was opened, not
                        // the current fields.
                        UpdateBackToArchive(archive, viewDir, entryPath, pwd);
                    }
                }));
                // An unmodified copy is deleted at once from the background thread. A modified
                // copy is kept, because UpdateBackToArchive reads it from viewDir.
                if (!modified)
                    try { File.Delete(local); } catch { }
            }
            catch { /* 窗口已关闭时忽略 */ }
        };
    }

    private void UpdateBackToArchive(string archive, string viewDir, string entryPath, string? password)
    {
        // 用引擎的 u 命令把临时目录里改过的文件写回压缩包
        try
        {
            // Runs the engine without a window and with viewDir as the working directory. The
            // relative entryPath therefore names the temp copy, which is stored in the archive
            // under that same path.
            var psi = new ProcessStartInfo(SevenZipEngine.EnginePath)
            {
                WorkingDirectory = viewDir,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The arguments are the u command, -y to answer prompts with yes, an optional -p
            // joined to the password, the absolute archive path, and the entry.
            psi.ArgumentList.Add("u");
            psi.ArgumentList.Add("-y");
            // 加密包用打开时输入的密码写回 (-mhe 的包引擎会照旧加密文件名)
            if (!string.IsNullOrEmpty(password)) psi.ArgumentList.Add("-p" + password);
            // GetFullPath matters because the working directory is viewDir, where a relative
            // archive path would otherwise be resolved.
            psi.ArgumentList.Add(Path.GetFullPath(archive));
            psi.ArgumentList.Add(entryPath);
            using var proc = Process.Start(psi)!;
            // Blocks the UI thread for up to 15 seconds. If the engine is still running then,
            // reading ExitCode throws and the catch below reports the failure.
            proc.WaitForExit(15000);
            _status.Text = proc.ExitCode == 0
                ? "已更新回 " + Path.GetFileName(archive)
                : "更新回压缩包失败(只读/不支持)。";
        }
        catch (Exception ex) { _status.Text = "更新回压缩包失败: " + ex.Message; }
    }

    private async Task OpenArchiveAsync(string archive)
    {
        if (_busy) return;
        // The password is cleared before listing. The lambda reads _pwd on each attempt, so once
        // Guard prompts and stores a password, the retry lists with it.
        _pwd = null;

        List<ArchiveEntry> entries;
        try
        {
            entries = await Guard(archive,
                () => SevenZipEngine.ListAsync(archive, _pwd), null);
        }
        catch (OperationCanceledException) { _status.Text = "已取消。"; return; }
        catch (Exception ex) { _status.Text = "读取失败。"; MessageBox.Show(this, ex.Message, "无法打开", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

        // The mode switches only after a successful listing; on cancel or error, the current
        // folder view stays as it was.
        _archiveMode = true;
        _archivePath = archive;

        _list.Columns.Clear();
        _list.Columns.Add("名称", 260);
        _list.Columns.Add("大小", 90, HorizontalAlignment.Right);
        _list.Columns.Add("压缩后", 90, HorizontalAlignment.Right);
        _list.Columns.Add("方法", 100);
        _list.Columns.Add("修改时间", 140);
        _list.SmallImageList = FileIcons.List;

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var ent in entries)
        {
            // Entry paths are shown with backslashes and no leading separator, so "/docs/a.txt"
            // becomes "docs\a.txt".
            string path = ent.Path.Replace('/', '\\').TrimStart('\\');
            var item = new ListViewItem(path)
            {
                ImageIndex = IconIndex(Path.GetExtension(path), ent.IsDir),
                Tag = ent,
            };
            item.SubItems.Add(ent.IsDir ? "" : SevenZipEngine.PrettySize(ent.Size));
            item.SubItems.Add(ent.IsDir ? "" : SevenZipEngine.PrettySize(ent.Packed));
            item.SubItems.Add(ent.Method);
            item.SubItems.Add(ent.Modified);
            // Encrypted entries are drawn in a red text colour.
            if (ent.Encrypted) item.ForeColor = Color.Firebrick;
            _list.Items.Add(item);
        }
        _list.EndUpdate();

        // The ratio counts files only, as an integer percent of packed size over original size.
        // 1,000,000 bytes packed to 400,000 shows 40%; a zero total shows "-" instead of dividing.
        var files = entries.Where(x => !x.IsDir).ToList();
        if (files.Count > 0)
        {
            long oldSize = files.Sum(x => x.Size), newSize = files.Sum(x => x.Packed);
            string ratio = oldSize > 0 ? $"{newSize * 100 / oldSize}%" : "-";
            _status.Text = $"{Path.GetFileName(archive)} — {entries.Count} 项(文件 {files.Count}) | " +
                           $"总大小 {SevenZipEngine.PrettySize(oldSize)} → 压缩后 {SevenZipEngine.PrettySize(newSize)} | 压缩率 {ratio}";
        }
        else _status.Text = $"{Path.GetFileName(archive)} — {entries.Count} 项";

        // 交替行底色
        for (int i = 0; i < _list.Items.Count; i++)
        {
            _list.Items[i].UseItemStyleForSubItems = true;
            _list.Items[i].BackColor = i % 2 == 0 ? Theme.ListBg : Theme.AltRow;
        }
        FitColumns();
        RebuildPath();
        UpdateNavSelection();
    }

    // -------------------------------------------------------------- 拖放 & 按钮

    private static bool IsArchive(string path)
        => ArchiveExts.Contains(Path.GetExtension(path).ToLowerInvariant());

    private void OnDragEnter(object? s, DragEventArgs e)
    {
        if (_busy) { e.Effect = DragDropEffects.None; return; }
        // Accepts only file drops, and only while idle; other data leaves the effect unchanged.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
    }

    private async void OnDragDrop(object? s, DragEventArgs e)
    {
        if (_busy) return;
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        // A single archive file opens for viewing. Anything else, including several archives or a
        // folder, is queued and the compress dialog opens.
        if (paths.Length == 1 && File.Exists(paths[0]) && IsArchive(paths[0]))
            await OpenArchiveAsync(paths[0]);
        else
        {
            AddPending(paths);
            CreateArchive();
        }
    }

    private void AddFiles()
    {
        using var dlg = new OpenFileDialog { Title = "选择要压缩的文件", Multiselect = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Both pickers feed AddPending and then call CreateArchive at once, so choosing files
        // leads straight to the compression options.
        AddPending(dlg.FileNames);
        CreateArchive();
    }

    private void AddFolder()
    {
        using var dlg = new FolderBrowserDialog { Description = "选择要压缩的文件夹" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        AddPending(new[] { dlg.SelectedPath });
        CreateArchive();
    }

    private void FitColumns()
    {
        if (_list.Columns.Count == 0) return;
        int other = 0;
        for (int i = 1; i < _list.Columns.Count; i++) other += _list.Columns[i].Width;
        // The name column takes the client width left after the other columns and 4 more pixels,
        // but never less than 140. A 900-pixel list in folder mode, with 140+110+90 = 340 pixels
        // of other columns, gives 556.
        _list.Columns[0].Width = Math.Max(140, _list.ClientSize.Width - other - 4);
    }

    private void DeleteSelection()
    {
        // Only string tags that exist on disk are deleted, which leaves out archive entries and
        // anything removed since the listing.
        var paths = _list.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag).OfType<string>()
                    .Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (paths.Count == 0) { MessageBox.Show(this, "先在列表里选中要删除的文件/文件夹。", "删除"); return; }
        var names = paths.Select(Path.GetFileName).ToList();
        // The confirmation shows at most 8 names, followed by the total count.
        string preview = string.Join("\n", names.Take(8));
        if (names.Count > 8) preview += $"\n… 等共 {names.Count} 项";
        if (MessageBox.Show(this,
                $"将以下 {paths.Count} 项移到回收站(可从回收站还原):\n\n{preview}\n\n确定删除?",
                "删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        int n = paths.Count;
        Shell.DeleteToRecycleBin(paths);
        _status.Text = $"已删除 {n} 项(移到回收站)。";
        // The folder view is relisted after deleting; in archive mode the list is left as it is.
        if (!_archiveMode) NavigateTo(_browsePath, push: false);
    }

    private void CompressSelection()
    {
        // Uses the same filter as DeleteSelection; drive rows pass because their tags are existing
        // root folders.
        var selected = _list.SelectedItems.Cast<ListViewItem>()
                            .Select(i => i.Tag).OfType<string>()
                            .Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "先在列表里选中要压缩的文件/文件夹。", "压缩到");
            return;
        }
        AddPending(selected);
        CreateArchive();
    }

    /// <summary>
    /// Queues paths for the next CreateArchive. Paths that do not exist are skipped, and a string
    /// already queued is not added again (compared exactly, with case).
    /// </summary>
    public void AddPending(IEnumerable<string> paths)
    {
        foreach (var p in paths)
            if ((File.Exists(p) || Directory.Exists(p)) && !_pending.Contains(p)) _pending.Add(p);
    }

    private void CreateArchive()
    {
        if (_busy) return;
        // Stops with a status message when Session reports a non-interactive session, before any
        // dialog appears; the queue is kept.
        if (!Session.Interactive) { CliTrace.Log("CreateArchive: NOT interactive -> skip"); _status.Text = "当前会话不能弹出界面。"; return; }
        if (_pending.Count == 0) { MessageBox.Show(this, "先添加或选中文件。", "提示"); return; }

        // The suggested output path comes from the first queued item. A folder "D:\Work\proj"
        // suggests "D:\Work\proj", and a file "D:\Work\a.txt" suggests "D:\Work\a"; an empty name
        // becomes "archive".
        string first = _pending[0];
        string parent = Directory.Exists(first)
            ? (Directory.GetParent(first)?.FullName ?? first)
            : (Path.GetDirectoryName(first) ?? Environment.CurrentDirectory);
        string baseName = Directory.Exists(first)
            ? new DirectoryInfo(first).Name
            : Path.GetFileNameWithoutExtension(first);
        if (string.IsNullOrEmpty(baseName)) baseName = "archive";

        using var dlg = new AddOptionsForm(Path.Combine(parent, baseName));
        // Cancelling discards the whole queue, so the next add starts from empty.
        if (dlg.ShowDialog(this) != DialogResult.OK) { _pending.Clear(); return; }

        var outPath = dlg.OutputPath;
        var options = dlg.Options;
        // The queue is copied and cleared before compressing, so it is empty afterwards whether
        // the run succeeds or fails.
        var sources = _pending.ToList();
        _pending.Clear();

        // Only when Ops.RunCompress returns true is the folder relisted and the user offered a
        // look at the new archive.
        if (Ops.RunCompress(this, sources, outPath, options, "正在压缩  " + Path.GetFileName(outPath)))
        {
            _status.Text = "完成: " + Path.GetFileName(outPath);
            if (!_archiveMode) NavigateTo(_browsePath, push: false);

            var answer = MessageBox.Show(this,
                "压缩完成。\n\n" + outPath + "\n\n是否打开所在文件夹?",
                "完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (answer == DialogResult.Yes) RevealInExplorer(outPath);
        }
    }

    private async void ExtractTo()
    {
        if (_busy) return;
        // The archive is the open one in archive mode, otherwise the path of the first selected
        // row. The File.Exists check rejects folders and drive rows.
        string? archive = _archiveMode ? _archivePath
                        : _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as string
                        : null;
        if (archive == null || !File.Exists(archive))
        {
            MessageBox.Show(this, "先打开或选中一个压缩包。", "提示");
            return;
        }

        if (!_archiveMode)
        {
            // In folder mode the file is opened first, which lists it, switches to archive mode
            // and collects any password into _pwd. A failed or cancelled open leaves archive mode
            // off and stops here.
            await OpenArchiveAsync(archive);
            if (!_archiveMode) return;                 // OpenArchiveAsync 里处理过
            archive = _archivePath;
        }

        // The folder picker starts in the archive's own folder.
        string defaultDir = Path.GetDirectoryName(archive) ?? Environment.CurrentDirectory;
        using var dlg = new FolderBrowserDialog
        {
            Description = "解压到哪里",
            SelectedPath = defaultDir,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // Extraction reuses the password gathered while listing.
        if (Ops.RunExtract(this, archive, dlg.SelectedPath, _pwd,
                "正在解压  " + Path.GetFileName(archive)))
            _status.Text = "解压完成 → " + dlg.SelectedPath;
    }

    private async Task TestAsync()
    {
        if (_busy) return;
        string? archive = _archiveMode ? _archivePath
                        : _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as string
                        : null;
        if (archive == null || !File.Exists(archive))
        {
            MessageBox.Show(this, "先打开或选中一个压缩包。", "提示");
            return;
        }
        try
        {
            // The test runs inside RunBusy, which blocks other actions and feeds engine progress
            // to the bar. A failed result becomes OperationFailed, so that Guard can spot a
            // password error, ask for a password and run the test again.
            await RunBusy("正在测试: " + Path.GetFileName(archive), async prog =>
                await Guard(archive, async () =>
                {
                    var res = await SevenZipEngine.TestAsync(archive, _pwd, v => prog.Report(v));
                    if (!res.Ok) throw new OperationFailed(Ops.Trim(res.Combined));
                    return res;
                }, archive));
            // Reaching this line means Guard returned normally; cancellation and every other error
            // go to the catches below, which reset the bar.
            _bar.Value = 100;
            _status.Text = "压缩包完好, 无损坏。";
            MessageBox.Show(this, "测试通过: 压缩包完好。", "测试", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException) { _bar.Value = 0; _status.Text = "已取消。"; }
        catch (Exception ex)
        {
            _bar.Value = 0;
            _status.Text = "测试失败。";
            MessageBox.Show(this, ex.Message, "测试失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task OpenDialogAsync()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "打开压缩包",
            Filter = "压缩包|*.7z;*.zip;*.rar;*.tar;*.gz;*.tgz;*.bz2;*.xz;*.cab;*.iso;*.001|所有文件|*.*",
        };
        // The filter lists common archive types, and the all-files choice lets any file be tried;
        // OpenArchiveAsync reports any failure.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await OpenArchiveAsync(dlg.FileName);
    }

    // -------------------------------------------------------------- 命令行模式

    // 处理启动参数传入的请求
    private async Task RunCliAsync()
    {
        // Everything runs inside one try, so a failure is logged and shown in the status bar
        // instead of escaping the async Shown handler.
        try
        {
        if (_req == null) return;
        // OfferDefault hands the form to Assoc and does nothing else.
        if (_req.Mode == CliMode.OfferDefault) { Assoc.OfferDefault(this); return; }
        if (_req.Paths.Count == 0) return;

        // Paths that no longer exist are dropped before dispatch; Open and ExtractTo use only the
        // first remaining path.
        var paths = _req.Paths.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        CliTrace.Log($"RunCli: mode={_req.Mode} given={_req.Paths.Count} existing={paths.Count}");
        if (paths.Count == 0) return;

        switch (_req.Mode)
        {
            case CliMode.Add:
                AddPending(paths);
                CreateArchive();
                // Once the compress dialog and its job return, the window closes itself shortly
                // after.
                await CloseSoon();
                break;
            case CliMode.ExtractTo:
                await OpenArchiveAsync(paths[0]);
                // ExtractTo is not awaited. Once the archive is open, it reaches its modal dialogs
                // without awaiting anything, so they finish before CloseSoon starts its delay.
                ExtractTo();
                await CloseSoon();
                break;
            case CliMode.Open:
                // Open mode leaves the window running on the archive view.
                await OpenArchiveAsync(paths[0]);
                break;
        }
        }
        catch (Exception ex)
        {
            CliTrace.Log("RunCli EX." + ex.GetType().Name + ": " + ex.Message);
            CrashLog.Write("RunCli", ex);
            try { _status.Text = "操作失败: " + ex.Message; } catch { }
        }
    }

    private async Task CloseSoon()
    {
        await Task.Delay(700);   // 让对话框/结果先看清楚
        // The form may already be disposed when the delay ends, for example after the user closed
        // it.
        if (!IsDisposed) Close();
    }

    /// <summary>
    /// 统一的异常兜底:
    ///  · 压缩包要密码 → 弹出密码框, 拿到密码后重试
    ///  · 其它错误原样往外抛, 由调用方展示
    /// </summary>
    private async Task<T> Guard<T>(string archive, Func<Task<T>> call, string? objectPath)
    {
        // Keeps retrying as long as each failure looks like a password error and the user enters a
        // password. A refused prompt becomes OperationCanceledException, and errors unrelated to
        // passwords propagate unchanged.
        while (true)
        {
            // OperationFailed is tested through its Text and InvalidOperationException through its
            // Message.
            try { return await call(); }
            catch (OperationFailed ex) when (IsPasswordError(ex.Text)) { if (!AskPassword(archive)) throw new OperationCanceledException(); }
            catch (InvalidOperationException ex) when (IsPasswordError(ex.Message)) { if (!AskPassword(archive)) throw new OperationCanceledException(); }
        }
    }

    private bool AskPassword(string archive)
    {
        // A null or empty result is refused with a message and reported as false, which Guard
        // turns into cancellation.
        string? pwd = PasswordPrompt.Show(this, "需要密码", "「" + Path.GetFileName(archive) + "」已加密, 请输入密码:");
        if (string.IsNullOrEmpty(pwd)) { MessageBox.Show(this, "密码不能为空。", "提示"); return false; }
        // Stored in _pwd, which the call inside Guard reads on its next attempt.
        _pwd = pwd;
        return true;
    }

    /// <summary>
    /// A case-insensitive substring test: any message that contains "password" or "encrypted"
    /// counts as a password error.
    /// </summary>
    private static bool IsPasswordError(string s)
        => s.Contains("Wrong password", StringComparison.OrdinalIgnoreCase) ||
           s.Contains("password", StringComparison.OrdinalIgnoreCase) ||
           s.Contains("encrypted", StringComparison.OrdinalIgnoreCase);

    // -------------------------------------------------------------- 忙态 & 进度

    private async Task RunBusy(string what, Func<IProgress<int>, Task> job)
    {
        // Sets busy and resets the bar before the job. The finally block always clears busy, even
        // when the job throws or is cancelled; resetting the bar after a failure is left to the
        // caller.
        SetBusy(true);
        _status.Text = what + " ...";
        _bar.Unknown = false;
        _bar.Value = 0;
        // Progress<int> posts reports to the context it was created on, here the UI thread. A
        // negative value switches the bar to its unknown mode; the next non-negative value leaves
        // that mode and is clamped to 0..100, so 130 shows as 100.
        var progress = new Progress<int>(v =>
        {
            if (v < 0) { _bar.Unknown = true; return; }
            if (_bar.Unknown) _bar.Unknown = false;
            _bar.Value = Math.Clamp(v, 0, 100);
        });
        try { await job(progress); }
        finally { SetBusy(false); }
    }

    // -------------------------------------------------------------- 主题

    private void ApplyTheme()
    {
        // 全部取自 Theme
        BackColor = Theme.Bg;
        // Reapplies the Theme colour of each area.
        _toolbar.BackColor = Theme.Bar;
        _crumb.BackColor = Theme.Bar;
        _pathHost.BackColor = Theme.Bar;
        _side.BackColor = Theme.Bar;
        _body.BackColor = Theme.Bg;
        _status.BackColor = Theme.StatusBg;
        _status.ForeColor = Theme.Sub;
        _list.BackColor = Theme.ListBg;
        _list.ForeColor = Theme.Text;
        _search.BackColor = Theme.Bar;
        _search.Inner.BackColor = Theme.Bar;
        _search.Inner.ForeColor = Theme.Text;
        // The explicit Invalidate calls repaint the search box and every toolbar and sidebar
        // button, and Invalidate(true) repaints the form with all its children.
        _search.Invalidate();
        _bar.BarColor = Theme.Accent;
        _bar.BarColor2 = Theme.G_Cyan;
        _bar.TrackColor = Theme.Track;
        foreach (var b in _buttons) b.Invalidate();
        foreach (var b in _navItems) b.Invalidate();
        Invalidate(true);
    }

    private void RestoreSavedBounds()
    {
        if (AppConfig.WinX == int.MinValue) return;                     // 从未保存过窗口位置
        if (AppConfig.WinW == 940 && AppConfig.WinH == 620) return;     // 旧版本的默认尺寸 → 忽略, 用当前默认尺寸居中
        // 保存过的位置若已不在屏幕可见范围内, 退回工作区左上附近
        var area = Screen.FromPoint(new Point(Math.Max(0, AppConfig.WinX), Math.Max(0, AppConfig.WinY))).WorkingArea;
        // The size is at least MinimumSize, so a saved 700x500 becomes 860x580.
        int w = Math.Max(MinimumSize.Width, AppConfig.WinW);
        int h = Math.Max(MinimumSize.Height, AppConfig.WinH);
        int x = AppConfig.WinX, y = AppConfig.WinY;
        // The saved position is kept only if it lies within 50 pixels left of the working area and
        // at least 100 pixels inside its right edge (vertically, 20 above the top to 100 inside
        // the bottom); otherwise it moves 60 and 40 pixels from the area's corner. With an area
        // spanning 0..1920, a saved x of 2500 becomes 60.
        if (x < area.Left - 50 || x > area.Right - 100) x = area.Left + 60;
        if (y < area.Top - 20 || y > area.Bottom - 100) y = area.Top + 40;
        // Manual is needed for the position given to SetBounds to hold instead of the centring set
        // in the constructor.
        StartPosition = FormStartPosition.Manual;
        SetBounds(x, y, w, h);
    }

    private void SaveBounds()
    {
        // Only the normal state is recorded, so closing while maximized or minimized keeps the
        // previous normal bounds; the config is saved either way.
        if (WindowState == FormWindowState.Normal)
        {
            AppConfig.WinX = Left;
            AppConfig.WinY = Top;
            AppConfig.WinW = Width;
            AppConfig.WinH = Height;
        }
        AppConfig.Save();
    }

    // -------------------------------------------------------------- 更新 / 设置 / 文件粉碎

    private async Task CheckUpdatesAsync(bool manual)
    {
        // manual is true from the menu and false from the startup timer. The automatic path stays
        // silent on failure and shows no dialog when up to date, but both paths update the status
        // bar when up to date.
        if (manual) _status.Text = "正在检查更新...";
        UpdateInfo? info;
        try { info = await Updater.CheckAsync(); }
        catch (Exception ex)
        {
            // No answer: the check time is not recorded, and the automatic check stays quiet and
            // leaves the status bar as it was.
            if (!manual) return;
            string why = ex.GetBaseException().Message;
            _status.Text = "检查更新失败: " + why;
            MessageBox.Show(this, "检查更新失败: " + why, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Only a check that got an answer is recorded, so a failed one is retried on the next start.
        AppConfig.LastUpdateCheck = DateTime.UtcNow.Ticks;
        AppConfig.Save();

        // A null result means the site's version is not newer.
        if (info == null)
        {
            _status.Text = "已是最新版本 v" + Updater.CurrentVersion;
            if (manual) MessageBox.Show(this, "已是最新版本 (v" + Updater.CurrentVersion + ")。",
                                        "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A newer version shows UpdateDialog, and only OK goes on to download and install.
        using var dlg = new UpdateDialog(info);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        await ApplyUpdateAsync(info);
    }

    private async Task ApplyUpdateAsync(UpdateInfo info)
    {
        string file = "", err = "";
        // The download runs from the progress form's Shown handler while ShowDialog blocks here.
        // That handler fills file and err, and the installer starts only after the form closes and
        // only if the downloaded file exists.
        using var pf = new ProgressForm("正在下载更新 v" + info.Version + " ...");
        var ctl = new JobController();
        pf.Controller = ctl;
        pf.Shown += async (_, _) =>
        {
            try
            {
                // Progress reports both percent and byte count to the form, and the callback lets
                // the download poll the controller's cancel flag.
                file = await Updater.DownloadAsync(info.Url,
                    new Progress<(int Pct, long Bytes)>(p => { pf.SetProgress(p.Pct); pf.SetOutputBytes(p.Bytes); }), () => ctl.CancelRequested);
            }
            catch (OperationCanceledException) { err = "已取消"; }
            catch (Exception ex) { err = ex.Message; }
            // An empty err means success; a cancel is reported with its own text.
            bool ok = err.Length == 0;
            pf.Finish(ok ? "下载完成, 正在安装..." : err, ok, ok);
        };
        pf.ShowDialog(this);
        if (file.Length > 0 && File.Exists(file)) Updater.LaunchAndExit(file);
    }

    /// <summary>
    /// Information box that includes the version from Updater.CurrentVersion.
    /// </summary>
    private void ShowAbout() => MessageBox.Show(this,
        "七亿压缩  v" + Updater.CurrentVersion + "\n" +
        "干净、免费、无捆绑的压缩 / 解压工具。\n\n" +
        "压缩引擎: 7-Zip (www.7-zip.org)\n" +
        "7-Zip 由 Igor Pavlov 开发, 采用 GNU LGPL 许可;\n" +
        "其中 RAR 部分另有 unRAR 限制 (仅用于解压)。\n" +
        "本程序仅以子进程方式调用 7-Zip, 未修改其代码,\n" +
        "完整许可见程序目录下 License.txt。\n\n" +
        "本项目永久免费, 不收集信息, 不安装任何附加程序。",
        "关于 七亿压缩", MessageBoxButtons.OK, MessageBoxIcon.Information);

    // 文件粉碎: 多次覆写后删除
    private void ShredDialog()
    {
        using var dlg = new OpenFileDialog { Multiselect = true, Title = "选择要彻底粉碎的文件" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Confirmation is required before any file is touched.
        if (MessageBox.Show(this,
                $"将彻底粉碎 {dlg.FileNames.Length} 个文件(多次覆写后删除, 无法恢复)。\n\n确定继续?",
                "文件粉碎", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        int done = 0;
        // Shredding runs synchronously on the UI thread. The progress form is shown modeless, and
        // DoEvents lets it paint before and after the blocking Shredder.Shred call, which returns
        // the count used in the messages.
        using (var pf = new ProgressForm($"正在粉碎 {dlg.FileNames.Length} 个文件...")) { pf.Show(this); Application.DoEvents(); done = Shredder.Shred(dlg.FileNames); pf.Finish($"已粉碎 {done} 个文件", true, true); Application.DoEvents(); }
        _status.Text = $"已粉碎 {done} 个文件。";
    }

    private void SetBusy(bool b)
    {
        // Disables the toolbar and sidebar buttons and shows the wait cursor. The back, forward
        // and up buttons and the list stay enabled, which is why the handlers check _busy
        // themselves.
        _busy = b;
        foreach (var x in _buttons) x.Enabled = !b;
        foreach (var x in _navItems) x.Enabled = !b;
        Cursor = b ? Cursors.WaitCursor : Cursors.Default;
    }

    // -------------------------------------------------------------- 设置 / 窗口前台

    private void OpenSettings()
    {
        using var dlg = new SettingsForm();
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Compared with the stored value before it is overwritten. Only a changed classic-menu
        // choice reapplies the menu and offers to restart Explorer.
        bool classicChanged = dlg.ClassicMenu != AppConfig.ClassicMenu;
        AppConfig.ClassicMenu = dlg.ClassicMenu;
        AppConfig.OpenFolderAfterExtract = dlg.OpenAfter;
        AppConfig.DeleteSourceAfterCompress = dlg.DeleteSource;
        AppConfig.OverwriteMode = dlg.OverwriteMode;
        AppConfig.AutoCheckUpdate = dlg.CheckUpdate;
        AppConfig.Save();
        if (classicChanged)
        {
            ClassicMenu.Apply(dlg.ClassicMenu, out _);
            if (MessageBox.Show("右键菜单的改动要重启一下资源管理器才生效，现在重启吗？",
                "七亿压缩", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                ClassicMenu.RestartExplorer();
        }
        _status.Text = "设置已保存。";
    }

    private void RevealInExplorer(string path)
    {
        try
        {
            // Folders open directly; a file uses Explorer's /select switch, so its folder opens
            // with the file highlighted. The path is quoted to survive spaces, and any failure is
            // ignored.
            if (Directory.Exists(path)) Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            else Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }
        catch { /* 打开文件夹失败不影响主操作 */ }
    }

    /// <summary>
    /// Win32 call that BringToFrontNow uses to ask for foreground focus.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    private void BringToFrontNow()
    {
        try
        {
            // Restores a minimized window, activates it and asks Windows for the foreground.
            // Switching TopMost on and then off raises the window above the others once without
            // keeping it on top.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show(); Activate(); BringToFront();
            SetForegroundWindow(Handle);
            TopMost = true; TopMost = false;
        }
        catch { /* 置顶失败不影响使用 */ }
    }
}
