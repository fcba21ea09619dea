using System.Security;
using Dravodex.Core.Agent;
using Microsoft.Win32;

namespace Dravodex.Windows.Platform;

/// <summary>This computer as Windows identifies it.</summary>
public sealed class WindowsMachineIdentity : IMachineIdentity
{
    /// <summary>Windows' MachineGuid; null when it can't be read.</summary>
    public string? StableId
    {
        get
        {
            try
            {
                // A missing key or value, or a value not stored as a string, also gives null.
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }
            catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
            {
                return null;
            }
        }
    }

    public string Hostname => Environment.MachineName;

    public string OsVersion => Environment.OSVersion.VersionString;
}
