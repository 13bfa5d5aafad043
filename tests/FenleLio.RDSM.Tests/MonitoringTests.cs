/*
 * Runs MonitoringService against stub computers. It checks how one refresh fills a ComputerInfo
 * with metrics, drain mode and session counts, how quser rows become sessions, and how client
 * names and addresses are attached. A computer that cannot be reached is expected to come back
 * offline with no sessions. ServiceTests covers running external commands with a timeout, loading
 * settings with defaults, and creating the certificate once.
 */
using FenleLio.RDSM.DataCollector.Services;
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.Tests;

public class MonitoringTests
{
    [Fact]
    public async Task ARefreshReadsTheMetricsAndDrainModeAndFallsBackWhereCountersAreMissing()
    {
        Farm.Make("127.0.0.61");
        var fallbackFolder = Farm.Make("127.0.0.62", from: "127.0.0.2");
        var perf     = new ComputerInfo { Name = "127.0.0.61" };
        var fallback = new ComputerInfo { Name = "127.0.0.62" };
        var offline  = new ComputerInfo { Name = "no-such-rds.invalid" };
        // The three refreshes run in parallel, and none of them throws, including the one for the
        // unreachable .invalid name.
        await Task.WhenAll(new[] { perf, fallback, offline }.Select(MonitoringService.RefreshComputerAsync));

        // Performance-counter readings, with logons enabled and no draining, and 3 sessions split
        // into one active, one idle and one disconnected.
        Assert.Equal((37.0, 62.5, 2.0, 1.0, true, false, 3, 1, 1, 1),
            (perf.CpuPercent, perf.MemoryPercent, perf.DiskReadMBs, perf.DiskWriteMBs, perf.LogonEnabled, perf.DrainMode,
             perf.SessionCount, perf.ActiveCount, perf.IdleCount, perf.DisconnectedCount));
        // The fallback computer has logons disabled and reports drain mode.
        Assert.Equal((15.0, 75.0, 0.5, 8.0, false, true),
            (fallback.CpuPercent, fallback.MemoryPercent, fallback.DiskReadMBs, fallback.MemoryTotalGB, fallback.LogonEnabled, fallback.DrainMode));
        Assert.True(fallback.UptimeHours > 24);

        // Changing the stub's Win32_Processor data to 80 shows that the fallback CPU is read from
        // this file on each refresh.
        File.WriteAllText(Path.Combine(fallbackFolder, "wmi", "Win32_Processor.json"), """[{ "LoadPercentage": 80 }]""");
        await MonitoringService.RefreshComputerAsync(fallback);
        Assert.Equal(80.0, fallback.CpuPercent);
        Assert.Equal((ComputerStatus.Offline, 0), (offline.Status, offline.SessionCount));
    }

    [Fact]
    public async Task QuserRowsBecomeSessionsByState()
    {
        var folder = Farm.Make("127.0.0.63");
        // Each row is session id|user|session name|state|idle time|logon time.
        File.WriteAllLines(Path.Combine(folder, "sessions"), [
            "2|alice|rdp-tcp#1|Active|.|12/14/2026 8:00 AM",
            "3|bob|rdp-tcp#2|Active|1:05|12/14/2026 8:30 AM",
            "4|carol||Disc|2d|12/13/2026 7:15 AM",
            "5|dave|rdp-tcp#3|Active|1+02:03|12/13/2026 6:00 AM",
            "65536|listener|rdp-tcp|Listen|.|"]);

        var sessions = await MonitoringService.GetSessionsAsync("127.0.0.63");
        // An idle time of "." means none and keeps the session Active. Any idle time turns Active
        // into Idle, shown as "1h 5m" for 1:05 and only "1d" for 1+02:03. "Disc" maps to
        // Disconnected, and the listener row with id 65536 is dropped.
        Assert.Equal([
            ("alice", "rdp-tcp#1", 2, SessionState.Active, ""),
            ("bob", "rdp-tcp#2", 3, SessionState.Idle, "1h 5m"),
            ("carol", "", 4, SessionState.Disconnected, "2d"),
            ("dave", "rdp-tcp#3", 5, SessionState.Idle, "1d")],
            sessions.Select(s => (s.Username, s.SessionName, s.SessionId, s.State, s.IdleTime)));
        // The logon time is reformatted in the current culture's "g" pattern.
        Assert.Equal(new DateTime(2026, 12, 14, 8, 0, 0).ToString("g"), sessions[0].LogonTime);
        Assert.Empty(await MonitoringService.GetSessionsAsync("no-such-rds"));
    }

    [Fact]
    public async Task EveryComputerOfAPassGetsItsSessionsCpuAndMemory()
    {
        Farm.Make("127.0.0.64");
        Farm.Make("127.0.0.65");
        var computers = new[] { new ComputerInfo { Name = "127.0.0.64" }, new ComputerInfo { Name = "127.0.0.65" } };
        // Each refresh returns that computer's sessions, which are flattened here in computer
        // order.
        var sessions  = (await Task.WhenAll(computers.Select(MonitoringService.RefreshComputerAsync))).SelectMany(s => s);

        // Every session carries its computer's name and the stub's memory figures, with a CPU of
        // 0.
        Assert.Equal([("127.0.0.64", 300.0, 0.0), ("127.0.0.64", 390.0, 0.0), ("127.0.0.64", 80.0, 0.0),
                      ("127.0.0.65", 300.0, 0.0), ("127.0.0.65", 390.0, 0.0), ("127.0.0.65", 80.0, 0.0)],
            sessions.Select(s => (s.ComputerName, s.MemoryMB, s.CpuPercent)));
    }

    [Fact]
    public async Task SessionsCarryTheirClientNameAndAddress()
    {
        var folder = Farm.Make("127.0.0.66");
        // Each row is session id|client name|client address.
        File.WriteAllLines(Path.Combine(folder, "clients"), ["2|ALICE-PC|203.0.113.21", "3|BOB-LAPTOP|not-an-address"]);

        var sessions = await MonitoringService.RefreshComputerAsync(new ComputerInfo { Name = "127.0.0.66" });
        // An address that does not parse is blanked while the client name is kept. The third
        // session has no row, so it gets empty strings.
        Assert.Equal([("ALICE-PC", "203.0.113.21"), ("BOB-LAPTOP", ""), ("", "")],
            sessions.Select(s => (s.ClientName, s.ClientAddress)));
    }
}

/// <summary>
/// Static service helpers: running an external command, loading settings from the data folder, and
/// getting the certificate.
/// </summary>
public class ServiceTests
{
    [Fact]
    public async Task ACommandGivesItsOutputErrorAndExitCodeAndOneThatOutlastsItsTimeoutIsKilled()
    {
        // The command's stdout, stderr and exit code come back as one tuple.
        Assert.Equal(("out\n", "err\n", 3),
            await PowerShellService.RunCommandAsync("sh", "-c \"echo out; echo err >&2; exit 3\"", 5000));

        var started = DateTime.UtcNow;
        // A 300 ms timeout on a 30-second sleep kills the process. The exit code is -1, the error
        // mentions the timeout, and the call returns well within 10 seconds.
        var (_, error, exitCode) = await PowerShellService.RunCommandAsync("sleep", "30", 300);
        Assert.Equal(-1, exitCode);
        Assert.Contains("timed out", error);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void SettingsAreReadFromTheDataFolderWithDefaultsForWhatTheFileLacks()
    {
        // The settings file lives in the shared data folder, so its contents are saved here and
        // put back in the finally block.
        var saved = File.Exists(DatabaseService.SettingsPath) ? File.ReadAllText(DatabaseService.SettingsPath) : null;
        Directory.CreateDirectory(DatabaseService.DataFolder);
        try
        {
            File.Delete(DatabaseService.SettingsPath);
            var defaults = DatabaseService.LoadSettingsFromDefaultCfg();
            Assert.Equal((8080, false, true), (defaults.HttpPort, defaults.UseHttps, defaults.AutoStart));

            // Property names match regardless of case ("useHttps"). HttpsPort is absent from the
            // file, so it takes its default of 8443.
            File.WriteAllText(DatabaseService.SettingsPath, """{ "useHttps": true, "RefreshIntervalSeconds": 60 }""");
            var settings = TestDb.Create().LoadSettings();
            Assert.Equal((true, 60, 8443), (settings.UseHttps, settings.RefreshIntervalSeconds, settings.HttpsPort));
        }
        finally
        {
            if (saved is null) File.Delete(DatabaseService.SettingsPath);
            else File.WriteAllText(DatabaseService.SettingsPath, saved);
        }
    }

    [Fact]
    public void TheCertificateIsCreatedOnceWithItsKeyAndThenReused()
    {
        // The second call loads the certificate the first call created, private key included, and
        // its thumbprint also matches GetThumbprint.
        using var created = CertificateService.GetOrCreate();
        using var loaded  = CertificateService.GetOrCreate();

        Assert.True(loaded.HasPrivateKey);
        Assert.Equal((created.Thumbprint, created.Thumbprint), (loaded.Thumbprint, CertificateService.GetThumbprint()));
    }
}
