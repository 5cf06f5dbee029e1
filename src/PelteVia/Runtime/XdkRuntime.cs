using System.Security.Cryptography;
using System.Text;

namespace PelteVia.Runtime;

/// <summary>
/// Facts about the running program and the machine it runs on.
/// </summary>
public static class XdkRuntime
{
    public static bool IsDebugBuild =>
#if DEBUG
        true;
#else
        false;
#endif

    /// <summary>
    /// A GUID that stays the same for this machine: taken from the operating system's machine
    /// identifier where there is one, else from the machine's name.
    /// </summary>
    public static Guid GetHardwareId()
    {
        string? machineId = null;
        if (OperatingSystem.IsWindows())
            machineId = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        else
            foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } id)
                {
                    machineId = id;
                    break;
                }

        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(machineId ?? Environment.MachineName)));
    }
}
