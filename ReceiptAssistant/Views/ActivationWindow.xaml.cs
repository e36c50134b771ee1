/*
 * Dialog that shows this machine's ID and activates with a typed key. The key is trimmed and
 * checked against that ID. A blank or refused key only shows a warning and leaves the dialog open.
 * A verified key is stored in App.Config, saved, and closes the dialog with a true result.
 */
using System.Windows;
using ReceiptAssistant.Infrastructure.Config;
using ReceiptAssistant.Infrastructure.License;

namespace ReceiptAssistant.Views;

public partial class ActivationWindow : Window
{
    public ActivationWindow()
    {
        InitializeComponent();
        MachineCode.Text = App.Config.MachineId;
    }

    /// <summary>
    /// Only a key that ActivationCode.Verify accepts for this machine is stored and saved.
    /// </summary>
    private void OnActivate(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (key.Length == 0 || !ActivationCode.Verify(App.Config.MachineId, key))
        {
            MessageBox.Show("激活码无效，请核对后重试。", "激活失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The round-trip O format lets the stored activation time be parsed back exactly.
        App.Config.License = new LicenseConfig { Key = key, ActivatedAt = DateTime.Now.ToString("O") };
        App.ConfigService.Save(App.Config);
        MessageBox.Show("激活成功。", "激活", MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
    }
}
