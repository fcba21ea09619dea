/*
 * Lets only one copy of the tray app run per machine: a Global named mutex stops later processes,
 * and the first one configures WinForms and runs TrayApplication while holding it.
 */
using System.Net.Http;
using Dravodex.Core.Support;
using Dravodex.Windows.Platform;

namespace Dravodex.Tray;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class Program
{
    private const string SingleInstanceName = @"Global\Dravodex.Tray.SingleInstance";

    [STAThread]
    private static void Main()
    {
        using var mutex = new Mutex(true, SingleInstanceName, out bool firstInstance);
        if (!firstInstance)
            return;

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayApplication());
    }
}
