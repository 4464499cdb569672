/*
 * Runs as a Windows service that keeps a host process alive. OnStart launches a background loop
 * that, about once a second, starts the host executable with "--host" when none is running, first
 * recording crash-style exit codes of the previous host. OnStop sets the stopping flag under the
 * same lock the loop uses, so no new host is launched after stop begins. It then signals the loop,
 * writes "EXIT" to the command file, and waits five seconds before killing the host. With
 * arguments, Main runs the command-line entry point instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

public sealed class SpeedTunService : ServiceBase
{
    // Read when used, so that Main and the command-line tool start before any folder lookup.
    private static string WorkDir => ArkTunNativePaths.WorkDir;
    private static string CodeDir => ArkTunNativePaths.CodeDir;
    private static string HostExecutable => Path.Combine(CodeDir, "ElbeTec.exe");

    /// <summary>
    /// Read and replaced only under hostGate, together with stopping.
    /// </summary>
    private Process hostProc;
    private Thread watchThread;
    private volatile bool stopping;
    private readonly object hostGate = new object();
    private readonly ManualResetEvent stopSignal = new ManualResetEvent(false);
    /// <summary>
    /// Together with lastHostCrashCode, suppresses repeated records of the same crash code.
    /// </summary>
    private DateTime lastHostCrash = DateTime.MinValue;
    private int lastHostCrashCode;

    public SpeedTunService()
    {
        ServiceName = "ElbeTec";
        CanStop = true;
    }

    protected override void OnStart(string[] args)
    {
        // Resets the flag and event so the loop can run again after an earlier stop.
        stopping = false;
        stopSignal.Reset();
        watchThread = new Thread(new ThreadStart(WatchLoop));
        watchThread.IsBackground = true;
        watchThread.Start();
    }

    protected override void OnStop()
    {
        Process host;
        // Once this is set under the lock, StartHost's own check under the lock keeps it from
        // launching another host.
        lock (hostGate) { stopping = true; host = hostProc; }
        stopSignal.Set();
        // Asks the host to exit through its command file before any forced kill.
        try { ArkTunRuntimeIO.Write(WorkDir, Path.Combine(WorkDir, "host.command"), "EXIT", false); } catch { }
        try
        {
            if (host != null && !host.HasExited && !host.WaitForExit(5000)) host.Kill();
        }
        catch { }
        try { if (watchThread != null) watchThread.Join(3000); } catch { }
        lock (hostGate)
        {
            // The reference check keeps this from disposing a process the loop has already taken
            // out and disposed.
            if (host != null && object.ReferenceEquals(hostProc, host))
            {
                hostProc = null;
                host.Dispose();
            }
        }
    }

    private bool LoggingEnabled()
    {
        return ArkTunRuntimeIO.CaptureEnabled(WorkDir);
    }

    private void WatchLoop()
    {
        while (!stopping)
        {
            try
            {
                Process exited = null;
                bool relaunch = false;
                lock (hostGate)
                {
                    if (stopping) break;
                    if (hostProc == null || hostProc.HasExited)
                    {
                        exited = hostProc;
                        hostProc = null;
                        relaunch = true;
                    }
                }
                if (relaunch)
                {
                    if (exited != null)
                    {
                        try
                        {
                            // No crash record during shutdown, since the host is expected to exit
                            // then.
                            if (!stopping) TryRecordHostCrash(exited);
                        }
                        finally { exited.Dispose(); }
                    }
                    StartHost();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    if (LoggingEnabled())
                    {
                        ArkTunRuntimeIO.Write(WorkDir, Path.Combine(WorkDir, "host.launch.log"),
                            "service-restart-failed:" + ArkTunHostImplementation.NativeLogSanitizer.Clean(ex.Message) + Environment.NewLine, true);
                    }
                }
                catch { }
            }

            // Returns true as soon as OnStop signals, ending the loop at once instead of after the
            // one-second wait.
            if (stopSignal.WaitOne(1000)) break;
        }
    }

    /// <summary>
    /// Matches a fixed list of Windows exception status values; any other code, including zero,
    /// counts as a normal exit.
    /// </summary>
    internal static bool IsHostCrashExit(int exitCode)
    {
        uint code = unchecked((uint)exitCode);
        return code == 0x80000003u || code == 0x80000004u || code == 0xC0000005u || code == 0xC0000006u ||
               code == 0xC000001Du || code == 0xC0000094u || code == 0xC00000FDu || code == 0xC0000374u ||
               code == 0xC0000409u || code == 0xC0000602u || code == 0xE0434352u || code == 0xE06D7363u;
    }

    private void TryRecordHostCrash(Process host)
    {
        if (!ArkTunRuntimeIO.RequiresLogGrant) return;
        try
        {
            int exitCode = host.ExitCode;
            if (!IsHostCrashExit(exitCode)) return;
            DateTime now = DateTime.UtcNow;
            // The same code within one minute is skipped: a crash recorded at 12:00:00 suppresses
            // the same code at 12:00:40 but not at 12:01:05, and a different code is recorded at
            // once. The now >= check keeps a clock moved backwards from suppressing records.
            if (exitCode == lastHostCrashCode && now >= lastHostCrash && now - lastHostCrash < TimeSpan.FromMinutes(1)) return;
            ArkTunRuntimeIO.WriteHostCrash(now, unchecked((uint)exitCode));
            lastHostCrash = now;
            lastHostCrashCode = exitCode;
        }
        catch { }
    }

    private void StartHost()
    {
        int pid;
        lock (hostGate)
        {
            // With no executable nothing starts, and the loop tries again on its next pass.
            if (stopping || !File.Exists(HostExecutable)) return;
            var psi = new ProcessStartInfo();
            psi.FileName = HostExecutable;
            psi.Arguments = "--host";
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.WorkingDirectory = CodeDir;
            hostProc = Process.Start(psi);
            // A null result logs pid 0 and leaves hostProc null, so the next pass retries.
            pid = hostProc == null ? 0 : hostProc.Id;
        }
        try
        {
            if (LoggingEnabled())
            {
                ArkTunRuntimeIO.Write(WorkDir, Path.Combine(WorkDir, "host.launch.log"),
                    "service-host-started:" + pid + Environment.NewLine, true);
            }
        }
        catch { }
    }

    public static int Main(string[] args)
    {
        if (args.Length > 0) return ArkTunNativeEntryPoint.Run(args);
        ServiceBase.Run(new SpeedTunService());
        return 0;
    }
}
