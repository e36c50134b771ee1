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
        // WebView2 takes only absolute URIs, so the preview is shown once a file path is set.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.PreviewPath) && _viewModel.PreviewPath.Length > 0)
                Preview.Source = new Uri(_viewModel.PreviewPath);
        };
    }

    private void OnGroupSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        _viewModel.SelectGroup(((ListView)sender).SelectedItem as GroupItemViewModel);
}
