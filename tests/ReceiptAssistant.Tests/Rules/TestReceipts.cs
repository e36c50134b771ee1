/*
 * R builds a Receipt with fixed payer and payee text and an empty byte array. NewTempDir returns
 * an unused path without creating it, and Clean deletes that directory only if it exists.
 */
using ReceiptAssistant.Core.Models;

namespace ReceiptAssistant.Tests.Rules;

internal static class TestReceipts
{
    public static Receipt R(string cp, decimal amount, string dir = "收款", int page = 1, int seg = 1,
        string? bank = null, string? date = null) =>
        new(page, seg, "付方", "收方", dir, cp, amount, Array.Empty<byte>(), bank, date);

    public static string NewTempDir() => Path.Combine(Path.GetTempPath(), "ratest_" + Guid.NewGuid().ToString("N"));

    public static void Clean(string dir)
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }
}
