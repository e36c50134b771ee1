namespace ReceiptAssistant.Core.Models;

/// <summary>一笔回单（必须两名称齐全）。</summary>
/// <param name="SrcPage">源页码（1-based）。</param>
/// <param name="SegmentIndex">段序（同页 1、2…）。</param>
/// <param name="FukuanHuming">付款户名。</param>
/// <param name="ShoukuanHuming">收款户名。</param>
/// <param name="Direction">收款 | 付款（相对「我」的本方）。</param>
/// <param name="Counterparty">相对方（非本方那一端的户名）。</param>
/// <param name="Amount">人民币小写金额（元）。</param>
/// <param name="CroppedPageBytes">净化为仅本段后的页级 PDF 字节。</param>
/// <param name="Bank">开户行（可空）。</param>
/// <param name="SrcDate">回单日期（可空）。</param>
public sealed record Receipt(
    int SrcPage,
    int SegmentIndex,
    string FukuanHuming,
    string ShoukuanHuming,
    string Direction,
    string Counterparty,
    decimal Amount,
    byte[] CroppedPageBytes,
    string? Bank = null,
    string? SrcDate = null);
