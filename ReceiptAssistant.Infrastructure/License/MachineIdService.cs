/*
 * Derives a 16-hex-character machine identifier from the hardware UUID, or from the machine name
 * plus a MAC address when no usable UUID exists.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Management;

namespace ReceiptAssistant.Infrastructure.License;

public static class MachineIdService
{
    /// <summary>
    /// 获取机器 ID：优先 BIOS UUID，回退 MAC 地址组合
    /// </summary>
    public static string GetMachineId()
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (ManagementObject obj in s.Get())
            {
                string? uuid = obj["UUID"]?.ToString()?.Trim();
                // Empty UUIDs and the one excluded all-F value are skipped. Any WMI failure is
                // swallowed and falls through to the MAC path.
                if (!string.IsNullOrEmpty(uuid) && uuid != "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                    return HashTo16(uuid);
            }
        }
        catch { }

        // Takes the first interface that is up and not loopback. If there is none, "UNKNOWN" is
        // used, so the ID then depends only on the machine name.
        var mac = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetPhysicalAddress().ToString())
            .FirstOrDefault() ?? "UNKNOWN";

        var input = Environment.MachineName + mac;
        return HashTo16(input);
    }

    /// <summary>
    /// Keeps the first 16 uppercase hex characters, which are the first 8 bytes of the MD5 digest.
    /// </summary>
    private static string HashTo16(string input)
    {
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes)[..16];
    }
}
