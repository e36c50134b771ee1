/*
 * One row of the main window's group list: name, kind, counterparty, receipt count and total, plus
 * the group's PDF path and first receipt's bytes.
 */
namespace ReceiptAssistant.ViewModels;

/// <summary>主窗口分组列表中的一户。</summary>
public sealed class GroupItemViewModel
{
    public string Name { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Counterparty { get; init; } = string.Empty;
    public int Count { get; init; }
    public decimal TotalAmount { get; init; }
    public string? PdfPath { get; init; }
    public byte[] FirstReceiptBytes { get; init; } = [];
}
