/*
 * Parses sound-bank byte images into lookup tables of events, actions, hierarchy nodes and
 * embedded media locations, then joins the nodes into a tree. Each Add call walks the bank's
 * tagged sections, records index and data offsets, and hands the object section to ReadObjects,
 * which dispatches each object by its kind byte to ReadObject, Source and Base. Random and switch
 * containers keep a copy of their raw bytes, which Link later searches to restore child order, the
 * sequence flag and switch groups once all parent links are known. Add therefore has to be called
 * for every bank before Link, which runs only once. Skipped sections and objects are recorded in
 * Diagnostics as text.
 */
using System.Buffers.Binary;

namespace LANVORIO.Formats.GameAudio;

/// <summary>
/// Source fills Media, Plugin and Stream; the timing fields and SubTrack are set only for
/// music-track clips. IsMedia needs a low nibble of 1 and upper 16 bits other than 0x08: Plugin
/// 0x00010001 passes, 0x00080001 does not.
/// </summary>
public readonly record struct WwiseSource(
    uint Media,
    uint Plugin,
    byte Stream,
    double PlayAt = 0,
    double TrimStart = 0,
    double TrimEnd = 0,
    double Duration = 0,
    int SubTrack = 0)
{
    /// <summary>True for a bank-embedded (statically mapped) media clip.</summary>
    public bool IsMedia => (Plugin & 0xF) is 1 && Plugin >> 16 is not 0x08;
}

/// <summary>
/// One hierarchy object; sound and music-track nodes carry Sources, and containers get Children
/// from Link.
/// </summary>
public sealed class WwiseNode
{
    public uint Id;
    public WwiseKind Kind;
    /// <summary>
    /// Read by Base; 0 means no parent and keeps the node out of every child list Link builds.
    /// </summary>
    public uint Parent;
    /// <summary>Authored volume in decibels (property 0), 0 when the property set carries none.</summary>
    public float Volume;
    /// <summary>Random: true when selection is SEQUENCE, false under the default RANDOM.</summary>
    public bool Sequence;
    /// <summary>Loop count from property 84, the one property that tells looped from one-shot.</summary>
    public int Loop = -1;
    /// <summary>Switch parents: each switch value with the child ids keyed to it.</summary>
    public (uint Value, uint[] Children)[] Switches = Array.Empty<(uint, uint[])>();
    /// <summary>Switch: the default (NONE) value.</summary>
    public uint DefaultSwitch;
    /// <summary>
    /// A sound node holds exactly one source; a music track holds its matched clips or, when none
    /// match, every listed source with zero timing.
    /// </summary>
    public WwiseSource[] Sources = Array.Empty<WwiseSource>();
    /// <summary>
    /// Empty until Link, which fills it sorted by id, or in stored order when the container's bytes
    /// hold a matching list.
    /// </summary>
    public uint[] Children = Array.Empty<uint>();
}

public readonly record struct WwiseAction(ushort Type, uint Target)
{
    /// <summary>Action categories live in the type's high byte.</summary>
    public bool Plays => Type >> 8 is 0x04;

    /// <summary>
    /// Plays and Stops test the same high byte, so a type satisfies at most one: 0x0403 plays,
    /// 0x0103 stops.
    /// </summary>
    public bool Stops => Type >> 8 is 0x01;
}

/// <summary>A static bank's hierarchy table: events, actions, the object tree and the embedded media map.</summary>
public sealed class WwiseHierarchy
{
    /// <summary>
    /// Add rejects any bank whose header version differs from this value.
    /// </summary>
    public const uint SupportedVersion = 150;

    /// <summary>
    /// Event id to its action ids, in stored order.
    /// </summary>
    public Dictionary<uint, uint[]> Events { get; } = new();
    public Dictionary<uint, WwiseAction> Actions { get; } = new();
    /// <summary>
    /// Every table here is filled with TryAdd, so when an id repeats across banks the first one
    /// added is kept.
    /// </summary>
    public Dictionary<uint, WwiseNode> Nodes { get; } = new();
    /// <summary>Bank-embedded media: source id to (bank index within this read, file offset, size in data).</summary>
    public Dictionary<uint, (int Bank, int Offset, int Size)> Embedded { get; } = new();
    /// <summary>
    /// Counts Add calls, including banks rejected for version; each bank's Embedded entries carry
    /// this running index.
    /// </summary>
    public int Banks { get; private set; }
    /// <summary>Why parts of a read were skipped, so a missing sound never turns silent.</summary>
    public List<string> Diagnostics { get; } = new();

    /// <summary>
    /// Set by the first Link call so later calls return at once.
    /// </summary>
    private bool _linked;
    private const int VolumeProperty = 0;
    private const int LoopProperty = 84;
    /// <summary>
    /// Raw bytes of newly added random and switch containers, kept until Link reads them and then
    /// cleared.
    /// </summary>
    private readonly Dictionary<uint, byte[]> _tails = new();

    /// <summary>
    /// Walks the bank as 8-byte headers (tag, signed size), each followed by its payload. Returns
    /// false only for a version mismatch; a truncated bank still returns true with whatever was
    /// read before the bad section.
    /// </summary>
    public bool Add(string name, ReadOnlySpan<byte> bank)
    {
        // The index is taken before any check, so a rejected bank still uses up a number.
        var index = Banks++;
        var pos = 0;
        // Absolute offset of the data payload within this bank, or -1 until a data section is
        // seen.
        var data = -1;
        var index_entries = new List<(uint Id, int Position, int Size)>();
        uint version = 0;
        while (pos + 8 <= bank.Length)
        {
            var tag = BinaryPrimitives.ReadUInt32LittleEndian(bank[pos..]);
            var size = BinaryPrimitives.ReadInt32LittleEndian(bank[(pos + 4)..]);
            var start = pos + 8;
            if (size < 0 || start + size > bank.Length) { Diagnostics.Add(name + ": truncated section"); break; }
            var section = bank[start..(start + size)];
            switch (tag)
            {
                case FourCC.Bkhd:
                    // The version is the first 4 bytes of the header section.
                    version = BinaryPrimitives.ReadUInt32LittleEndian(section);
                    if (version != SupportedVersion)
                    {
                        Diagnostics.Add($"{name}: bank version {version} is not read (expected {SupportedVersion})");
                        return false;
                    }
                    break;
                case FourCC.Didx:
                    // Index entries are 12 bytes (id, offset, size); a trailing partial entry is
                    // ignored.
                    for (var i = 0; i + 12 <= size; i += 12)
                        index_entries.Add((BinaryPrimitives.ReadUInt32LittleEndian(section[i..]),
                                           BinaryPrimitives.ReadInt32LittleEndian(section[(i + 4)..]),
                                           BinaryPrimitives.ReadInt32LittleEndian(section[(i + 8)..])));
                    break;
                case FourCC.Data: data = start; break;
                case FourCC.Hirc: ReadObjects(name, section); break;
            }
            pos = start + size;
        }
        // Index offsets are relative to the data payload: a payload starting at 200 and an entry
        // offset of 16 give offset 216. Without a data section the index entries are dropped.
        if (data >= 0)
            foreach (var e in index_entries)
                Embedded.TryAdd(e.Id, (index, data + e.Position, e.Size));
        return true;
    }

    /// <summary>
    /// The section is a 4-byte count, then per object a kind byte, a 4-byte size and that many
    /// bytes beginning with the object id.
    /// </summary>
    private void ReadObjects(string name, ReadOnlySpan<byte> section)
    {
        var count = BinaryPrimitives.ReadInt32LittleEndian(section);
        var pos = 4;
        // The 9-byte minimum covers kind, size and id; a count smaller than the section holds
        // stops the loop early.
        for (var n = 0; n < count && pos + 9 <= section.Length; n++)
        {
            var type = section[pos];
            var size = BinaryPrimitives.ReadInt32LittleEndian(section[(pos + 1)..]);
            // A size under 4 could not hold the id.
            if (size < 4 || pos + 5 + size > section.Length) { Diagnostics.Add(name + ": truncated object"); break; }
            var obj = section.Slice(pos + 5, size);
            var id = BinaryPrimitives.ReadUInt32LittleEndian(obj);
            try
            {
                // Out-of-range span reads and negative array lengths inside ReadObject surface as
                // the exceptions caught below.
                ReadObject((WwiseKind)type, id, obj);
            }
            // Skipping an unreadable object leaves the rest of the hierarchy intact.
            catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
            {
                Diagnostics.Add($"{name}: object {id} ({(WwiseKind)type}) could not be read");
            }
            // Advancing by the declared size keeps the walk aligned even when the object failed or
            // its kind is not handled.
            pos += 5 + size;
        }
    }

    /// <summary>
    /// Each case reads at fixed offsets after the 4-byte id at the start of d; kinds not listed are
    /// ignored.
    /// </summary>
    private void ReadObject(WwiseKind kind, uint id, ReadOnlySpan<byte> d)
    {
        switch (kind)
        {
            case WwiseKind.Event:
            {
                // The action count is one byte, so an event holds at most 255 actions.
                var n = d[4];
                var actions = new uint[n];
                for (var i = 0; i < n; i++) actions[i] = U32(d, 5 + 4 * i);
                Events.TryAdd(id, actions);
                break;
            }
            case WwiseKind.Action:
                Actions.TryAdd(id, new WwiseAction(BinaryPrimitives.ReadUInt16LittleEndian(d[4..]), U32(d, 6)));
                break;
            case WwiseKind.Sound:
            {
                var p = 4;
                var source = Source(d, ref p);
                var node = new WwiseNode { Id = id, Kind = kind, Sources = [source] };
                Base(d, p, node);
                Nodes.TryAdd(id, node);
                break;
            }
            case WwiseKind.Random or WwiseKind.Switch or WwiseKind.Mixer or WwiseKind.Layer:
            {
                var p = 4;
                var node = new WwiseNode { Id = id, Kind = kind };
                Base(d, p, node);
                // Only the first copy of an id stores its bytes, so a duplicate object cannot
                // replace the tail that Link reads.
                if (Nodes.TryAdd(id, node) && kind is WwiseKind.Random or WwiseKind.Switch)
                    _tails[id] = d.ToArray();
                break;
            }
            case WwiseKind.MusicSegment or WwiseKind.MusicSwitch or WwiseKind.MusicRandom:
            {
                var node = new WwiseNode { Id = id, Kind = kind };
                // Music objects insert an entry/exit-type byte ahead of the base parameters.
                Base(d, 5, node);
                Nodes.TryAdd(id, node);
                break;
            }
            case WwiseKind.MusicTrack:
            {
                var p = 5;
                // A byte at offset 4 is skipped; the source count and sources follow, then the
                // clip list, a playlist, and the base parameters last.
                var sources = new WwiseSource[I32(d, p)]; p += 4;
                for (var i = 0; i < sources.Length; i++) sources[i] = Source(d, ref p);
                var count = I32(d, p); p += 4;
                var used = new List<WwiseSource>(count);
                for (var i = 0; i < count; i++, p += 44)
                {
                    var clip = I32(d, p);
                    var media = U32(d, p + 4);
                    var play = F64(d, p + 12);
                    var trim_start = F64(d, p + 20);
                    var trim_end = F64(d, p + 28);
                    var duration = F64(d, p + 36);
                    // Track indices are one past the source index, never the right join.
                    var source = Array.Find(sources, s => s.Media == media);
                    // Times are divided by 1000: a play value of 2500 becomes 2.5.
                    if (source.Media != 0) used.Add(source with
                    {
                        PlayAt = play / 1000,
                        TrimStart = trim_start / 1000,
                        TrimEnd = trim_end / 1000,
                        Duration = duration / 1000,
                        SubTrack = clip
                    });
                }
                // A 4-byte field follows the clip list only when there is at least one clip.
                if (count > 0) p += 4;
                var playlist = I32(d, p); p += 4;
                // Each playlist entry is 12 bytes plus 12 for every item counted at its offset 8;
                // entries are only skipped to reach Base.
                for (var i = 0; i < playlist; i++) p += 12 + I32(d, p + 8) * 12;
                // Without matched clips the node falls back to the raw sources, whose timing
                // fields stay 0.
                var node = new WwiseNode { Id = id, Kind = kind, Sources = used.Count > 0 ? used.ToArray() : sources };
                Base(d, p, node);
                Nodes.TryAdd(id, node);
                break;
            }
        }
    }

    /// <summary>
    /// Reads plugin, stream byte and media id, then moves p past a fixed 14-byte record; when the
    /// plugin's low nibble is 2, a 4-byte length and that many bytes follow and are skipped too.
    /// </summary>
    private static WwiseSource Source(ReadOnlySpan<byte> d, ref int p)
    {
        var plugin = U32(d, p);
        var stream = d[p + 4];
        var media = U32(d, p + 5);
        p += 14;
        if ((plugin & 0xF) is 2) p += 4 + I32(d, p);
        return new WwiseSource(media, plugin, stream);
    }

    /// <summary>
    /// Skips fields by their counts to reach the parent id and property list, and writes only
    /// Parent, Volume and Loop; p is a copy, so the caller's position does not move.
    /// </summary>
    private static void Base(ReadOnlySpan<byte> d, int p, WwiseNode node)
    {
        p += 1;
        var overrides = d[p++];
        // Override entries take 6 bytes each plus one extra byte, present only when the count is
        // nonzero.
        if (overrides > 0) p += 1 + overrides * 6;
        p += 1;
        var fx = d[p++];
        p += fx * 6;
        p += 4;
        node.Parent = U32(d, p); p += 4;
        p += 1;
        // Property ids come first, one byte each, and their 4-byte values follow in the same
        // order: with 3 properties the second value sits at p + 3 + 4.
        var props = d[p++];
        for (var i = 0; i < props; i++)
        {
            var value_at = p + props + 4 * i;
            // Volume and Loop change only when their ids are present; otherwise they keep 0 and
            // -1.
            if (d[p + i] is VolumeProperty) node.Volume = BinaryPrimitives.ReadSingleLittleEndian(d[value_at..]);
            else if (d[p + i] is LoopProperty) node.Loop = I32(d, value_at);
        }
    }

    /// <summary>Joins child lists from the object table (parent link) and the container tails (order and switches).</summary>
    public void Link()
    {
        // Must follow every Add, since later calls do nothing.
        if (_linked) return;
        _linked = true;
        var children = new Dictionary<uint, List<uint>>();
        foreach (var node in Nodes.Values)
            if (node.Parent != 0)
            {
                // A parent id with no node of its own collects children here but is ignored at the
                // next step.
                if (!children.TryGetValue(node.Parent, out var list)) children[node.Parent] = list = [];
                list.Add(node.Id);
            }
        foreach (var (parent, list) in children)
            if (Nodes.TryGetValue(parent, out var node)) { list.Sort(); node.Children = list.ToArray(); }
        // Tails are read after all child lists exist, since FindChildren searches for exactly
        // those sets.
        foreach (var (id, d) in _tails) ReadContainerTail(id, d);
        _tails.Clear();
    }

    private void ReadContainerTail(uint id, ReadOnlySpan<byte> d)
    {
        // Containers without children have nothing to match and keep their defaults.
        if (!Nodes.TryGetValue(id, out var node) || node.Children.Length == 0) return;
        var at = FindChildren(d, node.Children);
        if (at < 0) return;
        var count = node.Children.Length;
        var order = new uint[count];
        for (var i = 0; i < count; i++) order[i] = U32(d, at + 4 + 4 * i);
        node.Children = order;
        var after = at + 4 + 4 * count;
        // For random containers the byte two before the child count holds the mode, 1 meaning
        // sequence.
        if (node.Kind is WwiseKind.Random && at >= 2) node.Sequence = d[at - 2] is 1;
        else if (node.Kind is WwiseKind.Switch && at >= 10)
        {
            // The default value sits five bytes before the child count; switch groups follow the
            // child list.
            node.DefaultSwitch = U32(d, at - 5);
            if (after + 4 > d.Length) return;
            var groups = I32(d, after);
            var p = after + 4;
            // A group count outside 0 to 4096 leaves Switches empty; a group overrunning the
            // buffer discards all groups read, while a buffer ending between groups keeps those
            // already read.
            if (groups < 0 || groups > 4096) return;
            var list = new List<(uint Value, uint[] Children)>(groups);
            for (var i = 0; i < groups && p + 8 <= d.Length; i++)
            {
                var value = U32(d, p); var n = I32(d, p + 4);
                p += 8;
                if (n < 0 || p + 4 * n > d.Length) return;
                var kids = new uint[n];
                for (var k = 0; k < n; k++) kids[k] = U32(d, p + 4 * k);
                p += 4 * n;
                list.Add((value, kids));
            }
            node.Switches = list.ToArray();
        }
    }

    /// <summary>
    /// Scans backward from the last offset where a count plus ids fits, down to 12, for a count
    /// equal to the child count followed by ids all in the set. With children 7 and 9 it seeks the
    /// value 2 followed by two ids, each 7 or 9, in any order.
    /// </summary>
    private static int FindChildren(ReadOnlySpan<byte> d, uint[] children)
    {
        var length = 4 + 4 * children.Length;
        var set = new HashSet<uint>(children);
        for (var at = d.Length - length; at >= 12; at--)
        {
            if (I32(d, at) != children.Length) continue;
            var hit = true;
            for (var i = 0; i < children.Length && hit; i++) hit = set.Contains(U32(d, at + 4 + 4 * i));
            if (hit) return at;
        }
        return -1;
    }

    /// <summary>
    /// Each helper slices from p, so a position past the end throws ArgumentOutOfRangeException,
    /// which ReadObjects catches.
    /// </summary>
    private static uint U32(ReadOnlySpan<byte> d, int p) => BinaryPrimitives.ReadUInt32LittleEndian(d[p..]);
    private static int I32(ReadOnlySpan<byte> d, int p) => BinaryPrimitives.ReadInt32LittleEndian(d[p..]);
    private static double F64(ReadOnlySpan<byte> d, int p) => BinaryPrimitives.ReadDoubleLittleEndian(d[p..]);

    /// <summary>FNV-1 over the name, lower cased: the engine's event and object id function.</summary>
    public static uint Hash(string name)
    {
        // Multiplies by the FNV prime and then XORs each byte, the FNV-1 order; each char is
        // lowercased and cut to its low byte, so "A" and "a" hash alike and characters above 255
        // lose their high bits.
        var hash = 2166136261u;
        foreach (var c in name) { hash *= 16777619; hash ^= (byte)char.ToLowerInvariant(c); }
        return hash;
    }
}
