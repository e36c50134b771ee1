namespace ReceiptAssistant.Core.Models;

/// <summary>一次拆分的结果：回单数、分组、各组输出 PDF、输出目录与处理警告。</summary>
public sealed record SplitResult(
    int TotalReceipts,
    IReadOnlyList<ReceiptGroup> Groups,
    IReadOnlyList<string> GroupPdfPaths,
    string OutputDir,
    IReadOnlyList<string> Warnings);
