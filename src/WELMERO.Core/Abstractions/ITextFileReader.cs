/*
 * Declares asynchronously reading text from a file path.
 */
namespace WELMERO.Core.Abstractions;

public interface ITextFileReader
{
    Task<string> ReadAsync(string path, CancellationToken cancellationToken = default);
}
