namespace ReceiptAssistant.Core.Services;

/// <summary>
/// 批量处理文件夹输入扫描器。
/// 递归枚举指定根目录下的所有 PDF 路径；自动跳过名为"分类结果"的子目录，
/// 避免重复读取上次批量处理生成的导出 PDF。
/// </summary>
public static class BatchFolderScanner
{
    /// <summary>要被扫描器跳过的结果目录名。</summary>
    public const string ResultDirName = "分类结果";

    /// <summary>
    /// 递归枚举 <paramref name="folderPath"/> 下所有 PDF 文件的完整路径。
    /// 跳过：(1) 非 .pdf 扩展名；(2) 名为 <see cref="ResultDirName"/> 的子目录及其所有内容。
    /// 不修改输入。返回绝对路径列表，按完整路径升序（不区分大小写）排序，便于处理顺序与日志稳定。
    /// </summary>
    public static IReadOnlyList<string> ScanPdfFiles(string folderPath)
    {
        // A blank or missing folder returns an empty list instead of throwing.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return Array.Empty<string>();

        var results = new List<string>();
        ScanRecursive(new DirectoryInfo(folderPath), results);
        // Sorting makes the order the same on every run, whatever order the file system returns.
        results.Sort(StringComparer.OrdinalIgnoreCase);
        return results;
    }

    private static void ScanRecursive(DirectoryInfo dir, List<string> results)
    {
        // The result folder is skipped at any depth, not just under the root, so earlier output
        // PDFs are not read again.
        if (string.Equals(dir.Name, ResultDirName, StringComparison.OrdinalIgnoreCase))
            return;

        foreach (var file in dir.EnumerateFiles("*.pdf", SearchOption.TopDirectoryOnly))
            results.Add(file.FullName);

        foreach (var sub in dir.EnumerateDirectories())
            ScanRecursive(sub, results);
    }
}
