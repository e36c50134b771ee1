/*
 * Window whose data context is a new CompanyManageViewModel created with it.
 */
using System.Windows;
using ReceiptAssistant.ViewModels;

namespace ReceiptAssistant.Views;

public partial class CompanyManageWindow : Window
{
    public CompanyManageWindow()
    {
        InitializeComponent();
        DataContext = new CompanyManageViewModel();
    }
}
