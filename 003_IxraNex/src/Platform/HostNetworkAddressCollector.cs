using System.Net;
using System.Net.NetworkInformation;

namespace IxraNex.Platform;

public static class HostNetworkAddressCollector
{
    /// <summary>Unicast addresses of interfaces that are up; loopback is left out.</summary>
    public static IReadOnlyList<string> Collect()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => !IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .Distinct()
                .ToList();
        }
        catch
        {
            return [];
        }
    }
}
