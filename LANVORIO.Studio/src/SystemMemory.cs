/*
 * Reports the share of physical memory in use, from 0 to 1. It tries the Windows memory status
 * call first, then /proc/meminfo, and falls back to the runtime's GC memory figures when neither
 * gives an answer.
 */
using System.Runtime.InteropServices;

namespace LANVORIO.Studio;

/// <summary>The machine's physical memory in use, read fresh on each call.</summary>
internal static class SystemMemory
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        /// <summary>
        /// The fields follow the MEMORYSTATUSEX layout in order, with the size field first.
        /// </summary>
        public uint Length, MemoryLoad;
        public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    /// <summary>Share of physical memory in use, 0..1.</summary>
    public static double Load()
    {
        if (OperatingSystem.IsWindows())
        {
            // The call needs Length set to the struct's size before it will fill the rest.
            MemoryStatus status = new() { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            if (GlobalMemoryStatusEx(ref status))
                return 1 - (double)status.AvailablePhysical / status.TotalPhysical;
        }
        else if (File.Exists("/proc/meminfo"))
        {
            // Lines such as "MemAvailable:   123456 kB".
            Dictionary<string, double> values = File.ReadLines("/proc/meminfo")
                .Select(line => line.Split(':', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0], parts => double.Parse(parts[1].Trim().Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture));
            // Both values are in kB, so the unit cancels in the ratio. A missing key or a zero
            // total goes on to the fallback.
            if (values.TryGetValue("MemTotal", out double total) && values.TryGetValue("MemAvailable", out double available) && total > 0)
                return 1 - available / total;
        }
        GCMemoryInfo info = GC.GetGCMemoryInfo();
        // Gives 0 when the runtime reports no available total, which avoids a division by zero.
        return info.TotalAvailableMemoryBytes > 0 ? (double)info.MemoryLoadBytes / info.TotalAvailableMemoryBytes : 0;
    }
}
