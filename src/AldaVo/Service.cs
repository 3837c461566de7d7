/*
 * Runs as a Windows service that starts an executable from its own install folder, keeps it
 * running and appends its console output to a log file. A timer checks every ten seconds and
 * relaunches the child if it is missing or has exited, unless a stop is under way. One lock guards
 * the child handle, the stopping flag and each log write, so relaunch, shutdown and logging do not
 * interleave.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Timers;

public class AldaVo : ServiceBase
{
    private Process child;
    private readonly object gate = new object();
    private Timer monitor;
    private bool stopping;

    public AldaVo()
    {
        ServiceName = "GalnoRiaServer";
        CanStop = true;
        AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
        // Launch runs before the timer exists, so if it throws, OnStart fails and no timer is ever
        // created.
        lock (gate) { stopping = false; Launch(); }
        monitor = new Timer(10000);
        monitor.Elapsed += delegate
        {
            lock (gate)
            {
                // OnStop sets stopping under the same lock, so a tick that races with shutdown
                // cannot relaunch the child.
                if (!stopping && (child == null || child.HasExited))
                {
                    Launch();
                }
            }
        };
        monitor.Start();
    }

    private void Launch()
    {
        // Releases the previous process handle before the field is replaced.
        if (child != null) child.Dispose();
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(dir, "GalnoRiaServer.exe"));
        info.WorkingDirectory = dir;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        // Both streams are redirected so the asynchronous reads below can pass each line to Log.
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        child = new Process();
        child.StartInfo = info;
        child.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { Log(e.Data); };
        child.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { Log(e.Data); };
        // On a failed start the field is cleared, so the next timer tick sees null and tries
        // again.
        try { child.Start(); }
        catch { child.Dispose(); child = null; throw; }
        child.BeginOutputReadLine();
        child.BeginErrorReadLine();
    }

    private void Log(string line)
    {
        // A null line marks the end of a stream when the child exits, and empty lines are dropped
        // too.
        if (string.IsNullOrEmpty(line)) return;
        try
        {
            lock (gate)
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalnoRia");
                Directory.CreateDirectory(folder);
                string log = Path.Combine(folder, "service.log");
                // Once the file passes 5 MiB (5,242,880 bytes) it is deleted, and the append below
                // starts a fresh file.
                if (File.Exists(log) && new FileInfo(log).Length > 5 * 1024 * 1024)
                {
                    File.Delete(log);
                }
                File.AppendAllText(log, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            }
        }
        catch { }
    }
    
    protected override void OnStop()
    {
        if (monitor != null) { monitor.Stop(); monitor.Dispose(); }
        Process running;
        // The child is detached under the lock and killed outside it, so a pending tick sees
        // stopping and does nothing.
        lock (gate) { stopping = true; running = child; child = null; }
        if (running != null)
        {
            try
            {
                if (!running.HasExited)
                {
                    running.Kill();
                    // Waits at most five seconds, and errors from a process that has already
                    // exited are swallowed.
                    running.WaitForExit(5000);
                }
            }
            catch { }
            running.Dispose();
        }
    }

    public static void Main()
    {
        ServiceBase.Run(new AldaVo());
    }
}
