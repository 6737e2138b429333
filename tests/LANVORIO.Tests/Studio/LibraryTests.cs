/*
 * Checks the asset library in two parts. The session's catalogue of the stub install's resources
 * is grouped and ordered by LibraryCatalog.Categories. LibraryStore persists favourites,
 * collections and recent assets, and every Load reads back what the earlier calls wrote, with no
 * explicit save call in between.
 */
using LANVORIO.Studio;
using Xunit;
using Install = LANVORIO.Stubs.GameInstall;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class LibraryTests
{
    [Fact]
    public async Task TheCatalogueListsTheInstallsPropsAndEntitiesByCategory()
    {
        using var studio = await StudioHarness.StartAsync();

        // As the library window takes it: built once per game by the session.
        var catalogue = await studio.Session.AssetCatalog();

        var crate = Assert.Single(catalogue, i => i.Key == Install.CrateMesh);
        // The crate mesh is a plain prop and the door template is an entity, while the crate's
        // material is kept out of the catalogue entirely.
        Assert.Equal(("Environment", false), (crate.Category, crate.IsEntity));
        var door = Assert.Single(catalogue, i => i.Key == Install.DoorTemplate);
        Assert.Equal(("Doors", true), (door.Category, door.IsEntity));
        Assert.Contains(catalogue, i => i.Key == Install.KioskTemplate && i.IsEntity);
        Assert.DoesNotContain(catalogue, i => i.Key == Install.CrateMaterial);
        // In the order of the categories' list.
        var ranks = catalogue.Select(i => Array.FindIndex(LibraryCatalog.Categories, c => c.Title == i.Category)).ToArray();
        Assert.Equal(ranks.Order(), ranks);
        // Searching "door" with a limit of 10 finds the template and the mesh; sorting the keys
        // makes the check ignore the search's own order.
        Assert.Equal([Install.DoorTemplate, Install.DoorMesh], LibraryCatalog.Search(catalogue, "door", 10).Select(i => i.Key).Order());
        // The same instance comes back, so the catalogue is built once and reused.
        Assert.Same(catalogue, await studio.Session.AssetCatalog());
    }

    [Fact]
    public async Task TheAddPanelsEffectsListHoldsTheInstallsEffect()
    {
        using var studio = await StudioHarness.StartAsync();

        // The Add panel's Effects category lists the effects and particle systems among the game's paths.
        var paths = await studio.Session.AllAssetPaths();

        Assert.Contains(Install.SteamEffect, paths);
        Assert.Contains(Install.SteamParticles, paths);
    }

    [Fact]
    public async Task FavouritesAndCollectionsAreSavedAndReadBack()
    {
        // These store tests need no game loaded.
        using var studio = await StudioHarness.StartAsync(game: false);
        var store = LibraryStore.Load();
        store.Add(Install.CrateMesh, "Favorites");
        Assert.True(store.AddFolder("Shop fittings"));
        // Folder names are compared case-insensitively, so a name differing only in case is
        // refused.
        Assert.False(store.AddFolder("shop FITTINGS"));
        store.Add(Install.KioskTemplate, "Shop fittings", "red");
        // One asset can be a favourite in several folders, and an appearance left out reads back
        // as "".
        store.Add(Install.CrateMesh, "Shop fittings");
        store.Touch(Install.DoorTemplate);
        store.Touch(Install.CrateMesh);

        var read = LibraryStore.Load();
        Assert.Equal(["Favorites", "Shop fittings"], read.Folders);
        Assert.Equal([(Install.CrateMesh, "Favorites", ""), (Install.KioskTemplate, "Shop fittings", "red"), (Install.CrateMesh, "Shop fittings", "")],
            read.Favorites.Select(f => (f.Path, f.Folder, f.Appearance)));
        // The most recently touched asset is listed first.
        Assert.Equal([Install.CrateMesh, Install.DoorTemplate], read.Recent);

        // A renamed collection keeps its assets; a deleted one takes them with it, and the asset stays a favourite elsewhere.
        read.RenameFolder("Shop fittings", "Kiosk");
        Assert.True(LibraryStore.Load().IsIn(Install.KioskTemplate, "Kiosk"));
        read.DeleteFolder("Kiosk");
        var after = LibraryStore.Load();
        Assert.Equal(["Favorites"], after.Folders);
        Assert.False(after.IsFavorite(Install.KioskTemplate));
        Assert.True(after.IsFavorite(Install.CrateMesh));
    }
}
