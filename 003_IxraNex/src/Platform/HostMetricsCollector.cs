using IxraNex.Configuration;

namespace IxraNex.Platform;

public sealed class HostMetricsPayload
{
    public string Host { get; set; } = "";
    public int LogicalProcessors { get; set; }
    public long TotalMemoryBytes { get; set; }
    public long UptimeSec { get; set; }
    public List<DriveMetrics> Drives { get; set; } = [];
    public string CollectedAtUtc { get; set; } = "";
}

public sealed class DriveMetrics
{
    public string Name { get; set; } = "";
    public string DriveType { get; set; } = "";
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
}

public static class HostMetricsCollector
{
    /// <summary>Fixed drives always; network drives only with IncludeNetworkDrives.</summary>
    public static HostMetricsPayload Collect(AgentOptions options)
    {
        var drives = new List<DriveMetrics>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady
                    || !(drive.DriveType == DriveType.Fixed || (options.IncludeNetworkDrives && drive.DriveType == DriveType.Network)))
                {
                    continue;
                }

                drives.Add(new DriveMetrics
                {
                    Name = drive.Name,
                    DriveType = drive.DriveType.ToString(),
                    TotalBytes = drive.TotalSize,
                    FreeBytes = drive.AvailableFreeSpace,
                });
            }
            catch
            {
                // A drive that cannot be read is left out.
            }
        }

        return new HostMetricsPayload
        {
            Host = Environment.MachineName,
            LogicalProcessors = Environment.ProcessorCount,
            TotalMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            UptimeSec = Environment.TickCount64 / 1000,
            Drives = drives,
            CollectedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        };
    }
}
