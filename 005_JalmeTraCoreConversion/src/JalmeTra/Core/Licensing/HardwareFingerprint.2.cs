using System.Management;

namespace JalmeTra.Core.Licensing;

public static partial class HardwareFingerprint
{
    private static string GetCpuId() => QueryFirst("SELECT ProcessorId FROM Win32_Processor", "ProcessorId", null);

    /// <summary>Serial number of the volume that holds the system folder.</summary>
    private static string GetVolumeSerialNumber()
    {
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\', '/') ?? "";
        return QueryFirst("SELECT DeviceID, VolumeSerialNumber FROM Win32_LogicalDisk", "VolumeSerialNumber",
            obj => string.Equals(obj["DeviceID"]?.ToString(), systemDrive, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The first non-empty value of a WMI property, or an empty string where WMI is unavailable.</summary>
    private static string QueryFirst(string query, string property, Func<ManagementBaseObject, bool>? match)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            foreach (var obj in searcher.Get())
            {
                if (match != null && !match(obj))
                    continue;
                var value = obj[property]?.ToString();
                if (!string.IsNullOrEmpty(value))
                    return value;
            }
        }
        catch
        {
            // WMI is missing off Windows or may be refused
        }

        return "";
    }
}
