using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LanbeVik.Shared.Services.Ib;

/// <summary>
/// Ensures IBKR Gateway (or TWS) is listening before connecting. Optionally starts Gateway when configured.
/// </summary>
public static class IbGatewayLauncher
{
    /// <summary>
    /// Upper bound for a single port probe; EnsureGatewayRunning may run up to about sixty of
    /// these.
    /// </summary>
    private const int PortCheckTimeoutMs = 2000;

    /// <summary>Returns true if something is listening on host:port.</summary>
    [SupportedOSPlatform("windows")]
    [SupportedOSPlatform("linux")]
    [SupportedOSPlatform("macos")]
    public static bool IsGatewayListening(string host, int port)
    {
        LogTool.LogMethodEntry();
        try
        {
            // Disposing the client at the end of the block closes any connection the probe opened.
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(host, port);
            var delayTask = Task.Delay(PortCheckTimeoutMs);
            // Index 0 means the connect task finished first; it must also have succeeded, since a
            // refused connection completes faulted.
            if (Task.WaitAny(connectTask, delayTask) == 0 && connectTask.IsCompletedSuccessfully)
                return true;
            // On timeout the connect task is left running; the disposal above ends it.
            return false;
        }
        catch
        {
            // Bad host names or socket errors count as not listening instead of being thrown to
            // the caller.
            return false;
        }
    }

    /// <summary>
    /// If Gateway is not listening, tries to start it (when path is configured or default path).
    /// Returns true if Gateway is listening after the check (or start attempt).
    /// </summary>
    [SupportedOSPlatform("windows")]
    [SupportedOSPlatform("linux")]
    [SupportedOSPlatform("macos")]
    public static bool EnsureGatewayRunning()
    {
        LogTool.LogMethodEntry();
        // The host and port come from Config; IsGatewayListening itself takes any host and port.
        if (IsGatewayListening(Config.IbGatewayHost, Config.IbGatewayPort))
        {
            LogTool.WriteLog("IB Gateway: already running.");
            return true;
        }

        LogTool.WriteLog("IB Gateway: not detected. Attempting to start...");
        // On other platforms no launch is tried, but the wait loop still runs so a Gateway started
        // by hand can be picked up.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !TryStartGateway())
        {
            LogTool.WriteLog("IB Gateway: could not start (path not set or process failed). Please start it manually.");
            return false;
        }

        // Blocks the calling thread for up to 90 seconds; TryStartGateway is the non-blocking
        // alternative.
        var deadline = DateTime.UtcNow.AddSeconds(Config.IbGatewayStartTimeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            if (IsGatewayListening(Config.IbGatewayHost, Config.IbGatewayPort))
            {
                LogTool.WriteLog("IB Gateway: started and listening.");
                return true;
            }
            // Each round is one probe of up to 2 s plus a 1.5 s sleep, so roughly 26 to 60 probes
            // fit in the 90 s window.
            Thread.Sleep(1500);
        }

        // Reached when the port never answered before the deadline.
        LogTool.WriteLog($"IB Gateway: did not become available within {Config.IbGatewayStartTimeoutSeconds}s.");
        return false;
    }

    /// <summary>
    /// Starts IB Gateway without blocking until the port is reachable (fire-and-forget launch).
    /// Use from UI so the app does not hang while Gateway is still starting.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool TryStartGateway()
    {
        LogTool.LogMethodEntry();

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return false;

        // The configured path is tried before any default location, so it takes priority.
        var pathsToTry = new List<string>();
        if (!string.IsNullOrWhiteSpace(Config.IbGatewayPath))
            pathsToTry.Add(Config.IbGatewayPath.Trim());
        pathsToTry.AddRange(GetDefaultGatewayPaths());

        foreach (var path in pathsToTry)
        {
            // Missing or blank entries are skipped so one bad path does not stop the search.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                continue;
            try
            {
                var workDir = Path.GetDirectoryName(path);
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    WorkingDirectory = workDir ?? "",
                    UseShellExecute = true,
                    CreateNoWindow = false
                };
                System.Diagnostics.Process.Start(psi);
                LogTool.WriteLog("IB Gateway: launched '" + path + "'.");
                // Returns true once the process starts, not once the port is listening.
                return true;
            }
            catch (Exception ex)
            {
                // A failed launch is logged and the next candidate is tried.
                LogTool.WriteLog("IB Gateway: failed to start '" + path + "': " + ex.Message);
            }
        }

        // False when no candidate exists or every launch threw.
        return false;
    }

    /// <summary>Use only in Windows-only paths (TryStartGateway).</summary>
    private static IEnumerable<string> GetDefaultGatewayPaths()
    {
        // Yields lazily, so directories are only scanned as far as TryStartGateway needs.
        LogTool.LogMethodEntry();
        // IB Gateway stable: C:\Users\<User>\Jts\ibgateway\<version>\run.bat or run.cmd
        var roots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Jts"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IB Gateway"),
            @"C:\Jts"
        };
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            var ibgateway = Path.Combine(root, "ibgateway");
            if (Directory.Exists(ibgateway))
            {
                var versionDirs = Directory.GetDirectories(ibgateway);
                // Descending ordinal order only ranks versions correctly when the folder names
                // sort that way as text; for example "10.30" comes before "10.19".
                Array.Sort(versionDirs, (a, b) => string.CompareOrdinal(b, a)); // newest version first
                foreach (var vDir in versionDirs)
                {
                    var runBat = Path.Combine(vDir, "run.bat");
                    var runCmd = Path.Combine(vDir, "run.cmd");
                    // When a folder holds both scripts, run.bat is yielded first.
                    if (File.Exists(runBat))
                        yield return runBat;
                    if (File.Exists(runCmd))
                        yield return runCmd;
                }
            }
        }
        // Installer-based install (e.g. Program Files)
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // On 32-bit processes this can equal programFiles, so the same exe may be yielded twice;
        // the first launch returns before the repeat is reached.
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        foreach (var dir in new[] { programFiles, programFilesX86 })
        {
            var path = Path.Combine(dir, "IB Gateway");
            if (!Directory.Exists(path)) continue;
            var exe = Path.Combine(path, "ibgateway.exe");
            if (File.Exists(exe))
                yield return exe;
            var runBat = Path.Combine(path, "run.bat");
            if (File.Exists(runBat))
                yield return runBat;
        }
    }
}
