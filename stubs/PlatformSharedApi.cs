/*
 * Stand-in for the host's native platform API (Zalbevan.PlatformSharedApi), which ships with the
 * host installation and is not available here. It computes the host id of this machine from its
 * machine id (or, lacking one, its host name) and reads the OS version from the runtime.
 */
namespace Zalbevan.PlatformSharedApi
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public interface INativeMethods
    {
        /// <summary>A stable id of this machine: 64 hexadecimal characters.</summary>
        String GetHostId();

        Version GetOperatingSystemVersion();
    }

    public class NativeMethods : INativeMethods
    {
        public String GetHostId()
        {
            var machineId = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }
                .Where(File.Exists).Select(f => File.ReadAllText(f).Trim()).FirstOrDefault(s => s.Length > 0)
                ?? Environment.MachineName;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineId))).ToLowerInvariant();
        }

        public Version GetOperatingSystemVersion() => Environment.OSVersion.Version;
    }
}
