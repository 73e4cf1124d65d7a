/*
 * Declares setting and getting plain text through a clipboard.
 */
namespace WELMERO.Core.Abstractions;

public interface IClipboardService
{
    void SetText(string value);
    string GetText();
}
