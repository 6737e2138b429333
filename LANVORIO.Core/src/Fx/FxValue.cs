using System.Numerics;

namespace LANVORIO.Core.Fx;

/// <summary>
/// A per-spawn value that varies: never, by a random draw between two
/// constants, by a straight blend from A to B over the owner's age (held at
/// the ends), or through keyed curves, one per channel.
/// </summary>
public sealed class FxValue
{
    public enum Mode { Constant = 0, Random = 1, StartEnd = 2, Curve = 3 }

    public static readonly FxValue Zero = Constant(0);
    public static readonly FxValue One = Constant(1);
    public static FxValue Constant(float value) => new() { Kind = Mode.Constant, A = new Vector4(value) };
    public static FxValue Constant(Vector4 value) => new() { Kind = Mode.Constant, A = value };

    public Mode Kind { get; init; }
    public Vector4 A { get; init; }       // Constant/Random: the value; StartEnd: the first
    public Vector4 B { get; init; }       // Random/StartEnd: the second

    public bool IsConstant => Kind == Mode.Constant;

    /// <summary>Whether the value changes over the owner's age.</summary>
    public bool Varies => Kind is Mode.StartEnd or Mode.Curve;

    // Locked channels share one random draw.
    public bool LockX { get; init; }
    public bool LockY { get; init; }
    public bool LockZ { get; init; }
    public bool LockW { get; init; }

    // How many leading channels are free; the last free one is copied into the rest.
    public int FreeAxes { get; init; } = 4;
    public bool Spill { get; init; } = true;   // whether FreeAxes copies are applied

    // Whether each channel draws its own random; otherwise X's draw serves all four.
    public bool PerChannel { get; init; } = true;

    /// <summary>Evaluate with one random shared by every channel, and take X.</summary>
    public float Float(float t, float random) => Evaluate(t, new Vector4(random)).X;

    public Vector4 Evaluate(float t, Vector4 random)
    {
        Vector4 value;
        switch (Kind)
        {
            case Mode.Random:
                if (!PerChannel)
                    random = new Vector4(random.X);
                else
                {
                    // The first locked channel, in X-Y-Z-W order, supplies the shared draw; with
                    // none locked, W is read, but nothing is overwritten.
                    float shared = LockX ? random.X : LockY ? random.Y : LockZ ? random.Z : random.W;
                    if (LockX) random.X = shared;
                    if (LockY) random.Y = shared;
                    if (LockZ) random.Z = shared;
                    if (LockW) random.W = shared;
                }
                // Each channel lands between A and B by its own draw; a draw of 0.5 gives the
                // midpoint.
                value = A + (B - A) * random;
                break;
            case Mode.StartEnd:
                value = Vector4.Lerp(A, B, Math.Clamp(t, 0f, 1f));
                break;
            case Mode.Curve:
                value = new Vector4(Sample(0, t), Sample(1, t), Sample(2, t), Sample(3, t));
                break;
            default:
                value = A;
                break;
        }
        // Example: FreeAxes 2 gives (x, y, y, y); FreeAxes 0 or 1 gives (x, x, x, x).
        if (Spill && FreeAxes < 4)
        {
            float p = FreeAxes <= 1 ? value.X : FreeAxes == 2 ? value.Y : value.Z;
            if (FreeAxes <= 1) value.Y = p;
            if (FreeAxes <= 2) value.Z = p;
            value.W = p;
        }
        return value;
    }

    // Keys per channel; a channel past the last one reads the last.
    public float[][] Times { get; init; } = Array.Empty<float[]>();
    public float[][] Values { get; init; } = Array.Empty<float[]>();

    float Sample(int channel, float t)
    {
        if (Times.Length == 0) return 0;
        // Channels beyond the keyed ones reuse the last keyed channel, so a single curve drives
        // all four.
        int c = Math.Min(channel, Times.Length - 1);
        var tm = Times[c];
        var val = Values[c];
        // Mismatched times and values are cut to the shorter list.
        int n = Math.Min(tm.Length, val.Length);
        if (n == 0) return 0;
        if (t <= tm[0]) return val[0];
        if (t >= tm[n - 1]) return val[n - 1];
        // Binary search keeps tm[lo] <= t < tm[hi]; times must be ascending.
        int lo = 0, hi = n - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (tm[mid] <= t) lo = mid;
            else hi = mid;
        }
        float gap = tm[hi] - tm[lo];
        // Keys with the same time step to the later value instead of dividing by zero.
        return gap <= 1e-7f ? val[hi] : val[lo] + (val[hi] - val[lo]) * ((t - tm[lo]) / gap);
    }

    /// <summary>How large a value swings.</summary>
    public float Magnitude()
    {
        float m = 0;
        void Take(in Vector4 v) => m = MathF.Max(m, MathF.Max(MathF.Max(MathF.Abs(v.X), MathF.Abs(v.Y)), MathF.Max(MathF.Abs(v.Z), MathF.Abs(v.W))));
        // For curves only keyed values count, not A or B.
        if (Kind == Mode.Curve) { foreach (var vals in Values) foreach (var x in vals) m = MathF.Max(m, MathF.Abs(x)); }
        else { Take(A); if (Kind != Mode.Constant) Take(B); }
        return m;
    }
}
