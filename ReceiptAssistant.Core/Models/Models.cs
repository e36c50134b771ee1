/*
 * Immutable records bundle the inputs for a summary: receipts tagged with their source file,
 * warnings, threshold settings, history rows and progress counts, plus a record pairing a section
 * with a message.
 */
using System.Collections.Generic;

namespace ReceiptAssistant.Core.Models;

public sealed record AnomalyConfig(
    int DuplicateAmountThreshold = 3,
    int CrossPdfDuplicateThreshold = 3,
    int HistoryWindowMonths = 6,
    int ChurnMinHistoryMonths = 3,
    ChurnScope ChurnScope = ChurnScope.SinglePdf,
    bool Enabled = true)
{
    /// <summary>
    /// One instance is built with every default and shared; a with-expression gives a variant
    /// without changing it.
    /// </summary>
    public static AnomalyConfig Default { get; } = new();
}

public sealed record HistoryEntry(
    string YearMonth,
    string MyCompany,
    string Bank,
    string Counterparty,
    int ReceiptCount,
    decimal TotalAmount);

public sealed record SourcedReceipt(string SourceFile, Receipt Receipt);

public sealed record SummaryRequest(
    string Title,
    string MyCompany,
    IReadOnlyList<SourcedReceipt> Items,
    IReadOnlyList<string> Warnings,
    AnomalyConfig Config,
    IReadOnlyList<HistoryEntry> History,
    bool IsPartial = false,
    int ProcessedCount = 0,
    int TotalCount = 0);

public sealed record AnomalyHit(string Section, string Message);
