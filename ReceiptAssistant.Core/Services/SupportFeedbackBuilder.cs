/*
 * Builds plain-text feedback messages and failure lists from a machine ID, a version, an optional
 * PDF path and warning lines.
 */
using System.Text;

namespace ReceiptAssistant.Core.Services;

/// <summary>
/// 生成反馈/失败清单文本。
/// </summary>
public static class SupportFeedbackBuilder
{
    public static string BuildGeneral(string machineId, string version, string? pdfPath = null, IReadOnlyList<string>? warnings = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("【回单通反馈】");
        if (!string.IsNullOrWhiteSpace(pdfPath))
        {
            sb.AppendLine($"PDF：{pdfPath}");
        }

        sb.AppendLine($"机器码：{machineId}");
        sb.AppendLine($"版本：{version}");
        // The warning block is left out when warnings is null or empty, and the PDF line is left
        // out when the path is blank.
        if (warnings is { Count: > 0 })
        {
            sb.AppendLine($"警告 {warnings.Count} 条：");
            foreach (var line in warnings)
            {
                sb.AppendLine($"- {line}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("问题描述：（请在此补充）");
        return sb.ToString();
    }

    public static string BuildWarningReport(string machineId, string version, string pdfPath, IReadOnlyList<string> warnings)
    {
        var sb = new StringBuilder();
        sb.AppendLine("回单通 · 失败清单");
        // The timestamp uses local time.
        sb.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"PDF 文件：{pdfPath}");
        sb.AppendLine($"机器码：{machineId}");
        sb.AppendLine($"版本：{version}");
        sb.AppendLine();
        // The count line is always printed, even as 共 0 条 when warnings is empty; items below are
        // numbered from 1.
        sb.AppendLine($"共 {warnings.Count} 条警告：");
        for (var i = 0; i < warnings.Count; i++)
        {
            sb.AppendLine($"{i + 1}. {warnings[i]}");
        }

        return sb.ToString();
    }
}
