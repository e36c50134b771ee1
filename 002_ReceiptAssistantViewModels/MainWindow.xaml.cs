using System.Windows;
using System.Windows.Controls;
using ReceiptAssistant.ViewModels;

namespace ReceiptAssistant;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
    }

    private void OnGroupSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        _viewModel.SelectGroup(((ListView)sender).SelectedItem as GroupItemViewModel);
}
