using System.Buffers.Binary;
using System.Numerics;

namespace LANVORIO.Core.Navigation;

/// <summary>
/// A triangle of a tile: three vertex indices, the area it belongs to, its flags and its kind.
/// </summary>
public readonly record struct NavTriangle(int A, int B, int C, NavArea Area,
    ushort Flags = NavTile.DefaultFlags, NavPolyKind Kind = NavPolyKind.Ground);

/// <summary>
/// One navigation tile, 32.4×32.4 m, with 5×5 tiles (162 m) to a map block. A tile holds its
/// polygons (the ground polygons first, then one per off-mesh link), the link slots, detail
/// meshes, a bounding-volume tree and the off-mesh links, in the binary tile format.
/// </summary>
public sealed class NavTile
{
    // Header: magic "DNAV" (1145979222) and format 8.
    public const int Magic = 0x444E4156;

    public const int Version = 8;

    public const float Size = 32.4f;     // tile edge
    public const float CellSize = 0.1f;  // the tile grid's step
    public const float CellHeight = 0.3f;
    /// <summary>
    /// 324 cells of 0.1 m span the 32.4 m edge.
    /// </summary>
    public const int Cells = 324;        // cells per tile edge

    public const int PerBlock = 5;       // tiles per map block edge
    public const float BlockSize = PerBlock * Size;

    public const ushort BorderEdge = 0x8000;
    public const int East = 0, North = 2, West = 4, South = 6;
    public const ushort DefaultFlags = 0b11;

    private const uint PlainTriangle = 0x15020100u;

    // Element sizes of each section, in bytes.
    private const int HeaderSize = 0x64;
    private const int PolySize = 0x14;
    private const int LinkSize = 0x10;
    private const int DetailSize = 0xc;
    private const int NodeSize = 0x10;
    private const int OffMeshSize = 0x28;

    public int X;
    public int Y;
    public int Layer;
    public uint UserId;
    public float BvQuantFactor = 10f;
    public float AgentHeight;
    public float AgentRadius;
    public float AgentClimb;
    public Vector3 Minimum;
    public Vector3 Maximum;
    public int LinkCapacity;
    public int FirstLinkPoly;  // count of ground polygons
    public int GroundCount => FirstLinkPoly;
    /// <summary>
    /// Any radius over 1 m counts as a vehicle: Human's 0.3 m is below that and Vehicle's 1.5 m
    /// above.
    /// </summary>
    public NavAgent Agent => AgentRadius > 1f ? NavAgent.Vehicle : NavAgent.Human;

    public Vector3[] Vertices = [];
    public NavPoly[] Polys = [];
    public NavDetail[]? Details;   // null: the trivial detail meshes of a plain tile
    public NavBvNode[] Tree = [];
    public NavOffMeshLink[] Links = [];
    public Vector3[] DetailVertices = [];
    public uint[] DetailTriangles = [];

    /// <summary>The block a tile belongs to (tiles are numbered across the whole map).</summary>
    public static int Block(int tile) => (int)Math.Floor(tile / (double)PerBlock);

    /// <summary>World coordinate of a tile's near edge along one axis.</summary>
    public static float Edge(int tile)
    {
        // Floor division keeps negative tiles in the right block: tile -1 is in block -1, at edge
        // -162 + 4·32.4 = -32.4.
        int block = Block(tile);
        // Example: tile 7 is block 1, 162 + 2·32.4 = 226.8.
        return block * BlockSize + (tile - block * PerBlock) * Size;
    }

    public static float FarEdge(int tile) => Edge(tile) + Size;

    /// <summary>The tile containing a world position.</summary>
    public static (int X, int Y) At(float x, float y) => ((int)MathF.Floor(x / Size), (int)MathF.Floor(y / Size));

    /// <summary>Ground polygons come first, the links after, so a link's new polygon is appended.</summary>
    public byte[] Write()
    {
        int ground = GroundCount;
        int links = Links.Length;
        // Read requires the detail count to equal the polygon count minus the off-mesh count, so
        // the links must be exactly the polygons after the ground ones.
        if (Polys.Length != ground + links)
            throw new InvalidOperationException("A navigation tile's links must be its last polygons.");
        if (Details is not null && Details.Length != ground)
            throw new InvalidOperationException("A navigation tile needs one detail mesh per ground polygon.");

        // A plain tile stores one four-byte triangle per ground polygon and no detail vertices,
        // whatever DetailTriangles and DetailVertices hold.
        int triangleCount = Details is null ? ground : DetailTriangles.Length;
        int detailVertexCount = Details is null ? 0 : DetailVertices.Length;
        // The size is summed from the same counts the header records, so Read's length check
        // accepts exactly what this writes; a plain tile adds no detail vertices and one triangle
        // per ground polygon.
        byte[] data = new byte[HeaderSize + DetailSize * Vertices.Length + PolySize * Polys.Length
            + LinkSize * LinkCapacity + DetailSize * ground + DetailSize * detailVertexCount
            + 4 * triangleCount + NodeSize * Tree.Length + OffMeshSize * links];
        var writer = new Writer(data);
        writer.Int(Magic);
        writer.Int(Version);
        writer.Int(X);
        writer.Int(Y);
        writer.Int(Layer);
        writer.Int((int)UserId);
        writer.Int(Polys.Length);
        writer.Int(Vertices.Length);
        writer.Int(LinkCapacity);
        writer.Int(ground);        // detail mesh count: one per ground polygon
        writer.Int(detailVertexCount);
        writer.Int(triangleCount);
        writer.Int(Tree.Length);
        writer.Int(links);         // off-mesh connections
        writer.Int(FirstLinkPoly);
        writer.Float(AgentHeight);
        writer.Float(AgentRadius);
        writer.Float(AgentClimb);
        writer.Point(Minimum);
        writer.Point(Maximum);
        writer.Float(BvQuantFactor);

        foreach (Vector3 vertex in Vertices) writer.Point(vertex);

        foreach (NavPoly poly in Polys.AsSpan())
        {
            // The first-link field is always written as zero and Read skips it, so no link index
            // survives a round trip.
            writer.Int(0);                 // first link (unlinked at build time)
            writer.Short(poly.A);
            writer.Short(poly.B);
            writer.Short(poly.C);
            writer.Short(poly.NeighbourA);
            writer.Short(poly.NeighbourB);
            writer.Short(poly.NeighbourC);
            writer.Short(poly.Flags);
            writer.Byte(poly.VertexCount);
            // Area keeps the low six bits and Kind the top two, so an area above 63 loses its high
            // bits and a kind above 3 is cut to two bits.
            writer.Byte((byte)(((byte)poly.Area & 0x3f) | ((byte)poly.Kind << 6)));
        }

        // The link slots are left empty.
        writer.Skip(LinkSize * LinkCapacity);

        if (Details is null)
        {
            // A plain tile's detail meshes are trivial: each ground polygon gets one triangle.
            for (int poly = 0; poly < ground; poly++)
            {
                writer.Int(0);      // no extra vertices
                // Detail mesh i points at triangle i, matching the one plain triangle per polygon
                // written below.
                writer.Int(poly);   // its own triangle
                writer.Byte(0);     // no extra vertices
                writer.Byte(1);     // one triangle
                writer.Skip(2);
            }

            // Read treats a tile as plain only when every detail mesh has this exact shape and
            // every triangle equals PlainTriangle, so changing either breaks the round trip.
            for (int poly = 0; poly < ground; poly++) writer.Int((int)PlainTriangle);
        }
        else
        {
            foreach (NavDetail detail in Details.AsSpan())
            {
                writer.Int((int)detail.VertexBase);
                writer.Int((int)detail.TriangleBase);
                writer.Byte(detail.VertexCount);
                writer.Byte(detail.TriangleCount);
                // The two bytes after the counts are carried through unchanged as Rest.
                writer.Short(detail.Rest);
            }

            foreach (Vector3 vertex in DetailVertices) writer.Point(vertex);

            foreach (uint triangle in DetailTriangles) writer.Int((int)triangle);
        }

        foreach (NavBvNode node in Tree.AsSpan())
        {
            writer.Short(node.MinX);
            writer.Short(node.MinUp);
            writer.Short(node.MinY);
            writer.Short(node.MaxX);
            writer.Short(node.MaxUp);
            writer.Short(node.MaxY);
            writer.Int(node.Index);
        }

        foreach (NavOffMeshLink link in Links.AsSpan())
        {
            writer.Point(link.Start);
            writer.Point(link.End);
            writer.Float(link.Radius);
            writer.Short(link.Poly);
            writer.Byte(link.Flags);
            writer.Byte(link.Side);
            writer.Long(link.Id);
        }

        return data;
    }

    private ref struct Reader(ReadOnlySpan<byte> source)
    {
        private readonly ReadOnlySpan<byte> data = source;
        private int at;

        public void Skip(int bytes) => at += bytes;

        public int Int() { int value = BinaryPrimitives.ReadInt32LittleEndian(data[at..]); at += 4; return value; }
        public ushort Short() { ushort value = BinaryPrimitives.ReadUInt16LittleEndian(data[at..]); at += 2; return value; }
        public ulong Long() { ulong value = BinaryPrimitives.ReadUInt64LittleEndian(data[at..]); at += 8; return value; }
        public byte Byte() => data[at++];
        public float Float() { float value = BinaryPrimitives.ReadSingleLittleEndian(data[at..]); at += 4; return value; }

        // Stored as x, z, y.
        public Vector3 Point() { float x = Float(), z = Float(), y = Float(); return new(x, y, z); }
    }

    private ref struct Writer(Span<byte> target)
    {
        private readonly Span<byte> data = target;
        private int at;

        public void Skip(int bytes) => at += bytes;

        public void Int(int v) { BinaryPrimitives.WriteInt32LittleEndian(data[at..], v); at += 4; }
        public void Short(ushort v) { BinaryPrimitives.WriteUInt16LittleEndian(data[at..], v); at += 2; }
        public void Long(ulong v) { BinaryPrimitives.WriteUInt64LittleEndian(data[at..], v); at += 8; }
        public void Byte(byte v) => data[at++] = v;
        public void Float(float v) { BinaryPrimitives.WriteSingleLittleEndian(data[at..], v); at += 4; }

        // Stored as x, z, y.
        public void Point(Vector3 v) { Float(v.X); Float(v.Z); Float(v.Y); }
    }

    /// <summary>
    /// Whether a byte stream is the tile format — the magic and format number are fixed.
    /// </summary>
    public static bool IsTile(ReadOnlySpan<byte> data) =>
        data.Length >= HeaderSize
        && BinaryPrimitives.ReadInt32LittleEndian(data) == Magic
        && BinaryPrimitives.ReadInt32LittleEndian(data[4..]) == Version;

    public static NavTile Read(ReadOnlySpan<byte> data)
    {
        // Only the header is checked here; the section lengths are checked after the counts are
        // read.
        if (!IsTile(data)) throw new InvalidDataException("Not a navigation tile of the game (DNAV version 8).");

        var reader = new Reader(data);
        reader.Skip(8); // magic, version
        var tile = new NavTile
        {
            X = reader.Int(), Y = reader.Int(), Layer = reader.Int(), UserId = (uint)reader.Int()
        };

        int polyCount = reader.Int(), vertexCount = reader.Int(), linkCapacity = reader.Int();
        int detailCount = reader.Int(), detailVertexCount = reader.Int(), detailTriangleCount = reader.Int();
        int nodeCount = reader.Int(), offMeshCount = reader.Int();
        tile.LinkCapacity = linkCapacity;
        tile.FirstLinkPoly = reader.Int();
        tile.AgentHeight = reader.Float();
        tile.AgentRadius = reader.Float();
        tile.AgentClimb = reader.Float();
        tile.Minimum = reader.Point();
        tile.Maximum = reader.Point();
        tile.BvQuantFactor = reader.Float();

        // The detail mesh count is one per ground polygon, so a mismatch means the bytes aren't
        // the tile format.
        long expected = HeaderSize + DetailSize * (long)vertexCount + PolySize * (long)polyCount
            + LinkSize * (long)linkCapacity + DetailSize * (long)detailCount
            + DetailSize * (long)detailVertexCount + 4L * detailTriangleCount + NodeSize * (long)nodeCount
            + OffMeshSize * (long)offMeshCount;
        // The sum is taken in long so large counts cannot overflow into a matching length;
        // negative counts are rejected before any array is sized.
        if (polyCount < 0 || vertexCount < 0 || linkCapacity < 0
            || detailCount != polyCount - offMeshCount || detailTriangleCount < detailCount
            || expected != data.Length)
            throw new InvalidDataException(
                $"Navigation tile ({tile.X}; {tile.Y}): unexpected layout ({data.Length} bytes for {expected}).");

        tile.Vertices = new Vector3[vertexCount];
        for (int i = 0; i < vertexCount; i++) tile.Vertices[i] = reader.Point();

        tile.Polys = new NavPoly[polyCount];
        for (int i = 0; i < polyCount; i++)
        {
            reader.Skip(4); // first link
            ushort a = reader.Short(), b = reader.Short(), c = reader.Short();
            ushort na = reader.Short(), nb = reader.Short(), nc = reader.Short();
            ushort flags = reader.Short();
            byte polyVertexCount = reader.Byte();
            byte areaAndKind = reader.Byte();
            tile.Polys[i] = new NavPoly(a, b, c, na, nb, nc, flags, polyVertexCount,
                (NavArea)(areaAndKind & 0x3f), (NavPolyKind)(areaAndKind >> 6));
        }

        reader.Skip(LinkSize * linkCapacity);

        var details = new NavDetail[detailCount];
        // A tile is plain only with no detail vertices, one triangle per detail mesh, and every
        // mesh and triangle matching what Write emits for a plain tile.
        bool plain = detailVertexCount == 0 && detailTriangleCount == detailCount;
        for (int i = 0; i < detailCount; i++)
        {
            details[i] = new NavDetail((uint)reader.Int(), (uint)reader.Int(), reader.Byte(), reader.Byte(), reader.Short());
            plain &= details[i] == new NavDetail(0, (uint)i, 0, 1, 0);
        }

        tile.DetailVertices = new Vector3[detailVertexCount];
        for (int i = 0; i < detailVertexCount; i++) tile.DetailVertices[i] = reader.Point();

        tile.DetailTriangles = new uint[detailTriangleCount];
        for (int i = 0; i < detailTriangleCount; i++)
        {
            tile.DetailTriangles[i] = (uint)reader.Int();
            plain &= tile.DetailTriangles[i] == PlainTriangle;
        }

        // A plain tile's detail meshes are all the same, so they're stored that way and rebuilt.
        if (plain)
        {
            // Details stays null so Write regenerates the same trivial meshes; DetailVertices is
            // already empty because plain needs zero detail vertices.
            tile.DetailTriangles = [];
        }
        else
        {
            tile.Details = details;
        }

        tile.Tree = new NavBvNode[nodeCount];
        for (int i = 0; i < nodeCount; i++)
            tile.Tree[i] = new NavBvNode(reader.Short(), reader.Short(), reader.Short(),
                reader.Short(), reader.Short(), reader.Short(), reader.Int());

        tile.Links = new NavOffMeshLink[offMeshCount];
        for (int i = 0; i < offMeshCount; i++)
            tile.Links[i] = new NavOffMeshLink(reader.Point(), reader.Point(), reader.Float(),
                reader.Short(), reader.Byte(), reader.Byte(), reader.Long());

        return tile;
    }
}
