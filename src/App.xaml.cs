/*
 * Calls LicenseService.Initialize before base WPF startup, so it runs before any window opens.
 */
using System.Windows;

namespace VelviVex
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            LicenseService.Initialize();
            base.OnStartup(e);
        }
    }
}
