/*
 * Picks one primary process per mode and user by atomically creating a lock file in the temp
 * folder, while the other processes hand their paths over a named pipe and exit. Collect
 * alternates between sending and claiming, then starts a background Serve thread that accepts
 * connections and feeds every line to Arrive. Arrive adds the path to the current batch while
 * collecting, or queues it as late afterwards. Collect returns the merged batch once arrivals go
 * quiet, and DrainLate later takes the late paths. Gate guards the batch, the collecting and
 * retired flags and the current server instance.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;

namespace ZipClean;

/// <summary>
/// 资源管理器对多选的每一项各起一个进程。同一模式第一个起来的当主进程: 占住锁文件, 开命名管道,
/// 短暂收集其它进程递过来的路径后合成一个请求; 其余进程把路径递给它就退出。
/// Mono 下命名 Mutex 不跨进程、同名管道服务端可重复创建, 所以选主靠原子建锁文件, 有没有主进程靠连一下管道。
/// </summary>
public static class SingleInstance
{
    /// <summary>Collect 返回之后才到的路径 (在管道线程上触发)。</summary>
    public static event Action<string>? LateArrival;

    private static readonly object Gate = new();
    private static readonly List<string> Gathered = new();
    private static readonly ConcurrentQueue<string> Late = new();
    private static readonly SemaphoreSlim LateSignal = new(0);
    /// <summary>
    /// True only inside Collect's gathering window; Arrive reads it under Gate to choose between
    /// the batch and the late queue.
    /// </summary>
    private static bool _collecting;
    private static DateTime _lastArrival;
    private static FileStream? _lock;
    private static NamedPipeServerStream? _server;
    private static bool _retired;
    private static Thread? _serving;
    private static int _reading;   // 已连上、还没读完的连接

    // 这些模式开了窗口就不再读迟到的路径: 收集完就让出锁和管道, 之后再起的进程自己开窗口
    private static readonly CliMode[] NoLatePaths = { CliMode.Open, CliMode.ExtractTo, CliMode.OfferDefault };

    /// <summary>主进程返回合并后的请求; 已交给主进程的返回 null。</summary>
    public static CliRequest? Collect(CliRequest req)
    {
        // The same name serves as pipe name and lock file name, so different modes or users never
        // share a primary.
        string name = "7eZip-" + req.Mode + "-" + Environment.UserName;
        string lockPath = Path.Combine(Path.GetTempPath(), name + ".lock");
        var giveUp = DateTime.UtcNow.AddSeconds(8);
        while (true)
        {
            // Sending comes first: when a primary is listening, the paths are handed over and the
            // null result tells the caller to exit.
            if (TrySend(name, req.Paths)) return null;
            // A failed claim may just have deleted a stale lock, so the next round, 60 ms later,
            // can win it.
            if (TryClaim(lockPath)) break;
            // 主进程一直连不上 (卡死/已退出未清锁): 自己干, 不丢任务
            if (DateTime.UtcNow > giveUp) return req;
            Thread.Sleep(60);
        }

        // Set before Serve starts so the very first arrival joins the batch; the quiet timer
        // starts now, not at the first arrival.
        lock (Gate) { _collecting = true; _lastArrival = DateTime.UtcNow; }
        (_serving = new Thread(() => Serve(name)) { IsBackground = true }).Start();
        // 收集: 最后一个到达后安静 800 ms 即结束, 最多 3 s
        var start = DateTime.UtcNow;
        while (true)
        {
            Thread.Sleep(50);
            lock (Gate)
            {
                var now = DateTime.UtcNow;
                // Arrivals at 0, 300 and 700 ms end the window near 1500 ms; arrivals every 500 ms
                // keep it open until the 3 s cap.
                if ((now - _lastArrival).TotalMilliseconds >= 800 || (now - start).TotalSeconds >= 3)
                {
                    _collecting = false;
                    // Retire takes Gate again, which works because Monitor locks are reentrant on
                    // the same thread.
                    if (NoLatePaths.Contains(req.Mode)) Retire();
                    // This process's own paths come first; a duplicate that differs only in case
                    // is dropped and the first spelling kept.
                    var all = req.Paths.Concat(Gathered).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    return new CliRequest { Mode = req.Mode, Paths = all };
                }
            }
        }
    }

    /// <summary>
    /// 等最多 ms 毫秒, 取走迟到的路径; 没有就是空表。stop: 没等到就此停收 (停管道放锁), 之后再起的进程自己干;
    /// 停下前已连上的连接读完, 它们递来的路径一并取走。
    /// </summary>
    public static List<string> DrainLate(int ms, bool stop = false)
    {
        var res = new List<string>();
        // LateSignal is released once per late path, so a successful wait means at least one is
        // queued.
        if (!LateSignal.Wait(ms))
        {
            if (!stop) return res;
            Retire();
            // After retiring, Serve exits at its next check; the spin below waits for connections
            // accepted before that to finish reading.
            _serving?.Join(2000);
            while (Volatile.Read(ref _reading) > 0) Thread.Sleep(20);
        }
        else
        {
            // 同一批的其它路径通常紧跟着到, 稍等一下一起拿
            Thread.Sleep(150);
            // Drops the leftover signal counts, since the queue is emptied below; otherwise the
            // next call would return at once with nothing.
            while (LateSignal.Wait(0)) { }
        }
        while (Late.TryDequeue(out var p)) res.Add(p);
        return res;
    }

    private static bool TrySend(string name, List<string> paths)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", name, PipeDirection.Out);
            // Throws when no server answers within 200 ms; the catch turns that into false so the
            // caller tries to claim.
            c.Connect(200);
            using var w = new StreamWriter(c, new System.Text.UTF8Encoding(false));
            foreach (var p in paths) w.WriteLine(p);
            w.Flush();
            return true;
        }
        catch { return false; }
    }

    /// <summary>原子地建锁文件 (写入自己的 PID); 锁主已不在时清掉重来。</summary>
    private static bool TryClaim(string lockPath)
    {
        try
        {
            // CreateNew throws IOException when the file already exists, which makes the claim
            // atomic; the share flags let other processes read the PID and delete a stale lock.
            var fs = new FileStream(lockPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete, 64, FileOptions.DeleteOnClose);
            var pid = System.Text.Encoding.ASCII.GetBytes(Process.GetCurrentProcess().Id.ToString());
            fs.Write(pid, 0, pid.Length);
            fs.Flush();
            _lock = fs;
            // DeleteOnClose 关掉就删了锁文件; 再按名删可能删到下一个主进程的锁
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { _lock?.Dispose(); } catch { } };
            return true;
        }
        catch (IOException)
        {
            try
            {
                string text = File.ReadAllText(lockPath).Trim();
                bool alive;
                // A PID that cannot be found or has exited counts as dead, so its lock is stale.
                if (int.TryParse(text, out int pid))
                {
                    try { alive = !Process.GetProcessById(pid).HasExited; } catch { alive = false; }
                }
                else alive = DateTime.UtcNow - File.GetLastWriteTimeUtc(lockPath) < TimeSpan.FromSeconds(5); // 刚建还没写 PID
                // The call still returns false; the caller's next round first tries to send, then
                // claims the now free name.
                if (!alive) File.Delete(lockPath);
            }
            catch { }
            return false;
        }
        catch { return false; }
    }

    /// <summary>先停管道再放锁: 新进程连不上也抢不到锁时会等着重试。</summary>
    private static void Retire()
    {
        // Serve checks _retired under Gate before creating any instance, and its catch returns
        // once the flag is set.
        lock (Gate) { _retired = true; try { _server?.Dispose(); } catch { } }
        try { _lock?.Dispose(); _lock = null; } catch { }
    }

    private static void Serve(string name)
    {
        NamedPipeServerStream? next = null;
        while (true)
        {
            NamedPipeServerStream server;
            try
            {
                // Reuses the instance opened right after the previous connection when there is
                // one; the instance limit allows several at a time.
                lock (Gate) { if (_retired) return; _server = server = next ?? new NamedPipeServerStream(name, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances); next = null; }
                server.WaitForConnection();
                // Counted before the reader task exists, so DrainLate's wait also covers a
                // connection still waiting to be scheduled.
                Interlocked.Increment(ref _reading);
            }
            catch { if (_retired) return; Thread.Sleep(100); continue; }
            // 先开下一个实例再把连上的交给读线程: Mono 下最后一个实例关掉监听就关了, 排队的连接会丢
            try { lock (Gate) if (!_retired) _server = next = new NamedPipeServerStream(name, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances); } catch { }
            // Reading runs on the thread pool so this loop returns to waiting at once; each
            // non-blank, trimmed line is one path.
            Task.Run(() =>
            {
                try
                {
                    using (server)
                    using (var r = new StreamReader(server, System.Text.Encoding.UTF8))
                    {
                        string? line;
                        while ((line = r.ReadLine()) != null)
                            if (line.Trim().Length > 0) Arrive(line.Trim());
                    }
                }
                catch { }
                finally { Interlocked.Decrement(ref _reading); }
            });
        }
    }

    private static void Arrive(string path)
    {
        lock (Gate)
        {
            // An arrival during collection also restarts the 800 ms quiet timer.
            if (_collecting) { Gathered.Add(path); _lastArrival = DateTime.UtcNow; return; }
        }
        Late.Enqueue(path);
        LateSignal.Release();
        // Runs on a reader thread; exceptions from handlers are swallowed so reading goes on.
        try { LateArrival?.Invoke(path); } catch { }
    }
}
