/*
 * Builds and drives the materials UI of the main window: the Add panel's bank grid, the
 * inspector's per-slot tiles for the selected mesh, a flyout picker that puts a material on one
 * slot, and a flyout that edits the slot's project material. RefreshMaterialTiles records which
 * object the tiles belong to and fills _materialTiles. OpenMaterialPicker and OpenMaterialTile
 * index into that list, and ChooseInMaterialPicker resolves a row of _materialChoices, which
 * FillMaterialPicker rebuilds on every search or filter change. Every ball image is queued on one
 * shared MaterialPreviews renderer under an owner key, and each list cancels its owner's pending
 * renders before it is rebuilt.
 */
using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Formats;
using LANVORIO.Studio.Session;
using LANVORIO.Studio.Viewport;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Parts = LANVORIO.Studio.MainWindow.PanelParts;

namespace LANVORIO.Studio;

// Materials: the inspector's slot tiles of the selected mesh, the picker that puts a
// material on a slot, the tile's own view that edits the slot's project material, and the Add
// panel's material bank. Assignments go through ApplyMaterial and ApplyBankMaterial, as the
// bridge's materials ops do.
public sealed partial class MainWindow
{
    /// <summary>One material the picker offers: the mesh's own (restore), a project material or a bank one.</summary>
    private sealed record MaterialChoice(string? Id, string Name, string Source, CustomMaterial? Material, bool Bank);

    /// <summary>
    /// Stays null until MaterialBalls is first read; that property creates it with the session's
    /// preview source at that moment.
    /// </summary>
    private MaterialPreviews? _materialBalls;
    private GridView? _materialBankGrid;
    /// <summary>
    /// Id of the placement the current tiles were built for; ChooseInMaterialPicker and
    /// OpenMaterialTile refuse to act while it is null.
    /// </summary>
    private string? _materialTilesOf;
    /// <summary>
    /// One entry per inspector tile, in slot order, so a tile's index is its position here.
    /// Assigned is null when the slot wears the mesh's own material.
    /// </summary>
    private readonly List<(Button Tile, GameArchiveIndex.SlotInfo Slot, ProjectMaterial? Assigned)> _materialTiles = [];
    /// <summary>
    /// Rows of the open picker; a row's position here is the int stored in its list item's Tag.
    /// </summary>
    private readonly List<MaterialChoice> _materialChoices = [];
    private Flyout? _materialPicker;
    private ListView? _materialPickerList;
    /// <summary>
    /// Index into _materialTiles of the tile the picker was opened on; -1 until a picker has been
    /// opened.
    /// </summary>
    private int _materialPickerTile = -1;

    /// <summary>Renders the material balls off screen, a few per tick.</summary>
    private MaterialPreviews MaterialBalls => _materialBalls ??= new MaterialPreviews(DispatcherQueue) { Source = Controller?.Session.PreviewSource };

    /// <summary>A material ball image; drawn when the material can be shown.</summary>
    private Image MaterialBall(StudioSession s, CustomMaterial? material, int size, object owner)
    {
        // The image is returned empty at once and gets its Source only when the queued render
        // calls back. With no material or no surface it stays blank.
        var image = new Image { Width = size, Height = size };
        if (material is not null && s.DefinitionSurface(material) is { } surface)
            MaterialBalls.Enqueue(owner, surface, size, (bitmap, _) => image.Source = bitmap);
        return image;
    }

    private Grid BuildMaterialPane()
    {
        // Items are tiles built by RefreshMaterialBank, each carrying its MaterialAsset in Tag,
        // which the click handler reads back.
        _materialBankGrid = new GridView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
        _materialBankGrid.ItemClick += (_, e) =>
        {
            if ((e.ClickedItem as FrameworkElement)?.Tag is MaterialAsset asset && Controller?.Session is { } s) ApplyBankToSelection(s, asset);
        };
        _materialBankGrid.RightTapped += OnMaterialBankRightTapped;
        var pane = Parts.Rows(new Grid { RowSpacing = 6 },
            Parts.Hint("Click a material to put it on every slot of the selected meshes you added; the inspector's tiles set one slot."),
            _materialBankGrid);
        // The second row, holding the grid, takes all the height the hint leaves.
        pane.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
        return Wire(154, pane);
    }

    /// <summary>Lists the material bank in the Materials category.</summary>
    private void RefreshMaterialBank(StudioSession s, string text)
    {
        if (_materialBankGrid is null) return;
        // Renders still queued for the old tiles are cancelled before those tiles are cleared.
        MaterialBalls.Cancel(_materialBankGrid);
        // Empty text keeps the whole bank. Otherwise an asset is kept when its name or category
        // contains the text, ignoring case; for example "oak" keeps both "Oak planks" and an asset
        // in category "Oak". The result is sorted by category, then by name.
        MaterialAsset[] bank = [.. s.BankMaterials().Where(a => text.Length == 0
            || a.Name.Contains(text, StringComparison.OrdinalIgnoreCase) || a.Category.Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.Category, StringComparer.OrdinalIgnoreCase).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)];
        _materialBankGrid.Items.Clear();
        foreach (MaterialAsset asset in bank)
        {
            var tile = Parts.Stack(MaterialBall(s, asset.Material, 72, _materialBankGrid),
                new TextBlock { Text = asset.Name, TextTrimming = TextTrimming.CharacterEllipsis }, Parts.Hint(asset.Category));
            tile.Width = 96;
            tile.Tag = asset;
            _materialBankGrid.Items.Add(tile);
        }
        // Empty bank, whether filtered or not, shows the hint on how to fill it instead of a count
        // of zero.
        AddCount.Text = bank.Length == 0 ? Loc.T("The bank is empty: save a material to it from a slot's tile.") : Loc.F("{0} materials in the bank", bank.Length);
    }

    private static void ApplyBankToSelection(StudioSession s, MaterialAsset asset)
    {
        // No selection only sets an error. Otherwise the slot argument is null, which the pane's
        // hint presents as every slot of the selected meshes.
        if (s.SelectedIds.Count == 0) s.Error = Loc.T("Select the meshes to dress first.");
        else s.ApplyBankMaterial(s.SelectedIds, null, asset.Id);
    }

    private void OnMaterialBankRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // The right tap usually hits an inner image or text block, so FindTagged climbs to the
        // tile that carries the asset.
        if (FindTagged<MaterialAsset>(e.OriginalSource) is not { } asset || Controller?.Session is not { } s || _materialBankGrid is null) return;
        e.Handled = true;
        var menu = new MenuFlyout();
        menu.Items.Add(Parts.MenuItem("Put on the selection", (_, _) => ApplyBankToSelection(s, asset), glyph: "\uE790"));
        menu.Items.Add(Parts.MenuItem("Try on the selection (not saved)", (_, _) =>
        {
            // TrialOf returns null when the material can't be shown on the selection; a trial is
            // shown without being saved, and this window is passed as its owner.
            if (s.TrialOf([.. s.SelectedIds], null, asset.Material) is { } trial) s.TryMaterial(trial, this);
            else s.Error = Loc.T("This material cannot be shown on the selection.");
        }, glyph: "\uE7B3"));
        menu.Items.Add(Parts.MenuItem("End the try-on", (_, _) => s.EndTrial(this), glyph: "\uE711"));
        menu.Items.Add(Parts.MenuItem("Rename…", async (_, _) =>
        {
            // Cancelling the prompt yields null and changes nothing; otherwise a copy of the asset
            // with only its Name replaced is saved, keeping its Id.
            if (await Parts.AskText(this, "Rename material", asset.Name, "Rename") is { } name) s.SaveBankMaterial(asset with { Name = name });
        }, glyph: "\uE8AC"));
        menu.Items.Add(Parts.MenuItem("Delete from the bank", async (_, _) =>
        {
            if (await Parts.AskYes(this, "Delete material", Loc.F("Delete {0} from the bank? Meshes already wearing it keep their copy.", asset.Name), "Delete"))
                s.DeleteBankMaterial(asset.Id);
        }, glyph: "\uE74D"));
        // The menu opens at the tap point, measured relative to the bank grid.
        menu.ShowAt(_materialBankGrid, e.GetPosition(_materialBankGrid));
    }

    /// <summary>The Tag of the element that was hit or of its nearest tagged parent.</summary>
    private static T? FindTagged<T>(object? source) where T : class
    {
        // Walks up the Parent chain and stops at the first element whose Tag is a T; returns null
        // when the chain ends without one.
        for (var element = source as FrameworkElement; element is not null; element = element.Parent as FrameworkElement)
            if (element.Tag is T tag) return tag;
        return null;
    }

    /// <summary>The inspector's material tiles: one per slot of the selected mesh, with the material it wears.</summary>
    private void RefreshMaterialTiles(StudioSession s, ScenePlacement o)
    {
        // A placement without a mesh only hides the section; the old tiles are left as they were.
        MaterialsSection.Visibility = Parts.Shown(o.Mesh is not null);
        if (o.Mesh is null) return;
        // An open picker holds a tile index into the list about to be rebuilt, so it is closed
        // first.
        _materialPicker?.Hide();
        MaterialBalls.Cancel(MaterialTiles);
        MaterialTiles.Children.Clear();
        _materialTiles.Clear();
        // Set before the CanWearMaterials check, so when the mesh can't wear materials the tiles
        // list stays empty and the open calls fail their index check.
        _materialTilesOf = o.Id;
        if (!s.CanWearMaterials(o.Id, out string reason))
        {
            MaterialsHint.Text = reason;
            return;
        }
        var slots = s.SlotsOf(o.Id);
        // No slots means SlotsOf could not read them; the hint says so instead of showing an empty
        // section.
        MaterialsHint.Text = slots.Count == 0 ? Loc.T("The mesh's slots can't be read yet (is the game open?).")
            : Loc.T("Click a slot to choose what it wears; the eye button opens the material itself.");
        for (int i = 0; i < slots.Count; i++)
        {
            var (slot, assigned) = slots[i];
            // A fresh copy per pass, because the lambdas would otherwise all capture the single
            // loop variable i and see its final value.
            int index = i;
            // The subtitle shows the assigned project material's name, else the slot's material
            // path without folder or extension, else nothing.
            var tile = new Button
            {
                Tag = index, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = Parts.Row(MaterialBall(s, assigned?.Material, 40, MaterialTiles),
                    Parts.Stack(new TextBlock { Text = slot.Name }, Parts.Hint(assigned?.Name ?? Path.GetFileNameWithoutExtension(slot.Material ?? "") ?? ""))),
            };
            // A plain click opens the picker with no query and the All filter.
            tile.Click += (_, _) => OpenMaterialPicker(index, null, null);
            var view = Parts.ActionButton("", (_, _) => OpenMaterialTile(index), glyph: "\uE7B3");
            ToolTipService.SetToolTip(view, Loc.T("The material itself"));
            view.HorizontalAlignment = HorizontalAlignment.Right;
            var row = Parts.Columns(tile, view);
            // The eye button takes only the width it needs and the slot tile fills the rest.
            row.ColumnDefinitions[1].Width = GridLength.Auto;
            MaterialTiles.Children.Add(row);
            _materialTiles.Add((tile, slot, assigned));
        }
    }

    /// <summary>
    /// Opens the picker on a slot tile: the mesh's own material, the project's materials and the
    /// bank's, narrowed by <paramref name="query"/> and <paramref name="filter"/> (project, bank or all).
    /// Returns the row of the first offered material, -1 when none is offered.
    /// </summary>
    internal int OpenMaterialPicker(int index, string? query, string? filter)
    {
        // No session or an index outside the tiles returns -1 without opening anything.
        if (Controller?.Session is not { } s || index < 0 || index >= _materialTiles.Count) return -1;
        _materialPickerTile = index;
        var search = new TextBox { PlaceholderText = Loc.T("Search materials"), Text = query ?? "" };
        var kinds = Parts.Combo("", [Loc.T("All"), Loc.T("This project"), Loc.T("The bank")]);
        // Matches "project" and "bank" ignoring case; null or any other text selects All.
        kinds.SelectedIndex = filter?.ToLowerInvariant() switch { "project" => 1, "bank" => 2, _ => 0 };
        _materialPickerList = new ListView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true, MaxHeight = 360 };
        // Each item's Tag is its row in _materialChoices.
        _materialPickerList.ItemClick += (_, e) =>
        {
            if ((e.ClickedItem as FrameworkElement)?.Tag is int row) ChooseInMaterialPicker(row);
        };
        search.TextChanged += (_, _) => FillMaterialPicker(s, search.Text, kinds.SelectedIndex);
        kinds.SelectionChanged += (_, _) => FillMaterialPicker(s, search.Text, kinds.SelectedIndex);
        // Filled before the flyout opens, so the return value reflects the initial query and
        // filter.
        FillMaterialPicker(s, search.Text, kinds.SelectedIndex);
        // Only one picker exists at a time; the previous one is closed before it is replaced.
        _materialPicker?.Hide();
        _materialPicker = new Flyout { Content = Parts.Stack(Parts.Caption(Loc.F("Slot {0}", _materialTiles[index].Slot.Name)), Parts.Columns(search, kinds), _materialPickerList) };
        _materialPicker.ShowAt(_materialTiles[index].Tile);
        // When the restore entry is offered it is row 0, so 0 can mean the mesh's own material.
        return _materialChoices.Count > 0 ? 0 : -1;
    }

    private void FillMaterialPicker(StudioSession s, string query, int kinds)
    {
        if (_materialPickerList is null) return;
        _materialChoices.Clear();
        // The restore entry, marked by a null Id, is offered only under All with an empty search.
        if (kinds == 0 && query.Length == 0) _materialChoices.Add(new MaterialChoice(null, Loc.T("The mesh's own material"), Loc.T("restore"), null, false));
        // An empty query matches every name.
        bool Wanted(string name) => query.Length == 0 || name.Contains(query, StringComparison.OrdinalIgnoreCase);
        // Project materials appear under All (0) and This project (1), sorted by name.
        if (kinds != 2)
            _materialChoices.AddRange(s.Document.Materials.Values.Where(m => Wanted(m.Name)).OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .Select(m => new MaterialChoice(m.Id, m.Name, Loc.T("project"), m.Material, false)));
        // Bank materials appear under All (0) and The bank (2), matched by name or category;
        // Source shows the category, or "bank" when it is empty.
        if (kinds != 1)
            _materialChoices.AddRange(s.BankMaterials().Where(a => Wanted(a.Name) || Wanted(a.Category)).OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                .Select(a => new MaterialChoice(a.Id, a.Name, a.Category.Length > 0 ? a.Category : Loc.T("bank"), a.Material, true)));
        // Cancels the renders queued for the rows about to be removed.
        MaterialBalls.Cancel(_materialPickerList);
        _materialPickerList.Items.Clear();
        for (int row = 0; row < _materialChoices.Count; row++)
        {
            MaterialChoice choice = _materialChoices[row];
            var item = Parts.Row(MaterialBall(s, choice.Material, 32, _materialPickerList), Parts.Stack(new TextBlock { Text = choice.Name }, Parts.Hint(choice.Source)));
            item.Tag = row;
            _materialPickerList.Items.Add(item);
        }
    }

    /// <summary>Puts the picker's <paramref name="row"/> on the slot it was opened for; returns the material's name, null when there is no such row.</summary>
    internal string? ChooseInMaterialPicker(int row)
    {
        // Needs a session, a valid row, a tile that still exists and a known object; any miss
        // returns null and applies nothing.
        if (Controller?.Session is not { } s || row < 0 || row >= _materialChoices.Count
            || _materialPickerTile < 0 || _materialPickerTile >= _materialTiles.Count || _materialTilesOf is not { } id) return null;
        MaterialChoice choice = _materialChoices[row];
        string slot = _materialTiles[_materialPickerTile].Slot.Name;
        // The flyout closes before the session is changed.
        _materialPicker?.Hide();
        // A null Id restores the mesh's own material on that slot; a bank row goes through
        // ApplyBankMaterial; a project row is applied by its Id.
        if (choice.Id is null) s.ApplyMaterial([id], slot, null);
        else if (choice.Bank) s.ApplyBankMaterial([id], slot, choice.Id);
        else s.ApplyMaterial([id], slot, choice.Id);
        return choice.Name;
    }

    /// <summary>
    /// Opens a slot tile's own view: the material the slot wears as an editable project material
    /// (the mesh's own is copied in first), its colour and surface, and saving it to the bank.
    /// False when there is no such tile or the slot's material can't be read.
    /// </summary>
    internal bool OpenMaterialTile(int index)
    {
        if (Controller?.Session is not { } s || index < 0 || index >= _materialTiles.Count || _materialTilesOf is not { } id) return false;
        var (tile, slot, assigned) = _materialTiles[index];
        // An assigned material is used as it stands; otherwise MakeSlotMaterial is asked for one,
        // and null from it makes this return false.
        ProjectMaterial? material = assigned ?? s.MakeSlotMaterial(id, slot.Name);
        if (material is null) return false;
        CustomMaterial m = material.Material;
        var name = new TextBox { Header = Loc.T("Name"), Text = material.Name };
        var color = new ColorPicker { IsAlphaEnabled = false, IsMoreButtonVisible = false,
            Color = Parts.ColorOf(new Vector3(m.BaseColor.X, m.BaseColor.Y, m.BaseColor.Z)) };
        var roughness = Parts.Number("Roughness", 0, 1, 0.05);
        // The boxes span 0 to 1, in steps of 0.05.
        roughness.Value = m.Roughness;
        var metalness = Parts.Number("Metalness", 0, 1, 0.05);
        metalness.Value = m.Metalness;
        var sides = Parts.Check("Both sides");
        sides.IsChecked = m.DoubleSided;
        var view = new Flyout();
        view.Content = Parts.Stack(MaterialBall(s, m, 128, MaterialTiles), name, color, Parts.Columns(roughness, metalness), sides,
            Parts.Hint(Loc.F("Worn by {0} objects in the project.", s.Document.ObjectsWearing(material.Id).Count())),
            Parts.Columns(
                Parts.ActionButton("Apply", (_, _) =>
                {
                    // Builds a new record from the original with the edited values; a blank or
                    // whitespace name keeps the old one, and the Parts.Value calls are given the
                    // material's current values as their fallback.
                    s.UpdateProjectMaterial(material with
                    {
                        Name = name.Text.Trim().Length > 0 ? name.Text.Trim() : material.Name,
                        Material = m with
                        {
                            BaseColor = new Vector4(Parts.VectorOf(color.Color), m.BaseColor.W),
                            Roughness = Parts.Value(roughness, m.Roughness), Metalness = Parts.Value(metalness, m.Metalness),
                            DoubleSided = sides.IsChecked == true,
                        },
                    });
                    view.Hide();
                }, glyph: "\uE73E"),
                Parts.ActionButton("Save to the bank", (_, _) =>
                {
                    // A status message appears only when SaveProjectMaterialToBank returns the
                    // saved material.
                    if (s.SaveProjectMaterialToBank(material.Id) is { } saved) s.Status = Loc.F("{0} saved to the material bank.", saved.Name);
                }, glyph: "\uE74E")));
        // The view is anchored to the slot's tile, not to the eye button.
        view.ShowAt(tile);
        return true;
    }
}
