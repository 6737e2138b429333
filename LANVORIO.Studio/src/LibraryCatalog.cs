/*
 * Groups archive assets into fixed browser categories and filters out collision, proxy and similar
 * helper meshes by matching lowercase backslash-separated path fragments. Build combines the
 * index's meshes and ".ent" resources into one list of LibraryItem, sorted in the order of the
 * Categories table. Search then ranks any subset of that list against a space-separated query. The
 * category titles returned by CategoryOf must all appear in Categories, because Build looks each
 * one up in a dictionary made from that table.
 */
using LANVORIO.Formats;
using LANVORIO.Studio.Session;

namespace LANVORIO.Studio;

/// <summary>Default categories with their glyphs.</summary>
internal static class LibraryCatalog
{
    /// <summary>
    /// The order of this table is the order of sections in the built catalog, and every title
    /// CategoryOf can return has an entry here.
    /// </summary>
    public static readonly (string Title, string Glyph)[] Categories =
    [
        ("Decoration", "\uE790"), ("Furniture", "\uE7B8"), ("Architecture", "\uEB3C"),
        ("Devices", "\uE7F4"), ("Doors", "\uE8A1"), ("Vegetation", "\uE8BE"), ("Vehicles", "\uE804"),
        ("Characters", "\uE77B"), ("Weapons and items", "\uEB4E"), ("Effects", "\uF133"),
        ("Environment", "\uE774"), ("Quests", "\uE7C1"), ("Other", "\uEA86"),
    ];

    public static string CategoryOf(string path)
    {
        // The checks are ordered and the first match wins. For example,
        // "base\gameplay\devices\doors\a.mesh" becomes Doors before the Devices rule is tried, and
        // "\environment\decoration\" is tested before the broader "\environment\".
        var p = path.ToLowerInvariant();
        if (p.Contains("\\devices\\doors\\") || p.Contains("\\decoration\\doors\\")) return "Doors";
        if (p.Contains("\\gameplay\\devices\\") || p.Contains("\\decoration\\electronics\\")) return "Devices";
        if (p.Contains("\\furniture\\")) return "Furniture";
        if (p.Contains("\\vegetation\\") || p.Contains("\\foliage\\") || p.Contains("\\trees\\")) return "Vegetation";
        if (p.Contains("\\environment\\decoration\\")) return "Decoration";
        if (p.Contains("\\environment\\architecture\\") || p.Contains("\\buildings\\")) return "Architecture";
        // The StartsWith rules only match paths rooted at "base\" or "ep1\", while Contains rules
        // match at any depth.
        if (p.StartsWith("base\\vehicles\\") || p.StartsWith("ep1\\vehicles\\")) return "Vehicles";
        if (p.StartsWith("base\\characters\\") || p.StartsWith("ep1\\characters\\")) return "Characters";
        if (p.Contains("\\weapons\\") || p.Contains("\\items\\")) return "Weapons and items";
        if (p.Contains("\\fx\\")) return "Effects";
        if (p.Contains("\\environment\\")) return "Environment";
        if (p.StartsWith("base\\quest\\") || p.StartsWith("ep1\\quest\\")) return "Quests";
        return "Other";
    }

    /// <summary>Collision/external/proxy assets: not interesting for the content browser.</summary>
    private static bool Hidden(string path)
    {
        var p = path.ToLowerInvariant();
        return p.Contains("\\_external\\") || p.Contains("\\road_meshes\\") || p.Contains("\\_global\\terrain\\")
            || p.Contains("\\proxy\\") || p.EndsWith("_proxy.mesh") || p.EndsWith("_mproxy.mesh")
            || p.Contains("\\collision") || p.Contains("_shadow.mesh");
    }

    /// <summary>Builds the full catalog: meshes plus all entities.</summary>
    public static List<LibraryItem> Build(GameArchiveIndex index)
    {
        var items = new List<LibraryItem>();
        foreach (var mesh in index.Meshes)
        {
            //root-level meshes have no real path: not for the browser
            if (!mesh.Path.Contains('\\') || Hidden(mesh.Path)) continue;
            items.Add(new LibraryItem(mesh, false, CategoryOf(mesh.Path)));
        }
        foreach (var entity in index.ResourcesWithExtension(".ent"))
        {
            if (Hidden(entity.Path)) continue;
            items.Add(new LibraryItem(entity, true, CategoryOf(entity.Path)));
        }
        // Maps each category title to its position in the table, for example Furniture to 1 and
        // Other to 12, so categories sort by that index and not alphabetically.
        var order = Categories.Select((c, i) => (c.Title, i)).ToDictionary(c => c.Title, c => c.i);
        //by category, then name
        items.Sort((a, b) => order[a.Category] != order[b.Category] ? order[a.Category].CompareTo(order[b.Category])
            //real names first, internal ids (Meta_0265889473) last of their category
            : a.IsGenerated != b.IsGenerated ? a.IsGenerated.CompareTo(b.IsGenerated)
            : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return items;
    }

    public static List<LibraryItem> Search(IEnumerable<LibraryItem> source, string query, int limit)
    {
        // Every token must match the name or the folder for an item to be kept. A query with only
        // spaces yields no tokens and returns the first items in the order given.
        var tokens = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return source.Take(limit).ToList();
        //crude ranking: prefix of the name > substring of the name > folder
        var scored = new List<(int Score, LibraryItem Item)>();
        foreach (var item in source)
        {
            int score = 0;
            bool match = true;
            foreach (var token in tokens)
            {
                // Each token scores 4 for a name prefix, 3 for a name substring or 1 for a folder
                // match. So "red chair" against "chair_red" scores 3+4=7.
                if (item.SearchName.StartsWith(token, StringComparison.Ordinal)) score += 4;
                else if (item.SearchName.Contains(token, StringComparison.Ordinal)) score += 3;
                else if (item.SearchFolder.Contains(token, StringComparison.Ordinal)) score += 1;
                else { match = false; break; }
            }
            // Generated names lose 3 points, so a token that is a name prefix scores like a folder
            // hit.
            if (match) scored.Add((item.IsGenerated ? score - 3 : score, item));
        }
        // When scores are equal, shorter names come first, then names sort case-insensitively.
        return scored.OrderByDescending(s => s.Score).ThenBy(s => s.Item.Name.Length)
            .ThenBy(s => s.Item.Name, StringComparer.OrdinalIgnoreCase).Take(limit)
            .Select(s => s.Item).ToList();
    }
}
