using System.Runtime.InteropServices;
using System.Windows;

namespace ReceiptAssistant;

public static class ClipboardHelper
{
    /// <summary>
    /// Another program holding the clipboard makes SetText throw; that is reported as false.
    /// </summary>
    public static bool TrySetText(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
    }
}
