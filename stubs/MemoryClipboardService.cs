// Stand-in for the desktop clipboard, which .NET has none of here: it keeps the last text set in memory.
using WELMERO.Core.Abstractions;

namespace WELMERO.Stubs;

public sealed class MemoryClipboardService : IClipboardService
{
    private string _text = string.Empty;

    public void SetText(string value) => _text = value;

    public string GetText() => _text;
}
