/*
 * Dialog that lists the given companies with the current one preselected. OK hands the chosen
 * profile back through SelectedCompany with a true dialog result, and does nothing while no row is
 * selected.
 */
using System.Windows;
using ReceiptAssistant.Infrastructure.Config;

namespace ReceiptAssistant.Views;

public partial class CompanySelectWindow : Window
{
    public CompanySelectWindow(IEnumerable<CompanyProfile> companies, CompanyProfile? selected)
    {
        InitializeComponent();
        CompanyList.ItemsSource = companies;
        CompanyList.SelectedItem = selected;
    }

    public CompanyProfile? SelectedCompany { get; private set; }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (CompanyList.SelectedItem is not CompanyProfile company)
            return;

        SelectedCompany = company;
        DialogResult = true;
    }
}
