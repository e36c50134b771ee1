namespace ReceiptAssistant.Core.Models;

/// <summary>按相对方分组后的一户（一个输出 PDF）。</summary>
public sealed record ReceiptGroup(
    string Name,
    string Kind,
    string Counterparty,
    IReadOnlyList<Receipt> Receipts,
    decimal TotalAmount,
    string? PdfPath = null);
