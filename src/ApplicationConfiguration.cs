/*
 * Sets process-wide WinForms defaults before any form exists: visual styles, GDI text rendering
 * and system-aware DPI scaling.
 */
namespace GalriTro;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
