/*
 * Dialog that shows the machine ID held in App.Config.
 */
using System.Windows;

namespace ReceiptAssistant.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        MachineCode.Text = App.Config.MachineId;
    }
}
