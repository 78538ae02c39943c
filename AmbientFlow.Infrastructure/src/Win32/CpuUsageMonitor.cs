using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace AmbientFlow.Infrastructure.Win32;

/// <summary>
/// Misst die CPU-Last des gesamten Systems (kernel32 GetSystemTimes) und den Energiesparmodus
/// (kernel32 GetSystemPowerStatus). Ohne Windows: Last 0, kein Energiesparmodus.
/// </summary>
public sealed class CpuUsageMonitor
{
    private readonly ILogger<CpuUsageMonitor> _logger;
    private ulong _lastIdle;
    private ulong _lastKernel;
    private ulong _lastUser;
    private bool _hasBaseline;
    private bool _unavailableLogged;

    public CpuUsageMonitor(ILogger<CpuUsageMonitor> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// CPU-Last 0..1 seit dem vorigen Aufruf: 1 − ΔIdle / (ΔKernel + ΔUser).
    /// Der erste Aufruf setzt nur die Baseline und liefert 0.
    /// </summary>
    public Task<double> MeasureAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows() || !GetSystemTimes(out var idle, out var kernel, out var user))
        {
            if (!_unavailableLogged)
            {
                _unavailableLogged = true;
                _logger.LogDebug("GetSystemTimes nicht verfügbar (OS: {OS}) — CPU-Last wird als 0 gemeldet.", RuntimeInformation.OSDescription);
            }

            return Task.FromResult(0.0);
        }

        double load = 0.0;
        if (_hasBaseline)
        {
            // Kernel-Zeit enthält die Idle-Zeit.
            ulong total = (kernel - _lastKernel) + (user - _lastUser);
            load = total == 0 ? 0.0 : Math.Clamp(1.0 - (double)(idle - _lastIdle) / total, 0.0, 1.0);
        }

        _lastIdle = idle;
        _lastKernel = kernel;
        _lastUser = user;
        _hasBaseline = true;
        return Task.FromResult(load);
    }

    /// <summary>True, wenn der Windows-Energiesparmodus aktiv ist (SystemStatusFlag == 1).</summary>
    public static bool IsBatterySaverActive() =>
        OperatingSystem.IsWindows() && GetSystemPowerStatus(out var status) && status.SystemStatusFlag == 1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }
}
