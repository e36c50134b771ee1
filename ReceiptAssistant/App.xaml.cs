/*
 * Keeps the config, company and licence services and the loaded AppConfig as static members shared
 * by the windows; start-up loads the config first, then creates and shows the main window.
 */
using System.Windows;
using ReceiptAssistant.Infrastructure.Config;
using ReceiptAssistant.Infrastructure.License;
using ReceiptAssistant.Views;

namespace ReceiptAssistant;

public partial class App : Application
{
    public static ConfigService ConfigService { get; } = new();
    public static CompanyService CompanyService { get; } = new();
    public static ILicenseService LicenseService { get; } = new OfflineLicenseService();

    /// <summary>Loaded once at start-up; the trial is reconciled while loading.</summary>
    public static AppConfig Config { get; private set; } = new();

    public static Window CreateActivationWindow() => new ActivationWindow();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Replaces the default empty AppConfig before the main window is created.
        Config = ConfigService.Load();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
