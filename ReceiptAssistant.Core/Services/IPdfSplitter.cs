/*
 * Splits a receipts PDF for myCompany into a SplitResult under outputDir, optionally reporting
 * progress and honouring cancellation.
 */
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Core.Services;

public interface IPdfSplitter
{
    Task<SplitResult> SplitAsync(
        string srcPdfPath,
        string myCompany,
        string outputDir,
        IProgress<(int current, int total)>? progress = null,
        CancellationToken cancellationToken = default);
}
