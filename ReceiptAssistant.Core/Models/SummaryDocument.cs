/*
 * Holds a summary's text, counts and anomaly list, plus a single-PDF-or-folder scope enum.
 */
namespace ReceiptAssistant.Core.Models
{
    using System.Collections.Generic;
    /// <summary>
    /// Nothing here keeps AnomalyCount equal to Anomalies.Count.
    /// </summary>
    public sealed record SummaryDocument(string Text, int ReceiptCount, int CounterpartyCount, int AnomalyCount, IReadOnlyList<AnomalyHit> Anomalies);

    public enum ChurnScope { SinglePdf, BatchFolder }
}
