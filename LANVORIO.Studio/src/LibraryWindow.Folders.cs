using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LANVORIO.Studio;

public sealed partial class LibraryWindow : Window
{
    /// <summary>Add one entry with an icon to a context menu.</summary>
    private static void AddMenuItem(MenuFlyout menu, string text, string glyph, Action action, bool enabled = true)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph }, IsEnabled = enabled };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    /// <summary>Rename a favorites folder; the scope follows it when it was the one shown.</summary>
    private async void RenameFolder(string folder)
    {
        var name = await this.AskName(Loc.T("Rename folder"), folder, "Rename");
        // A null name returns before anything is renamed.
        if (name is null)
        {
            return;
        }
        this._store.RenameFolder(folder, name);
        // The store refuses a blank name or one another folder has, and then keeps the old name.
        if (this._scope?.Value == folder && !this._store.Folders.Contains(folder))
        {
            // The scope and stored ScopeValue switch to the trimmed name so the view stays on the
            // renamed folder.
            this._scope = new LibraryNavItem("Folder", name.Trim(), "\uE8B7", name.Trim());
            this._store.ScopeValue = name.Trim();
        }
        this.BuildFolders();
        this.UpdateCounts();
        if (this._scope?.Kind == "Folder")
        {
            this.ScopeTitle.Text = this._scope.Title;
        }
    }

    /// <summary>Delete a favorites folder, asking first when it still holds favorites (game files are not touched).</summary>
    private async void DeleteFolder(string folder)
    {
        var count = this._store.Favorites.Count(f => f.Folder == folder);
        // An empty folder is deleted without asking.
        if (count > 0 && !await this.Confirm(
                Loc.F("Delete {0}?", folder),
                Loc.F("Its {0} favorite{1} will be removed from this folder (the game files are not touched).", count, count == 1 ? "" : "s"),
                "Delete"))
        {
            return;
        }
        this._store.DeleteFolder(folder);
        // Items already marked favorite are re-checked against the store, since the folder's
        // deletion can leave their flags stale.
        foreach (var item in this._all.Where(i => i.IsFavorite))
        {
            item.IsFavorite = this._store.IsFavorite(item.Key);
        }
        this.BuildFolders();
        this.UpdateCounts();
        this.UpdateFavoriteState();
        // A deleted folder that was being shown falls back to all favorites.
        if (this._scope?.Value == folder)
        {
            this.SelectScope("AllFavorites", null);
        }
    }
}
