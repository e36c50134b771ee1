using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Core.Services;

/// 一次批量处理的结果。
public sealed record BatchProcessResult(
    string FolderPath,
    IReadOnlyList<string> ScannedFiles,
    IReadOnlyList<BatchFileResult> Files,
    bool Cancelled,
    int ProcessedCount);

/// 单个批量文件的处理结果。
public sealed record BatchFileResult(
    string SourcePdfPath,
    bool Success,
    SplitResult? Split,
    string? OutputDir,
    string? Error,
    string? BankMismatchWarning);
