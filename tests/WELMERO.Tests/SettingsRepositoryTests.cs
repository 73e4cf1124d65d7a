/*
 * Checks that the settings repository round-trips window and library-view preferences through a
 * fresh test library, and that loading before any save returns each record's Default. Assert.Equal
 * compares whole records, so every field has to survive storage for a test to pass.
 */
using WELMERO.Core.Models;

namespace WELMERO.Tests;

public sealed class SettingsRepositoryTests
{
    [Fact]
    public async Task WindowPreferences_AreSavedAndLoaded_WithDefaultsBeforeAnySave()
    {
        using var library = await TestLibrary.CreateAsync();
        Assert.Equal(WindowPreferences.Default, await library.Settings.LoadWindowPreferencesAsync());
        // Includes a fractional 10.5, so a column that kept only whole numbers would fail the
        // equality check below.
        var preferences = new WindowPreferences(true, 10.5, 20, 400, 600, IsCollapsed: true);

        await library.Settings.SaveWindowPreferencesAsync(preferences);

        Assert.Equal(preferences, await library.Settings.LoadWindowPreferencesAsync());
    }

    [Fact]
    public async Task WindowPreferences_WithoutPlacement_ComeBackAsNaN()
    {
        using var library = await TestLibrary.CreateAsync();

        // Only Topmost changes from Default, and the test expects Left and Top to come back as NaN
        // rather than as a number, so an unset placement stays recognisable after storage.
        await library.Settings.SaveWindowPreferencesAsync(WindowPreferences.Default with { Topmost = true });

        var loaded = await library.Settings.LoadWindowPreferencesAsync();
        Assert.True(loaded.Topmost);
        Assert.True(double.IsNaN(loaded.Left) && double.IsNaN(loaded.Top));
    }

    [Fact]
    public async Task LibraryViewPreferences_AreSavedAndLoaded_WithDefaultsBeforeAnySave()
    {
        using var library = await TestLibrary.CreateAsync();
        Assert.Equal(LibraryViewPreferences.Default, await library.Settings.LoadLibraryViewPreferencesAsync());
        var preferences = new LibraryViewPreferences(FolderSortMode.CountDescending, TextBoxSortMode.SizeAscending);

        await library.Settings.SaveLibraryViewPreferencesAsync(preferences);

        Assert.Equal(preferences, await library.Settings.LoadLibraryViewPreferencesAsync());
    }
}
