/*
 * Drives the main window of a receipt-splitting tool. The user picks a PDF and a company profile,
 * StartSplitAsync runs the splitter with progress and cancellation, and the returned groups,
 * warnings and timing are copied into bindable properties and collections. State is shared with
 * the App-level config, company and license services, and changes are written back through
 * ConfigService.Save. Command availability is recomputed from the generated On...Changed hooks, so
 * each flag that gates a command raises NotifyCanExecuteChanged when it changes. License and trial
 * results feed a banner and a top status strip whose visibility depends on processing, elapsed
 * time and trial state.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReceiptAssistant.Core;
using ReceiptAssistant.Core.Models;
using ReceiptAssistant.Core.Services;
using ReceiptAssistant.Infrastructure.Config;
using ReceiptAssistant.Infrastructure.License;
using Microsoft.Win32;
using System.Windows;
using ReceiptAssistant.Views;

namespace ReceiptAssistant.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The services are read from static App members when the view model is constructed, so
    /// whatever App holds at that moment is what every command uses.
    /// </summary>
    private readonly IPdfSplitter _splitter = new PdfSplitter();
    private readonly ConfigService _configService = App.ConfigService;
    private readonly CompanyService _companyService = App.CompanyService;
    private readonly ILicenseService _licenseService = App.LicenseService;
    /// <summary>
    /// Exists only while a split runs: StartSplitAsync creates it and its finally block disposes
    /// and clears it, so CancelSplit does nothing at other times.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the most recent split for OpenOutputDir and UpdateSplitSummary; a split that throws
    /// inside SplitAsync leaves the previous value in place.
    /// </summary>
    private SplitResult? _lastResult;

    [ObservableProperty]
    private CompanyProfile? _selectedCompany;

    [ObservableProperty]
    private string _selectedPdfPath = string.Empty;

    [ObservableProperty]
    private string _statusText = "就绪";

    [ObservableProperty]
    private string _licenseStatus = string.Empty;

    [ObservableProperty]
    private int _progressCurrent;

    [ObservableProperty]
    private int _progressTotal;

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private bool _hasResults;

    [ObservableProperty]
    private string _previewPath = string.Empty;

    [ObservableProperty]
    private string _selectedAmountText = string.Empty;

    [ObservableProperty]
    private int _warningCount;

    [ObservableProperty]
    private bool _requiresCompanySelection;

    [ObservableProperty]
    private bool _hasWarnings;

    [ObservableProperty]
    private string _warningSummary = string.Empty;

    [ObservableProperty]
    private bool _isLicenseStatusUrgent;

    [ObservableProperty]
    private bool _isLicenseActivated;

    [ObservableProperty]
    private bool _isSplitComplete;

    [ObservableProperty]
    private string _startSplitButtonText = "开始拆分";

    [ObservableProperty]
    private string _splitSummaryText = string.Empty;

    [ObservableProperty]
    private string _progressText = string.Empty;

    [ObservableProperty]
    private string _elapsedText = string.Empty;

    [ObservableProperty]
    private bool _showTopStatusStrip;

    /// <summary>
    /// Mirrors App.Config.Companies and is rebuilt by ReloadCompanies.
    /// </summary>
    public ObservableCollection<CompanyProfile> Companies { get; } = new();
    public ObservableCollection<GroupItemViewModel> Groups { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();

    [ObservableProperty]
    private string _warningBannerText = string.Empty;

    public string SupportedBanksSummary => SupportedBanks.ToolbarSummary;

    [ObservableProperty]
    private bool _showTrialBanner;

    [ObservableProperty]
    private string _trialBannerText = string.Empty;

    /// <summary>
    /// Computed with no backing field, so OnIsProcessingChanged, OnShowTrialBannerChanged and
    /// RefreshLicenseStatus raise its change notice by hand.
    /// </summary>
    public bool ShowTrialBannerInStrip => ShowTrialBanner && !IsProcessing;

    /// <summary>
    /// Set while ReloadCompanies refills the list from config, so OnSelectedCompanyChanged does not
    /// write that same config back.
    /// </summary>
    private bool _suppressCompanySave;

    public MainViewModel()
    {
        // Companies load first so that CanStartSplit sees the real count, then the license check
        // sets the banner and strip flags.
        ReloadCompanies();
        RefreshLicenseStatus();
    }

    [RelayCommand]
    private void SelectPdf()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "PDF 文件|*.pdf",
            Title = "选择电子回单 PDF"
        };
        // ShowDialog returns a nullable bool; only true updates the path, which then triggers
        // OnSelectedPdfPathChanged and saves LastPdfPath.
        if (dialog.ShowDialog() == true)
        {
            SelectedPdfPath = dialog.FileName;
        }
    }

    [RelayCommand(CanExecute = nameof(CanStartSplit))]
    private async Task StartSplitAsync()
    {
        // The license is checked at click time because CanStartSplit ignores it; a denial opens
        // activation and returns before any results are cleared.
        var licenseCheck = _licenseService.Check(App.Config);
        if (!licenseCheck.Allowed)
        {
            MessageBox.Show(licenseCheck.Message, "需要激活", MessageBoxButton.OK, MessageBoxImage.Warning);
            OpenActivation();
            return;
        }

        var company = ResolveCompanyForSplit();
        if (company is null)
        {
            return;
        }

        // The chosen company becomes active and is saved before splitting, so a choice made in the
        // picker is preselected next time.
        SelectedCompany = company;
        _companyService.SetActiveCompany(App.Config, company.Id);
        _configService.Save(App.Config);

        // Setting IsProcessing disables StartSplit and enables CancelSplit through
        // OnIsProcessingChanged; earlier groups, warnings and summary are cleared before any work
        // starts.
        IsProcessing = true;
        StatusText = "处理中...";
        ProgressText = string.Empty;
        ElapsedText = string.Empty;
        UpdateTopStatusStripVisibility();
        IsSplitComplete = false;
        StartSplitButtonText = "开始拆分";
        SplitSummaryText = string.Empty;
        Groups.Clear();
        Warnings.Clear();
        HasWarnings = false;
        WarningSummary = string.Empty;
        WarningBannerText = string.Empty;
        HasResults = false;
        _cts = new CancellationTokenSource();
        var outputBase = _companyService.BuildOutputDir(SelectedPdfPath, company.Name);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Progress<T> is created here on the UI thread, so its callbacks update bound
            // properties on that thread. For example, (3, 10) shows "3 / 10", while a total of 0
            // shows the generic text.
            var progress = new Progress<(int current, int total)>(p =>
            {
                ProgressCurrent = p.current;
                ProgressTotal = p.total;
                ProgressText = p.total > 0 ? $"处理中 {p.current} / {p.total}" : "处理中...";
            });

            _lastResult = await _splitter.SplitAsync(SelectedPdfPath, company.Name, outputBase, progress, _cts.Token);

            // Warnings are applied before the groups are added, so the banner and counts are
            // already set when results appear.
            UpdateWarnings(_lastResult.Warnings);

            foreach (var group in _lastResult.Groups)
            {
                // Only the first receipt's cropped page is kept for preview, so each group is
                // expected to hold at least one receipt.
                Groups.Add(new GroupItemViewModel
                {
                    Name = group.Name,
                    Kind = group.Kind,
                    Counterparty = group.Counterparty,
                    Count = group.Receipts.Count,
                    TotalAmount = group.TotalAmount,
                    PdfPath = group.PdfPath,
                    FirstReceiptBytes = group.Receipts[0].CroppedPageBytes
                });
            }

            // Completion state and button text change only when at least one group came back; an
            // empty result keeps the default button.
            HasResults = Groups.Count > 0;
            if (HasResults)
            {
                IsSplitComplete = true;
                StartSplitButtonText = $"✓ 已拆分 {_lastResult.TotalReceipts} 条";
                UpdateSplitSummary();
            }
            // The stopwatch stops after the groups are filled, so the elapsed time covers
            // splitting and list building but not the preview or license bookkeeping.
            stopwatch.Stop();
            ElapsedText = $"耗时 {stopwatch.Elapsed.TotalSeconds:F1} 秒";
            UpdateTopStatusStripVisibility();
            var previewFailed = false;
            if (Groups.Count > 0)
            {
                // A preview failure is caught on its own so that a finished split is not reported
                // as failed; AddWarning sets HasWarnings, which enables export and feedback.
                try
                {
                    SelectGroup(Groups[0]);
                }
                catch (Exception previewEx)
                {
                    previewFailed = true;
                    AddWarning($"PDF 预览加载失败：{previewEx.Message}");
                    MessageBox.Show(
                        $"拆分已完成，但 PDF 预览加载失败：{previewEx.Message}\n\n输出文件已保存到分类结果目录。",
                        "预览警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            // Only a split that returns without throwing is recorded, including one with a failed
            // preview or zero groups; cancellation and errors skip this step.
            _licenseService.RecordSuccessfulSplit(App.Config);
            _configService.Save(App.Config);
            RefreshLicenseStatus();
            // With 3 warnings the suffix carries the count 3; with none it is empty.
            var warningSuffix = HasWarnings ? $"，{WarningCount} 条警告" : string.Empty;
            StatusText = previewFailed
                ? $"完成（预览失败）：{_lastResult.TotalReceipts} 条回单，{Groups.Count} 个分组 · {company.Name}{warningSuffix}"
                : $"完成：{_lastResult.TotalReceipts} 条回单，{Groups.Count} 个分组 · {company.Name}{warningSuffix}";
        }
        catch (OperationCanceledException)
        {
            // On cancellation the elapsed text and completion flags are cleared, and the groups
            // and warnings emptied at the start stay empty.
            StatusText = "已取消";
            ElapsedText = string.Empty;
            UpdateTopStatusStripVisibility();
            ResetSplitCompleteState();
        }
        catch (Exception ex)
        {
            // A general failure sets only the status and shows the message, so any groups or
            // warnings added before the exception stay visible.
            StatusText = "处理失败";
            MessageBox.Show(ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // IsProcessing is always cleared so Start is enabled again; ProgressCurrent and
            // ProgressTotal keep their last values.
            IsProcessing = false;
            ProgressText = string.Empty;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// With no companies, it opens management and returns null, so the split stops even if one was
    /// just added. With one company, it uses that company without asking. With more, a modal picker
    /// opens with the current selection, and dismissing it returns null.
    /// </summary>
    private CompanyProfile? ResolveCompanyForSplit()
    {
        if (Companies.Count == 0)
        {
            MessageBox.Show("请先添加至少一家公司。", "需要选择公司", MessageBoxButton.OK, MessageBoxImage.Information);
            ManageCompanies();
            return null;
        }

        if (Companies.Count == 1)
        {
            return Companies[0];
        }

        var owner = Application.Current.MainWindow;
        var selectWindow = new CompanySelectWindow(Companies, SelectedCompany)
        {
            Owner = owner
        };
        return selectWindow.ShowDialog() == true ? selectWindow.SelectedCompany : null;
    }

    /// <summary>
    /// Requires no split in progress, a non-blank path and at least one company; the license is
    /// checked inside StartSplitAsync instead.
    /// </summary>
    private bool CanStartSplit() =>
        !IsProcessing && !string.IsNullOrWhiteSpace(SelectedPdfPath) && Companies.Count > 0;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void CancelSplit() => _cts?.Cancel();

    private bool CanCancel() => IsProcessing;

    [RelayCommand]
    private void OpenActivation()
    {
        var window = App.CreateActivationWindow();
        window.Owner = Application.Current.MainWindow;
        window.ShowDialog();
        // The license status is refreshed whatever the activation dialog did.
        RefreshLicenseStatus();
    }

    [RelayCommand]
    private void OpenAbout()
    {
        var window = new AboutWindow
        {
            Owner = Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    [RelayCommand]
    private void OpenSupportedBanks()
    {
        var window = new SupportedBanksWindow
        {
            Owner = Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    [RelayCommand]
    private void ManageCompanies()
    {
        var window = new CompanyManageWindow
        {
            Owner = Application.Current.MainWindow
        };
        window.ShowDialog();
        // Companies are reloaded after the manager closes, since it may have added, removed or
        // reactivated profiles.
        ReloadCompanies();
    }

    /// <summary>
    /// Enabled only while HasWarnings is true; the file name is stamped with the current time in
    /// yyyyMMdd-HHmmss form.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasWarnings))]
    private void ExportWarnings()
    {
        var saveDialog = new SaveFileDialog
        {
            Filter = "文本文件|*.txt",
            FileName = $"回单通-失败清单-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
            Title = "保存失败清单"
        };
        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        // Warnings.ToList() passes a snapshot of the current list to the report builder.
        var reportText = SupportFeedbackBuilder.BuildWarningReport(
            App.Config.MachineId,
            "1.0.2",
            SelectedPdfPath,
            Warnings.ToList());
        File.WriteAllText(saveDialog.FileName, reportText, System.Text.Encoding.UTF8);
        StatusText = $"失败清单已保存：{saveDialog.FileName}";
    }

    [RelayCommand(CanExecute = nameof(HasWarnings))]
    private void CopyFeedback()
    {
        var text = SupportFeedbackBuilder.BuildGeneral(
            App.Config.MachineId,
            "1.0.2",
            SelectedPdfPath,
            Warnings.ToList());
        // When the clipboard cannot be set, the user is told to retry and no success message is
        // shown.
        if (!ClipboardHelper.TrySetText(text))
        {
            MessageBox.Show("剪贴板繁忙，请稍后重试。", "联系客服", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show("已复制反馈信息，请打开微信粘贴发送给客服 support_example。", "联系客服", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand(CanExecute = nameof(HasResults))]
    private void OpenOutputDir()
    {
        // Needs a previous result; if its output directory no longer exists, nothing happens.
        if (_lastResult is null)
        {
            return;
        }

        if (Directory.Exists(_lastResult.OutputDir))
        {
            Process.Start("explorer.exe", _lastResult.OutputDir);
        }
    }

    /// <summary>
    /// Public so the view can call it on selection changes; a null group is ignored. It shows the
    /// group total and writes the group's first page to a temp PDF.
    /// </summary>
    public void SelectGroup(GroupItemViewModel? group)
    {
        if (group is null)
        {
            return;
        }

        SelectedAmountText = $"金额: ¥{group.TotalAmount:N2}";
        var tempDir = Path.Combine(Path.GetTempPath(), "ReceiptAssistant");
        Directory.CreateDirectory(tempDir);
        // A new GUID name per call makes the preview navigate; the previous preview file is removed.
        if (File.Exists(PreviewPath))
        {
            try
            {
                File.Delete(PreviewPath);
            }
            catch (IOException)
            {
                // A file the viewer still holds is left behind.
            }
        }
        // The N format gives 32 hex digits with no hyphens, so every call produces a distinct file
        // name.
        var tempFile = Path.Combine(tempDir, $"preview_{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(tempFile, group.FirstReceiptBytes);
        PreviewPath = tempFile;
    }

    /// <summary>
    /// Replaces the whole list, whereas AddWarning appends one entry; both recompute the count,
    /// summary and banner and re-query the two warning commands.
    /// </summary>
    private void UpdateWarnings(IReadOnlyList<string> warnings)
    {
        Warnings.Clear();
        foreach (var warning in warnings)
        {
            Warnings.Add(warning);
        }

        WarningCount = Warnings.Count;
        HasWarnings = WarningCount > 0;
        WarningSummary = HasWarnings ? $"{WarningCount} 条警告" : string.Empty;
        WarningBannerText = HasWarnings
            ? $"⚠ {WarningCount} 条回单未能完整识别，请核对或联系客服"
            : string.Empty;
        ExportWarningsCommand.NotifyCanExecuteChanged();
        CopyFeedbackCommand.NotifyCanExecuteChanged();
    }

    private void AddWarning(string warning)
    {
        Warnings.Add(warning);
        WarningCount = Warnings.Count;
        HasWarnings = true;
        WarningSummary = $"{WarningCount} 条警告";
        WarningBannerText = $"⚠ {WarningCount} 条回单未能完整识别，请核对或联系客服";
        ExportWarningsCommand.NotifyCanExecuteChanged();
        CopyFeedbackCommand.NotifyCanExecuteChanged();
    }

    private void ReloadCompanies()
    {
        // The flag is reset in finally so that an exception during the reload cannot leave saves
        // suppressed.
        _suppressCompanySave = true;
        try
        {
            Companies.Clear();
            foreach (var company in App.Config.Companies)
            {
                Companies.Add(company);
            }

            SelectedCompany = _companyService.GetActiveCompany(App.Config);
            // True only for more than one company, the same case in which ResolveCompanyForSplit
            // shows the picker.
            RequiresCompanySelection = Companies.Count > 1;
            // The company count is part of CanStartSplit, so Start must be re-queried after every
            // reload.
            StartSplitCommand.NotifyCanExecuteChanged();
        }
        finally
        {
            _suppressCompanySave = false;
        }
    }

    private void RefreshLicenseStatus()
    {
        var result = _licenseService.Check(App.Config);
        LicenseStatus = result.Message;
        IsLicenseActivated = result.IsActivated;
        // Urgency applies only to an unactivated license; an activated one never shows the urgent
        // style.
        IsLicenseStatusUrgent = !result.IsActivated && IsTrialUrgent(App.Config);
        ShowTrialBanner = !result.IsActivated;
        TrialBannerText = result.IsActivated
            ? string.Empty
            : IsLicenseStatusUrgent
                ? $"⚠ {result.Message}，建议尽快激活"
                : result.Message;
        UpdateTopStatusStripVisibility();
        OnPropertyChanged(nameof(ShowTrialBannerInStrip));
    }

    /// <summary>
    /// The strip is shown while processing, after a timed split, or whenever the trial banner is
    /// due.
    /// </summary>
    private void UpdateTopStatusStripVisibility() =>
        ShowTopStatusStrip = IsProcessing || !string.IsNullOrEmpty(ElapsedText) || ShowTrialBanner;

    private void UpdateSplitSummary()
    {
        if (_lastResult is null)
        {
            return;
        }

        SplitSummaryText = SplitInsightBuilder.BuildSummary(_lastResult);
    }

    /// <summary>
    /// Clears the flags and text only; the Groups and Warnings collections keep their contents, and
    /// HasResults false disables OpenOutputDir.
    /// </summary>
    private void ResetSplitCompleteState()
    {
        IsSplitComplete = false;
        StartSplitButtonText = "开始拆分";
        SplitSummaryText = string.Empty;
        HasResults = false;
        WarningBannerText = string.Empty;
    }

    private static bool IsTrialUrgent(AppConfig config)
    {
        // DateTime.Parse uses the current culture and throws if the stored date cannot be parsed.
        var firstLaunch = DateTime.Parse(config.Trial.FirstLaunchDate);
        var daysUsed = (DateTime.Today - firstLaunch).Days;
        var remainingUses = 30 - config.Trial.TotalUses;
        var remainingDays = 30 - daysUsed;
        // For example, TotalUses of 26 leaves 4, which meets the bound of 5; 29 days used leaves
        // 1, which also counts as urgent.
        return remainingUses <= 5 || remainingDays <= 1;
    }

    partial void OnSelectedCompanyChanged(CompanyProfile? value)
    {
        // Changes made by ReloadCompanies, and a cleared selection, are not persisted.
        if (value is null || _suppressCompanySave)
        {
            return;
        }

        // An ordinal comparison skips saving when the selected company is already the active one.
        if (string.Equals(value.Id, App.Config.ActiveCompanyId, StringComparison.Ordinal))
        {
            return;
        }

        _companyService.SetActiveCompany(App.Config, value.Id);
        _configService.Save(App.Config);
    }

    partial void OnSelectedPdfPathChanged(string value)
    {
        // A new path invalidates the previous completion state and the elapsed time, and the path
        // is saved as LastPdfPath right away.
        ResetSplitCompleteState();
        ElapsedText = string.Empty;
        UpdateTopStatusStripVisibility();
        StartSplitCommand.NotifyCanExecuteChanged();
        App.Config.LastPdfPath = value;
        _configService.Save(App.Config);
    }

    partial void OnIsProcessingChanged(bool value)
    {
        // Both commands depend on IsProcessing, so they are re-queried together with the strip and
        // the banner-in-strip flag.
        StartSplitCommand.NotifyCanExecuteChanged();
        CancelSplitCommand.NotifyCanExecuteChanged();
        UpdateTopStatusStripVisibility();
        OnPropertyChanged(nameof(ShowTrialBannerInStrip));
    }

    partial void OnHasResultsChanged(bool value)
    {
        // OpenOutputDir is gated on HasResults.
        OpenOutputDirCommand.NotifyCanExecuteChanged();
    }

    partial void OnHasWarningsChanged(bool value)
    {
        ExportWarningsCommand.NotifyCanExecuteChanged();
        CopyFeedbackCommand.NotifyCanExecuteChanged();
    }

    partial void OnElapsedTextChanged(string value)
    {
        // ElapsedText is one of the strip's visibility inputs, so any change to it recomputes the
        // strip.
        UpdateTopStatusStripVisibility();
    }

    partial void OnShowTrialBannerChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowTrialBannerInStrip));
    }
}
