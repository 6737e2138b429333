/*
 * Builds the Edit menu and runs the selection commands, passing each one to the controller's
 * session and doing nothing while there is no controller. Menu items are hooked up through Wire by
 * a numeric id. The align and distribute handlers read their axis and edge back from the clicked
 * item's Tag. Copy and paste move session text through the system clipboard, and the series
 * buttons read the inspector's number boxes. Saving a prefab captures the selection, writes it to
 * the prefab library and reports the outcome through the session's Error and Status.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Studio.Session;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

// Selection operations: the Edit menu, the inspector's transform and arrange buttons
// and the outliner all land here, and each runs the session call the matching bridge op makes.
public sealed partial class MainWindow
{
    /// <summary>
    /// Indexed by axis 0 to 2 to label the align and distribute items, so the order must match the
    /// axis numbers the session takes.
    /// </summary>
    private static readonly string[] AxisNames = ["X", "Y", "Z"];

    /// <summary>The Edit menu: undo, the selection operations, align/distribute and the editing preferences.</summary>
    private MenuBarItem BuildEditMenu()
    {
        var menu = new MenuBarItem { Title = Loc.T("Edit") };
        // Localises the English text and hands the item to Wire with its id; being generic, it
        // returns toggle items as their own type.
        T Item<T>(int id, T item, string english) where T : MenuFlyoutItem
        {
            item.Text = Loc.T(english);
            return Wire(id, item);
        }
        // Undo and Redo come from Parts.Item with a shortcut key instead of going through the
        // local helper.
        menu.Items.Add(Parts.Item(this, 782, "Undo", null, VirtualKey.Z));
        menu.Items.Add(Parts.Item(this, 783, "Redo", null, VirtualKey.Y));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item(790, new MenuFlyoutItem(), "Copy"));
        menu.Items.Add(Item(791, new MenuFlyoutItem(), "Paste"));
        menu.Items.Add(Item(792, new MenuFlyoutItem(), "Paste at the view's centre"));
        menu.Items.Add(Item(784, new MenuFlyoutItem(), "Duplicate"));
        menu.Items.Add(Item(785, new MenuFlyoutItem(), "Delete"));
        menu.Items.Add(Item(788, new MenuFlyoutItem(), "Rename"));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item(786, new MenuFlyoutItem(), "Reset transform"));
        menu.Items.Add(Item(789, new MenuFlyoutItem(), "Drop to ground"));
        var align = new MenuFlyoutSubItem { Text = Loc.T("Align") };
        // Align ids are given out in order, axis first and then each AlignEdge value, starting
        // here; the distribute ids begin at 811, so the align ids have to stay below that.
        int id = 802;
        for (int axis = 0; axis < 3; axis++)
            foreach (StudioSession.AlignEdge edge in Enum.GetValues<StudioSession.AlignEdge>())
            {
                var item = Item(id++, new MenuFlyoutItem(), Loc.F("{0}: {1}", AxisNames[axis], Loc.T(edge.ToString())));
                // OnAlignMenu only acts on a Tag that is exactly an (int, AlignEdge) tuple, so any
                // other shape here makes the item do nothing.
                item.Tag = (axis, edge);
                align.Items.Add(item);
            }
        menu.Items.Add(align);
        var distribute = new MenuFlyoutSubItem { Text = Loc.T("Distribute") };
        for (int axis = 0; axis < 3; axis++)
            distribute.Items.Add(Item(811 + axis, new MenuFlyoutItem { Tag = axis }, Loc.F("Along {0}", AxisNames[axis])));
        menu.Items.Add(distribute);
        menu.Items.Add(Item(814, new MenuFlyoutItem(), "Arrange panel"));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item(787, new MenuFlyoutItem(), "New folder"));
        menu.Items.Add(Item(793, new MenuFlyoutItem(), "Save as prefab…"));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item(794, new MenuFlyoutItem(), "Hide"));
        menu.Items.Add(Item(795, new MenuFlyoutItem(), "Isolate"));
        menu.Items.Add(Item(796, new MenuFlyoutItem(), "Reveal all"));
        menu.Items.Add(Item(797, new MenuFlyoutItem(), "Lock"));
        menu.Items.Add(Item(798, new MenuFlyoutItem(), "Unlock all"));
        menu.Items.Add(Item(799, new MenuFlyoutItem(), "Deselect"));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item(800, new ToggleMenuFlyoutItem(), "Line up placed objects"));
        menu.Items.Add(Item(801, new ToggleMenuFlyoutItem(), "Blender keys"));
        return menu;
    }

    private void OnDelete(object sender, RoutedEventArgs e) => Controller?.Session.DeleteSelected();

    private void OnDuplicate(object sender, RoutedEventArgs e) => Controller?.Session.DuplicateSelected();

    private void OnDropToGround(object sender, RoutedEventArgs e) => Controller?.Session.DropSelectedToGround();

    private void OnFrameSelection(object sender, RoutedEventArgs e) => Controller?.Session.FrameSelection();

    /// <summary>
    /// Passing null to Select clears the selection.
    /// </summary>
    private void OnDeselect(object sender, RoutedEventArgs e) => Controller?.Session.Select(null);

    private void OnResetTransform(object sender, RoutedEventArgs e) => Controller?.Session.ResetSelected();

    private void OnHideSelection(object sender, RoutedEventArgs e) => Controller?.Session.HideSelected();

    private void OnRevealAll(object sender, RoutedEventArgs e) => Controller?.Session.RevealAll();

    private void OnIsolateSelection(object sender, RoutedEventArgs e) => Controller?.Session.ToggleIsolation();

    private void OnExitIsolation(object sender, RoutedEventArgs e) => Controller?.Session.ExitIsolation();

    private void OnLockSelection(object sender, RoutedEventArgs e) => Controller?.Session.ToggleLockSelected();

    private void OnUnlockAll(object sender, RoutedEventArgs e) => Controller?.Session.UnlockAll();

    /// <summary>Copies the selection to the system clipboard as the session's clipboard text.</summary>
    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // The clipboard is left untouched when there is no controller or when the copy gives null
        // or empty text.
        if (Controller?.Session.CopySelection() is not { Length: > 0 } text) return;
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }

    private async void OnPaste(object sender, RoutedEventArgs e) => await PasteFromClipboard(false);

    private async void OnPasteHere(object sender, RoutedEventArgs e) => await PasteFromClipboard(true);

    /// <summary>Pastes LANVORIO clipboard text: where it was copied, or around the point the view's centre looks at.</summary>
    private async Task PasteFromClipboard(bool here)
    {
        if (Controller is not { } v) return;
        DataPackageView view = Clipboard.GetContent();
        // When the clipboard has no text format it is read as an empty string, so nothing is
        // awaited.
        string text = view.Contains(StandardDataFormats.Text) ? await view.GetTextAsync() : "";
        // Text the session cannot parse is reported through the session's Error, and nothing is
        // pasted.
        if (StudioSession.ParseClipboard(text) is not { } content)
        {
            v.Session.Error = Loc.T("The clipboard holds no LANVORIO objects.");
            return;
        }
        // Half of ViewportPixels is the centre pixel, and the session turns it into a placement
        // point; a null point keeps the positions the objects were copied at.
        Vector3? at = here ? v.Session.PlacementPoint(v.ViewportPixels / 2, v.ViewportPixels) : null;
        v.Session.Paste(content, at);
    }

    /// <summary>Aligns the selection; the sender's Tag holds the axis and the edge.</summary>
    private void OnAlignMenu(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ValueTuple<int, StudioSession.AlignEdge> tag })
            Controller?.Session.AlignSelection(tag.Item1, tag.Item2);
    }

    /// <summary>Spaces the selection evenly; the sender's Tag holds the axis.</summary>
    private void OnDistributeMenu(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: int axis })
            Controller?.Session.DistributeSelection(axis);
    }

    /// <summary>Duplicates the selection in a row: count copies, each offset and turned from the one before.</summary>
    private void OnSeries(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s) return;
        // Each box falls back to the default given to Parts.Value, and the count is raised to at
        // least 1 below, so 0 or a negative count still makes one copy.
        int count = (int)Parts.Value(SeriesCount, 1);
        var offset = new Vector3(Parts.Value(SeriesX, 0), Parts.Value(SeriesY, 0), Parts.Value(SeriesZ, 0));
        s.DuplicateSeries(Math.Max(1, count), offset, Parts.Value(SeriesTurn, 0));
    }

    /// <summary>
    /// Sets the series offset to the selection's own size, so the copies stand side by side: along
    /// each axis the offset already points at, or along X when it is still zero.
    /// </summary>
    private void OnSeriesFit(object sender, RoutedEventArgs e)
    {
        // Without a selection size nothing changes.
        if (Controller?.Session.SelectionSize() is not { } size) return;
        var offset = new Vector3(Parts.Value(SeriesX, 0), Parts.Value(SeriesY, 0), Parts.Value(SeriesZ, 0));
        // An all-zero offset counts as +X, so only X receives the size.
        if (offset == Vector3.Zero) offset = Vector3.UnitX;
        // Sign keeps each axis's direction and discards its length, and axes at zero stay zero.
        // For example, offset (-0.5, 0, 3) with size (2, 1, 4) becomes (-2, 0, 4).
        SeriesX.Value = MathF.Sign(offset.X) * size.X;
        SeriesY.Value = MathF.Sign(offset.Y) * size.Y;
        SeriesZ.Value = MathF.Sign(offset.Z) * size.Z;
    }

    private void OnRenameSelection(object sender, RoutedEventArgs e) => RenameSelection();

    /// <summary>Starts renaming the selected object: in place in the outliner when its row is listed, else in the inspector's name box.</summary>
    internal void RenameSelection()
    {
        if (Controller?.Session.SelectedId is not { } id) return;
        // The inspector's name box is the fallback when the outliner cannot start an in-place
        // rename.
        if (BeginOutlinerRename(id)) return;
        ShowTab("Inspector");
        // Focusing and then selecting all lets the first keystroke replace the whole name.
        InspectorNameBox.Focus(FocusState.Programmatic);
        InspectorNameBox.SelectAll();
    }

    private async void OnSavePrefab(object sender, RoutedEventArgs e)
    {
        if (Controller?.Session is not { } s) return;
        if (s.SelectedIds.Count == 0)
        {
            s.Error = Loc.T("Select the objects the prefab should hold first.");
            return;
        }
        // The dialog starts on the primary selected object's name, or on "Prefab" when there is no
        // primary object or it has no name.
        string initial = s.Selected is { } primary ? primary.Name ?? Loc.T("Prefab") : Loc.T("Prefab");
        // A null answer from AskText saves nothing.
        if (await Parts.AskText(this, "Save as prefab", initial, "Save") is { } name)
            await SavePrefab(name);
    }

    /// <summary>Captures the selection as a prefab and saves it to the prefab library; the Prefabs list shows it.</summary>
    internal Task SavePrefab(string name)
    {
        // SavePrefab repeats the empty-selection check so that it does not depend on OnSavePrefab
        // having checked first.
        if (Controller?.Session is not { } s) return Task.CompletedTask;
        if (s.SelectedIds.Count == 0)
        {
            s.Error = Loc.T("Select the objects the prefab should hold first.");
            return Task.CompletedTask;
        }
        // Besides the prefab, CapturePrefab returns the skipped entries, which the status message
        // lists.
        var (prefab, skipped) = s.CapturePrefab(s.SelectedIds, name, null);
        try
        {
            PrefabLibrary.Save(prefab);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            s.Error = ex.Message;
            return Task.CompletedTask;
        }
        // The error is cleared so that an earlier failure does not stay beside the success status.
        s.Error = "";
        s.Status = skipped.Count == 0
            ? Loc.F("Prefab {0} saved with {1} objects.", prefab.Name, prefab.Items.Length)
            : Loc.F("Prefab {0} saved with {1} objects; left out: {2}.", prefab.Name, prefab.Items.Length, string.Join(", ", skipped));
        // The Prefabs list is refreshed so the new prefab shows up.
        RefreshPrefabs();
        // The work is synchronous, so the method returns an already completed task.
        return Task.CompletedTask;
    }
}
