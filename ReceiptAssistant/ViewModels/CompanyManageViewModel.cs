/*
 * Backs a screen for managing companies: it mirrors App.Config's company list into an observable
 * collection and lets the user add, rename and delete entries. Each command changes the shared
 * App.Config through the company service, saves it with the config service, then calls Reload to
 * rebuild the list and reselect the active company. Errors appear as warning message boxes.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReceiptAssistant.Infrastructure.Config;

namespace ReceiptAssistant.ViewModels;

public partial class CompanyManageViewModel : ObservableObject
{
    private readonly ConfigService _configService = App.ConfigService;
    private readonly CompanyService _companyService = App.CompanyService;

    [ObservableProperty]
    private string _newCompanyName = string.Empty;

    [ObservableProperty]
    private CompanyProfile? _selectedCompany;

    [ObservableProperty]
    private string _editCompanyName = string.Empty;

    public ObservableCollection<CompanyProfile> Companies { get; } = new();

    public CompanyManageViewModel()
    {
        Reload();
    }

    [RelayCommand]
    private void AddCompany()
    {
        try
        {
            _companyService.AddCompany(App.Config, NewCompanyName);
            _configService.Save(App.Config);
            // Cleared only after a successful save, so on failure the typed name stays for
            // correction.
            NewCompanyName = string.Empty;
            Reload();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "无法添加", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void SaveRename()
    {
        // CanExecute already blocks this with no selection; the check also narrows the nullable.
        if (SelectedCompany is null)
        {
            return;
        }

        try
        {
            _companyService.RenameCompany(App.Config, SelectedCompany.Id, EditCompanyName);
            _configService.Save(App.Config);
            Reload();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "无法保存", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void DeleteCompany()
    {
        if (SelectedCompany is null)
        {
            return;
        }

        var result = MessageBox.Show(
            $"确定删除公司「{SelectedCompany.Name}」？",
            "确认删除",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Closing the box or choosing No leaves the configuration untouched.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _companyService.RemoveCompany(App.Config, SelectedCompany.Id);
            _configService.Save(App.Config);
            Reload();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "无法删除", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private bool HasSelection() => SelectedCompany is not null;

    /// <summary>
    /// Keeps at least one company: with one entry left, delete stays disabled.
    /// </summary>
    private bool CanDelete() => App.Config.Companies.Count > 1 && SelectedCompany is not null;

    partial void OnSelectedCompanyChanged(CompanyProfile? value)
    {
        EditCompanyName = value?.Name ?? string.Empty;
        // Both commands' states depend on SelectedCompany, so they are re-queried here.
        SaveRenameCommand.NotifyCanExecuteChanged();
        DeleteCompanyCommand.NotifyCanExecuteChanged();
    }

    private void Reload()
    {
        Companies.Clear();
        foreach (var company in App.Config.Companies)
        {
            Companies.Add(company);
        }

        // Setting this runs OnSelectedCompanyChanged, resetting EditCompanyName to the active
        // company's name.
        SelectedCompany = _companyService.GetActiveCompany(App.Config);
        // Needed because the company count can change while the selected instance stays the same,
        // in which case the change handler does not run.
        DeleteCompanyCommand.NotifyCanExecuteChanged();
    }
}
