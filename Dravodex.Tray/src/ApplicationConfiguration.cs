internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // These must run before the first window is created, which is why Main calls this ahead of
        // Application.Run.
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
#if NET
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
#endif
    }
}
