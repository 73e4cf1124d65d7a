/*
 * Declares loading and saving two separate preference records, window and library view, each
 * through its own load and save pair.
 */
using WELMERO.Core.Models;

namespace WELMERO.Core.Abstractions;

public interface ISettingsRepository
{
    Task<WindowPreferences> LoadWindowPreferencesAsync(CancellationToken cancellationToken = default);
    Task SaveWindowPreferencesAsync(WindowPreferences preferences, CancellationToken cancellationToken = default);

    Task<LibraryViewPreferences> LoadLibraryViewPreferencesAsync(CancellationToken cancellationToken = default);
    Task SaveLibraryViewPreferencesAsync(LibraryViewPreferences preferences, CancellationToken cancellationToken = default);
}
