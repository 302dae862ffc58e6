/*
 * Small fixed dialog that shows one job's progress and lets the user pause or cancel it. The
 * engine side pushes numbers in through SetTotalInput, SetOutputBytes and SetProgress, which only
 * update fields and the bar; a 250 ms timer turns those fields into the text lines, so the text
 * lags the bar by at most one tick. Pause and cancel go to the shared JobController field, and
 * Finish stops the timer and turns the cancel button into a close button. ShowDialogNonModal lets
 * a caller wait for the form to close while the message loop keeps it responsive.
 */
using System.Diagnostics;

namespace ZipClean;

public sealed class ProgressForm : Form
{
    private readonly Label _title = new Label();
    private readonly FlatBar _bar = new FlatBar();
    private readonly Label _line1 = new Label();   // 百分比 · 速度 · 剩余 · 已用
    private readonly Label _line2 = new Label();   // 压缩前 → 压缩后
    private readonly FlatButton _btnPause = new FlatButton();
    private readonly FlatButton _btnCancel = new FlatButton();
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private readonly System.Windows.Forms.Timer _ui = new System.Windows.Forms.Timer();

    /// <summary>
    /// The pause and cancel buttons act through this controller; the engine's run method stores the
    /// running process on it.
    /// </summary>
    public JobController Controller = new JobController();

    /// <summary>
    /// -1 means no progress received yet; a -1 previous value makes the first SetProgress call only
    /// record a starting point for the speed calculation.
    /// </summary>
    private int _pct = -1, _lastPct = -1;
    private long _totalIn;       // 本次任务输入总字节
    private long _outBytes;
    private long _lastMs;
    private double _speed;       // 平滑后的处理速度 B/s
    private bool _paused, _finished;
    private string _baseTitle = "";

    public ProgressForm(string title)
    {
        Text = "七亿压缩";
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        // Without a control box the user cannot close the window from its title bar; closing comes
        // from Finish's close button, its auto-close timer or the code that owns the form.
        ControlBox = false;
        ClientSize = new Size(460, 186);
        BackColor = Theme.Panel;
        Font = new Font("Microsoft YaHei UI", 9F);
        _baseTitle = title;

        _title.Text = title;
        _title.Left = 18;
        _title.Top = 16;
        _title.Width = 424;
        _title.Height = 24;
        _title.Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold);
        _title.ForeColor = Theme.Text;
        _title.AutoEllipsis = true;

        _bar.Left = 18;
        _bar.Top = 50;
        _bar.Width = 424;
        _bar.Height = 14;
        _bar.BarColor = Theme.Accent;
        _bar.BarColor2 = Theme.G_Cyan;
        _bar.TrackColor = Theme.Track;

        _line1.Left = 18;
        _line1.Top = 74;
        _line1.Width = 424;
        _line1.Height = 20;
        _line1.ForeColor = Theme.Sub;
        _line2.Left = 18;
        _line2.Top = 96;
        _line2.Width = 424;
        _line2.Height = 20;
        _line2.ForeColor = Theme.Light;

        StyleButton(_btnPause, "暂停", BtnKind.Secondary);
        _btnPause.Left = 256;
        _btnPause.Top = 138;
        _btnPause.Click += (_, _) => TogglePause();

        StyleButton(_btnCancel, "取消", BtnKind.Primary);
        _btnCancel.Left = 352;
        _btnCancel.Top = 138;
        _btnCancel.Click += (_, _) => Cancel();

        Controls.AddRange(new Control[] { _title, _bar, _line1, _line2, _btnPause, _btnCancel });
        AcceptButton = _btnCancel;
        _ui.Interval = 250;
        _ui.Tick += (_, _) => RefreshLines();
        _ui.Start();
        _line1.Text = "0%";
    }

    private static void StyleButton(FlatButton b, string text, BtnKind kind = BtnKind.Secondary)
    {
        b.Text = text;
        b.Kind = kind;
        b.Width = 88;
        b.Height = 30;
    }

    public void SetTitle(string title)
    {
        _baseTitle = title;
        if (!IsDisposed && !_paused) _title.Text = title;
    }

    public void SetTotalInput(long bytes) => _totalIn = bytes;

    public void SetOutputBytes(long b) => _outBytes = b;

    /// <summary>From the engine's per-percent callback; the elapsed-time delta makes speed real, so ETA is too.</summary>
    public void SetProgress(int pct)
    {
        // Negative values are ignored, so they neither move the bar nor reset the speed sample.
        if (pct < 0) return;
        _pct = Math.Clamp(pct, 0, 100);
        if (!IsDisposed) _bar.Value = _pct;

        long now = _sw.ElapsedMilliseconds;
        // Speed needs a previous sample, a known input total and some elapsed time. Example: 100
        // MB total, 10% to 20% in 2 s gives 10 MB over 2 s, an instant speed of 5 MB/s.
        if (_lastPct >= 0 && _totalIn > 0 && now > _lastMs)
        {
            double bytesDone = _totalIn * (_pct - _lastPct) / 100.0;
            double seconds = (now - _lastMs) / 1000.0;
            if (bytesDone > 0 && seconds > 0)
            {
                double inst = bytesDone / seconds;
                // The first sample is taken as is; later ones are blended 70% old and 30% new, so
                // a 5 MB/s average meeting a 10 MB/s sample becomes 6.5 MB/s.
                _speed = _speed <= 0 ? inst : _speed * 0.7 + inst * 0.3;
            }
        }
        // The point is recorded even when no speed was computed, so the next call measures only
        // the step since this one.
        _lastPct = _pct;
        _lastMs = now;
    }

    private void RefreshLines()
    {
        if (IsDisposed || _finished) return;
        TimeSpan el = _sw.Elapsed;
        string spd = _speed > 0 ? Human(_speed) + "/s" : "";
        string eta = "";
        if (_totalIn > 0 && _speed > 0 && _pct is >= 0 and < 100)
        {
            // Remaining bytes divided by the smoothed speed: 100 MB total at 20% and 5 MB/s leaves
            // 80 MB, about 16 seconds.
            double remain = _totalIn * (100 - _pct) / 100.0 / _speed;
            // Estimates of a day or more are dropped rather than shown.
            if (remain >= 0 && remain < 86400) eta = "剩余约 " + Time(TimeSpan.FromSeconds(remain));
        }
        _line1.Text = $"{(_pct < 0 ? 0 : _pct)}%"
                     + (spd.Length > 0 ? "    " + spd : "")
                     + (eta.Length > 0 ? "    " + eta : "")
                     + "    已用 " + Time(el);
        _line2.Text = _totalIn > 0 && _outBytes > 0
            ? Human(_totalIn) + "  →  " + Human(_outBytes)
            : "";
    }

    private void TogglePause()
    {
        if (_finished) return;
        // The controller reports the new paused state, and the title and button text follow it;
        // SetTitle only stores the base title while paused.
        _paused = Controller.TogglePause();
        _btnPause.Text = _paused ? "继续" : "暂停";
        _title.ForeColor = _paused ? Theme.Sub : Theme.Text;
        _title.Text = _paused ? "已暂停" : _baseTitle;
    }

    private void Cancel()
    {
        if (_finished) return;
        // Both buttons stay disabled afterwards, so cancelling cannot be undone or sent twice; the
        // form stays open until Finish or its owner closes it.
        _btnCancel.Enabled = false;
        _btnPause.Enabled = false;
        _title.ForeColor = Theme.Text;
        _title.Text = "正在取消...";
        Controller.Cancel();
    }

    /// <summary>Non-modal "show and wait" — the caller blocks until closed, but DoEvents keeps the controller + UI live.</summary>
    public void ShowDialogNonModal(IWin32Window owner)
    {
        using var done = new ManualResetEventSlim(false);
        // The wait loop below ends only when the form is closed; DoEvents keeps both the timer and
        // the buttons running meanwhile.
        FormClosed += (_, _) => done.Set();
        Show(owner);
        while (!done.IsSet)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    public void Finish(string message, bool ok, bool autoClose)
    {
        // Setting _finished makes later timer ticks and the original pause and cancel handlers
        // return at once, so after this the cancel button only closes the form.
        _finished = true;
        _ui.Stop();
        if (IsDisposed) return;
        if (ok) _bar.Value = 100;
        _title.ForeColor = ok ? Theme.Success : Theme.Danger;
        _title.Text = message;
        _btnPause.Enabled = false;
        _btnCancel.Kind = BtnKind.Primary;
        _btnCancel.Text = "关闭";
        _btnCancel.Enabled = true;
        _btnCancel.Click += (_, _) => Close();
        if (autoClose)
        {
            // With autoClose the result stays visible for 1.4 seconds, then the form closes
            // itself.
            var t = new System.Windows.Forms.Timer { Interval = 1400 };
            t.Tick += (_, _) => { t.Stop(); Close(); };
            t.Start();
        }
    }

    private static string Human(double b)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        // Divides by 1024 until below 1024 or at TB: 1536 gives 1.5 KB, 500 stays 500 B with no
        // decimals.
        while (b >= 1024 && i < u.Length - 1) { b /= 1024; i++; }
        if (i == 0) return $"{b:0} {u[i]}";
        return $"{b:0.##} {u[i]}";
    }

    private static string Time(TimeSpan t)
    {
        // Switches to hours at one hour: 3725 seconds shows as 1h02m, 125 seconds as 2m05s.
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}h{t.Minutes:00}m"
            : $"{(int)t.TotalMinutes}m{t.Seconds:00}s";
    }
}
