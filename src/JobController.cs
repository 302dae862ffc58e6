/*
 * Holds the process of one job and lets the UI suspend, resume or kill it, and volatile flags let
 * other threads read what was requested.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZipClean;

/// <summary>一次压缩/解压任务的状态与外部控制 (暂停/取消)。</summary>
public sealed class JobController
{
    public Process? Process { get; set; }
    public volatile bool CancelRequested;
    public volatile bool PauseRequested;

    [DllImport("ntdll.dll")] static extern int NtSuspendProcess(IntPtr h);
    [DllImport("ntdll.dll")] static extern int NtResumeProcess(IntPtr h);

    public bool CanControl => Process is { HasExited: false };

    /// <summary>挂起/继续任务进程。返回是否处于暂停。</summary>
    public bool TogglePause()
    {
        var p = Process;
        // With no live process, the flag is returned unchanged.
        if (p == null || p.HasExited) return PauseRequested;
        try
        {
            if (!PauseRequested) { NtSuspendProcess(p.Handle); PauseRequested = true; }
            else { NtResumeProcess(p.Handle); PauseRequested = false; }
        }
        catch { }
        // If a call throws, the flag keeps its earlier value.
        return PauseRequested;
    }

    public void Cancel()
    {
        CancelRequested = true;
        // Child processes are killed too, and the flag is set first so it holds even if killing
        // fails.
        try { if (Process is { HasExited: false }) Process.Kill(entireProcessTree: true); } catch { }
    }
}
