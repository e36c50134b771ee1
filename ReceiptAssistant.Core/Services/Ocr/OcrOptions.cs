/*
 * Finds the Tesseract data folder. An explicit TessDataPath wins whenever that directory exists;
 * otherwise the program directory and then the working directory are tried. IsAvailable is true
 * once either of these succeeds.
 */
namespace ReceiptAssistant.Core.Services.Ocr;

/// <summary>
/// OCR 配置：优先 TessDataPath，其次程序目录或当前目录下的 tessdata。
/// </summary>
public static class OcrOptions
{
    public static string? TessDataPath { get; set; }

    public static bool IsAvailable => !string.IsNullOrWhiteSpace(ResolveTessDataPath());

    public static string? ResolveTessDataPath()
    {
        if (!string.IsNullOrWhiteSpace(TessDataPath) && Directory.Exists(TessDataPath))
        {
            return TessDataPath;
        }

        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "tessdata"),
            Path.Combine(Directory.GetCurrentDirectory(), "tessdata"),
        };

        foreach (var path in candidates)
        {
            // Fallback folders must also contain chi_sim.traineddata, a check the explicit path
            // skips.
            if (Directory.Exists(path) && File.Exists(Path.Combine(path, "chi_sim.traineddata")))
            {
                return path;
            }
        }

        return null;
    }
}
