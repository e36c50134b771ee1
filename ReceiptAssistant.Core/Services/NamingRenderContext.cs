namespace ReceiptAssistant.Core.Services;

/// <summary>
/// 命名模板渲染所需的上下文（单个分组）。
/// </summary>
public sealed record NamingRenderContext(
    string GroupName,
    string Direction,
    string Counterparty,
    decimal TotalAmount,
    int SrcPage,
    int SegmentIndex,
    string? Bank,
    string? SrcDate);
