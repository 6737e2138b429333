using System.Diagnostics;
using ImGuiNET;
using LANVORIO.Core;
using System.Numerics;

namespace LANVORIO.Studio.Viewport;

/// What the AI is doing in the view, in its own visual language.
///
/// Cool blue-white lines that carry a soft glow on every path, so an overlay
/// reads as light in the scene rather than UI drawn on top of it; ticked
/// rulers; arrows that grow like a hand moving; sonar rings on impact; corner
/// brackets that snap shut from wide to tight. Amber marks a *found surface*
/// (the hit dot and its normal) and a pointed-at spot.
internal sealed class AiPresence
{
    /// How long without a command before the mark clears itself.
    public const double IdleRelease = 5 * 60;
    /// <summary>
    /// A monotonic clock for every animation and timeout here, so a change to the wall clock cannot
    /// jump marks forward or release a hold early.
    /// </summary>
    static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static double Now => Clock.Elapsed.TotalSeconds;

    // --- Palette ---------------------------------------------------------
    public static readonly Vector4 Cyan = new(0.13f, 0.89f, 0.95f, 1f);
    public static readonly Vector4 Violet = new(0.62f, 0.45f, 1f, 1f);
    public static readonly Vector4 Amber = new(1f, 0.72f, 0.3f, 1f);
    public static readonly Vector4 Green = new(0.36f, 0.95f, 0.56f, 1f);
    public static readonly Vector4 Red = new(1f, 0.4f, 0.4f, 1f);
    public static readonly Vector4 White = new(1f, 1f, 1f, 1f);
    static readonly Vector4 Ink = new(0.035f, 0.045f, 0.065f, 1f);
    static readonly Vector4 Muted = new(0.68f, 0.73f, 0.8f, 1f);

    /// <summary>
    /// Clip-space W at or below this is treated as at or behind the camera. It also sets the
    /// shortest bracket post and the starting radius of a probe's impact rings.
    /// </summary>
    const float Near = 0.05f;
    /// <summary>
    /// Seconds over which a timed mark fades after its `Duration`. The mark is removed only once
    /// this has passed too.
    /// </summary>
    const double FadeOut = 0.8;
    /// <summary>
    /// The pill stays fully opaque for 3.4 s after the last activity, then fades out over 0.6 s,
    /// gone at 4 s. While a hold is in place it never fades.
    /// </summary>
    const double PillLinger = 4.0;
    /// <summary>
    /// The upper bound on `_visuals`; `Add` drops the oldest marks to stay under it.
    /// </summary>
    const int MaximumVisuals = 3000;

    enum Kind
    {
        Ray, Measure, Probe, Sphere, Region, Brackets, Flash, Pin, Tag, Arrow,
        Path, Box, Reticle, Footprint,
    }

    /// One mark: its kind, points, caption and timing.
    sealed class Visual
    {
        public Kind Kind;
        public Vector3[] Points = Array.Empty<Vector3>();
        public string[] Texts;
        public string Text;
        public Vector4 Color = Cyan;
        public float Radius;
        public Vector3 Normal;
        /// <summary>
        /// Only rays and probes read this. Every other kind keeps the default, and never takes the
        /// miss styling.
        /// </summary>
        public bool Hit = true;
        public bool Legs;
        public bool Closed;
        public bool Removal;
        public bool Annotation;
        /// <summary>
        /// `Born`, `Delay` and `Duration` are all in seconds on the `Now` clock.
        /// </summary>
        public double Born;
        public double Delay;
        public double Duration;
    }
    /// <summary>
    /// Kept in insertion order, oldest first.
    /// </summary>
    readonly List<Visual> _visuals = new();

    /// Screen rects already claimed by a label this frame, so a caption that
    /// would overlap one already drawn is skipped instead of written over it.
    readonly List<(Vector2 Min, Vector2 Max)> _labels = new();

    ImDrawListPtr _draw;
    CameraFrame _frame;
    Vector2 _viewport;
    double _now;
    /// <summary>
    /// Negative infinity means no sweep or shutter is shown until one is first triggered.
    /// </summary>
    double _sweepAt = double.NegativeInfinity;
    double _shutterAt = double.NegativeInfinity;

    /// Overlay data the world pass cannot see, sent with a frame so what is
    /// on screen can be tested instead of inspected in a screenshot.
    public object State() => new
    {
        Locked,
        Agent,
        Reason,
        LockedSeconds = Math.Round(LockedSeconds),
        Release = IdleRelease,
        UserTookBack = UserTookBack?.ToString("HH:mm:ss"),
    };

    // ------------------------------------------------------------------
    // Drawing
    // ------------------------------------------------------------------

    /// One frame of marks in the scene, projected every frame through the
    /// camera frame passed in, so an orbiting camera keeps them pinned.
    public void DrawWorld(ImDrawListPtr draw, CameraFrame frame, Vector2 viewport)
    {
        _draw = draw;
        _frame = frame;
        _viewport = viewport;
        _now = Now;
        // The idle release is only checked here, so it happens on the first world frame drawn
        // after `IdleRelease` has passed since the last command.
        if (Locked && _now - _lastCommand > IdleRelease)
        {
            Release(by: "idle");
        }
        // A mark is removed once it has run `Duration + FadeOut`, counted from `Born + Delay`. A
        // duration of zero or less never expires; such a mark stays until `ClearAnnotations` or
        // `ClearAll` removes it.
        _visuals.RemoveAll(v => v.Duration > 0 && _now - v.Born - v.Delay > v.Duration + FadeOut);
        _labels.Clear();
        DrawNotes();
        DrawPeers();
        // Walking backwards draws the newest mark first, so its caption claims screen space before
        // older ones, and an older caption that would overlap it is the one skipped. Notes are
        // drawn before this loop, so their captions win over every AI mark.
        for (var i = _visuals.Count - 1; i >= 0; i--)
        {
            var v = _visuals[i];
            var t = _now - v.Born - v.Delay;
            if (t < 0)
            {
                continue; // armed, waiting for its moment
            }
            // Worked example: with Duration 8, t = 8.4 gives 1 - 0.4/0.8 = 0.5. Full strength
            // lasts the whole duration, and the fade only begins after it.
            var alpha = v.Duration <= 0
                ? 1f
                : t <= v.Duration ? 1f : (float)Math.Max(0, 1 - (t - v.Duration) / FadeOut);
            if (alpha <= 0)
            {
                continue;
            }
            switch (v.Kind)
            {
                case Kind.Ray: DrawRay(v, t, alpha); break;
                case Kind.Measure: DrawMeasure(v, t, alpha); break;
                case Kind.Probe: DrawProbe(v, t, alpha); break;
                case Kind.Sphere: DrawSphere(v, t, alpha); break;
                case Kind.Region: DrawRegion(v, t, alpha); break;
                case Kind.Brackets:
                    // The boost starts at 1.6× and settles to 1× by 0.5 s. Because `U` clamps each
                    // layer's alpha to 1, the boost past 1 only shows in the faint glow layers of
                    // `Line2`, not in the core.
                    DrawBrackets(v.Points[0], v.Points[1], v.Color,
                        alpha * Ease(t / 0.18) * (t < 0.5 ? 1f + 0.6f * (float)(1 - t / 0.5) : 1f));
                    break;
                case Kind.Flash: DrawFlash(v, t, alpha); break;
                case Kind.Pin: DrawPin(v, t, alpha); break;
                case Kind.Tag: DrawSpot(v, t, alpha); break;
                case Kind.Arrow: DrawArrow(v, t, alpha); break;
                case Kind.Path: DrawPath(v, t, alpha); break;
                case Kind.Box: DrawFixedBox(v, t, alpha); break;
                case Kind.Reticle: DrawReticle(v, t, alpha); break;
                case Kind.Footprint: DrawFootprint(v, t, alpha); break;
            }
        }
    }

    /// The project's notes, handed in by the owner of the project. Kept out
    /// of the AI mark list: they stay until deleted and do not take control
    /// of the view.
    IReadOnlyList<NoteMark> _noteMarks = Array.Empty<NoteMark>();
    public void SetNoteMarks(IReadOnlyList<NoteMark> marks) => _noteMarks = marks;

    void DrawNotes()
    {
        foreach (var mark in _noteMarks)
        {
            // Draft wins over Selected, so a selected draft is still drawn cyan.
            var color = mark.Draft ? Cyan : mark.Selected ? White : Amber;
            var alpha = mark.Draft ? 0.85f : 1f;
            var width = mark.Selected ? 3.5f : 2f;
            // A path mark: the lines between its points show the route.
            var pts = mark.Points;
            // Only paths with two or more points and measures with exactly two get lines. Any
            // other mark, or a short one, is drawn as its dots and caption alone.
            if (mark.Kind == NoteKind.Path && pts.Length >= 2)
            {
                for (var i = 0; i + 1 < pts.Length; i++)
                {
                    Line(pts[i], pts[i + 1], color, alpha, width, true);
                }
            }
            // A measure mark: the box spanned by its two ends.
            else if (mark.Kind == NoteKind.Measure && pts.Length == 2)
            {
                // `DrawBox` with `Min`/`Max` makes the box correct whichever end was placed first.
                DrawBox(Vector3.Min(pts[0], pts[1]), Vector3.Max(pts[0], pts[1]),
                    color, alpha, width, true);
            }
            foreach (var p in pts)
            {
                Dot(p, 3.5f, color, alpha);
            }
            if (pts.Length > 0 && Project(pts[0], out var at))
            {
                // A draft has no number yet, so only its text is shown.
                Label(at, mark.Draft ? mark.Text : $"{mark.Number}  {mark.Text}",
                    color, alpha, lift: 14);
            }
        }
    }

    /// The other people of a live session, handed in by the window on each
    /// live tick: where each looks from and what each has selected.
    IReadOnlyList<CollabPeer> _peers = Array.Empty<CollabPeer>();
    public void SetPeers(IReadOnlyList<CollabPeer> peers) => _peers = peers;

    /// Each peer's eye with a short line along its view and its name, and a
    /// box around each object it has selected, in the peer's colour; viewers
    /// are drawn dimmer, since they cannot edit.
    void DrawPeers()
    {
        foreach (var peer in _peers)
        {
            var alpha = peer.Viewer ? 0.5f : 0.9f;
            foreach (var box in peer.Selection)
            {
                DrawBox(box.Min, box.Max, peer.Color, alpha, 2f, true);
            }
            if (peer.Eye is not { } eye)
            {
                continue;
            }
            Line(eye, eye + peer.Forward * 3f, peer.Color, alpha, 2f, true);
            Dot(eye, 4f, peer.Color, alpha);
            if (Project(eye, out var at))
            {
                Label(at, string.IsNullOrEmpty(peer.Tool) ? peer.Name : $"{peer.Name} · {peer.Tool}", peer.Color, alpha, lift: 14);
            }
        }
    }

    /// Whether an agent holds the view: set by `Lock`, cleared by the user
    /// or after `IdleRelease` without a command.
    public bool Locked { get; private set; }
    /// <summary>
    /// Shown until a client names itself through `Lock` or `Begin`.
    /// </summary>
    public string Agent { get; private set; } = "AI";
    /// The agent's own words for why, when it gave some.
    public string Reason { get; private set; }
    double _lockedAt;
    double _releasedAt = double.NegativeInfinity;
    /// <summary>
    /// Negative infinity until the first command, so the idle check compares against a real time
    /// from then on.
    /// </summary>
    double _lastCommand = double.NegativeInfinity;
    string _activity;
    double _activityAt = double.NegativeInfinity;
    int _running;
    Vector2 _buttonMin, _buttonMax;
    bool _buttonShown;
    /// When the user last took the view back themselves, for the chrome to
    /// acknowledge.
    public DateTime? UserTookBack { get; private set; }

    /// How long the current hold has been in place. Zero when released, so a
    /// caller can read it without caring about `Locked` first.
    public double LockedSeconds => Locked ? Now - _lockedAt : 0d;

    public void Lock(string client, string reason)
    {
        // A repeated `Lock` keeps the first `_lockedAt`, so `LockedSeconds` and the edge fade-in
        // count from the start of the hold. The reason and agent are overwritten on every call,
        // and a blank reason clears the earlier one.
        if (!Locked)
        {
            _lockedAt = Now;
        }
        Locked = true;
        Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        Agent = AgentName(client);
        // Every `Lock` restarts the idle clock that `DrawWorld` checks against `IdleRelease`.
        _lastCommand = Now;
    }

    public void Release(string by)
    {
        // Releasing when nothing is held does nothing, so `_releasedAt` (which drives the edge
        // fade-out) and `UserTookBack` only change on a real handover.
        if (!Locked)
        {
            return;
        }
        Locked = false;
        _releasedAt = Now;
        // Only the exact string "user" records a take-back; an "idle" release leaves
        // `UserTookBack` as it was. This is wall-clock time, unlike `Now`, because `State` prints
        // it as a time of day.
        if (by == "user")
        {
            UserTookBack = DateTime.Now;
        }
    }

    /// Counts commanded work in flight so the chrome can show it as busy;
    /// poll operations are ignored.
    public void Begin(string client, string op)
    {
        // Poll operations neither count as running nor refresh `_lastCommand`, so polling alone
        // never keeps a hold past `IdleRelease`.
        if (BridgeActivity.IsPollOp(op))
        {
            return;
        }
        // Each `Begin` needs a matching `End`. A `Begin` left unmatched keeps `_running` above
        // zero, and the pill and edges stay busy.
        _running++;
        _activity = ActivityLabel(op);
        _activityAt = _lastCommand = Now;
        // While a hold is in place, the name stays the holder's even when another client starts
        // work.
        if (!Locked)
        {
            Agent = AgentName(client);
        }
    }

    public void End(string op)
    {
        if (BridgeActivity.IsPollOp(op))
        {
            return;
        }
        // The counter is clamped at zero, so an `End` without a `Begin` cannot leave it negative
        // and hide the next real `Begin`.
        _running = Math.Max(0, _running - 1);
        _activityAt = _lastCommand = Now;
    }

    /// The eye moved on its own: sweep the screen so a viewer knows why the
    /// picture changed.
    public void CameraMoved() => _sweepAt = Now;

    /// <summary>
    /// Changes only the pill text and its timestamp. It does not count as a command, so it neither
    /// extends a hold nor changes `_running`.
    /// </summary>
    public void Did(string activity)
    {
        _activity = activity;
        _activityAt = Now;
    }

    /// A shutter frame: the shot that the file on disk is about to be.
    public void Shutter() => _shutterAt = Now;

    /// True if a click should take the view back rather than reach the
    /// editor: the pill's button, and nothing else, so the rest of the
    /// toolbar stays usable while the AI has the floor.
    public bool TakeBackHit(Vector2 pixel) => Locked && _buttonShown &&
        pixel.X >= _buttonMin.X && pixel.Y >= _buttonMin.Y &&
        pixel.X <= _buttonMax.X && pixel.Y <= _buttonMax.Y;

    internal static string AgentName(string client)
    {
        // A blank client and the literal "script" both show as the localized "Automation".
        if (string.IsNullOrWhiteSpace(client) || client == "script")
        {
            return Loc.T("Automation");
        }
        // The first word of the client's name picks a known agent.
        var token = client.Trim().Split(' ')[0];
        // Worked example for the fallback arm: "my_agent-x" gives "My Agent X". Only the first
        // letter of each word is raised and the rest is kept as written. Empty words are dropped
        // before `w[0]` is read.
        return token.ToLowerInvariant() switch
        {
            "claude-code" => "Claude Code",
            "claude-ai" or "claude" or "claude-desktop" => "Claude",
            "codex" or "codex-mcp-client" => "Codex",
            "cursor" or "cursor-vscode" => "Cursor",
            "vscode" or "visual-studio-code" => "VS Code",
            _ => string.Join(' ', token.Replace('-', ' ').Replace('_', ' ')
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(w => char.ToUpperInvariant(w[0]) + w[1..])),
        };
    }

    /// <summary>
    /// Arms are tried in order, so "api.project.export" is caught by its exact arm before the
    /// broader "api.project" prefix near the end. The "api.project" prefix has no trailing dot, so
    /// it also matches any op that merely starts with those letters.
    /// </summary>
    internal static string ActivityLabel(string op) => op switch
    {
        "api.camera" or "goto" => Loc.T("Moving the camera"),
        "screenshot" or "api.screenshot" => Loc.T("Looking at the view"),
        "api.raycast" => Loc.T("Casting rays"),
        "api.ground" => Loc.T("Probing the ground"),
        "api.measure" => Loc.T("Measuring"),
        "api.measure.space" => Loc.T("Measuring the space"),
        "api.annotate" => Loc.T("Pointing things out"),
        "api.say" => Loc.T("Writing to you"),
        "api.pick" => Loc.T("Pointing at the view"),
        "api.query" => Loc.T("Searching the area"),
        "api.object" or "api.selection" => Loc.T("Inspecting objects"),
        "api.select" => Loc.T("Selecting"),
        "api.place" or "api.prefab.place" => Loc.T("Placing objects"),
        "api.elements.add" => Loc.T("Adding elements"),
        "api.elements.edit" => Loc.T("Editing an element"),
        "api.transform" => Loc.T("Moving objects"),
        "api.duplicate" => Loc.T("Duplicating"),
        "api.delete" or "api.clear_area" => Loc.T("Removing objects"),
        "api.undo" => Loc.T("Undoing"),
        "api.redo" => Loc.T("Redoing"),
        "api.control" => Loc.T("Taking the view"),
        "api.project.export" => Loc.T("Exporting the mod"),
        "api.view" => Loc.T("Changing the view"),
        _ when op.StartsWith("api.collisions.", StringComparison.Ordinal) => Loc.T("Editing collision"),
        _ when op.StartsWith("api.occlusion.", StringComparison.Ordinal) => Loc.T("Editing occlusion"),
        _ when op.StartsWith("api.roads.", StringComparison.Ordinal) => Loc.T("Working on roads"),
        _ when op.StartsWith("api.elevators.", StringComparison.Ordinal) => Loc.T("Working on elevators"),
        _ when op.StartsWith("api.traffic.", StringComparison.Ordinal) => Loc.T("Working on traffic"),
        _ when op.StartsWith("api.assets.", StringComparison.Ordinal) => Loc.T("Browsing assets"),
        _ when op.StartsWith("api.custom.", StringComparison.Ordinal) || op.StartsWith("api.sounds.", StringComparison.Ordinal) => Loc.T("Using the library"),
        _ when op.StartsWith("api.project", StringComparison.Ordinal) => Loc.T("Managing the project"),
        _ => Loc.T("Working"),
    };

    /// <summary>
    /// Swings between cyan and violet, one full cycle per 2π of phase.
    /// </summary>
    Vector4 Hue(double phase)
        => Vector4.Lerp(Cyan, Violet, 0.5f + 0.5f * (float)Math.Sin(phase));

    /// Whole-screen chrome: the move sweep, the snapshot shutter frame, the
    /// edge glow and the status pill. `viewport` is Dear ImGui screen space.
    public void DrawScreen(ImDrawListPtr draw, Vector2 viewport, Vector2 pointer, bool pointerOver)
    {
        _draw = draw;
        _viewport = viewport;
        _now = Now;
        // Order sets stacking: the pill is drawn last, so the edge glow and the sweep never cover
        // its button.
        DrawSweep();
        DrawShutter();
        DrawEdges();
        DrawPill(pointer, pointerOver);
    }

    // ------------------------------------------------------------------
    // Visuals
    // ------------------------------------------------------------------

    void Add(Visual v)
    {
        // `Delay` is counted from this moment, so a delayed mark waits after it is added, not
        // after it is first drawn.
        v.Born = Now;
        // The list is kept oldest first, so at the cap the oldest marks are dropped. At 3000
        // marks, one is removed before the new one goes in, and the count never exceeds
        // `MaximumVisuals`.
        if (_visuals.Count >= MaximumVisuals)
        {
            _visuals.RemoveRange(0, _visuals.Count - MaximumVisuals + 1);
        }
        _visuals.Add(v);
    }

    public void Ray(Vector3 origin, Vector3 end, bool hit, Vector3 normal, string label,
        double delay = 0, double duration = 8)
        => Add(new Visual
        {
            Kind = Kind.Ray, Points = new[] { origin, end }, Hit = hit, Normal = normal,
            Text = label, Delay = delay, Duration = duration, Color = Cyan,
        });

    public void Measure(Vector3[] points, string[] labels, string total, bool legs, bool closed,
        Vector4 color, double duration = 20)
        => Add(new Visual
        {
            Kind = Kind.Measure, Points = points, Texts = labels, Text = total,
            Legs = legs, Closed = closed, Color = color, Duration = duration,
        });

    public void Probe(Vector3 top, Vector3 bottom, bool hit, string label,
        double delay = 0, double duration = 8)
        => Add(new Visual
        {
            Kind = Kind.Probe, Points = new[] { top, bottom }, Hit = hit,
            Text = label, Delay = delay, Duration = duration, Color = Green,
        });

    public void Sphere(Vector3 center, float radius, Vector4 color, double duration = 3.5)
        => Add(new Visual
        {
            Kind = Kind.Sphere, Points = new[] { center }, Radius = radius,
            Color = color, Duration = duration,
        });

    public void Region(Vector3 min, Vector3 max, Vector4 color, double duration = 3.5)
        => Add(new Visual
        {
            Kind = Kind.Region, Points = new[] { min, max }, Color = color, Duration = duration,
        });

    public void Brackets(Bounds3 box, Vector4 color, double delay = 0, double duration = 3.5)
        => Add(new Visual
        {
            Kind = Kind.Brackets, Points = new[] { box.Min, box.Max }, Color = color,
            Delay = delay, Duration = duration,
        });

    public void Flash(Bounds3 box, Vector4 color, bool removal = false,
        double delay = 0, double duration = 2.4)
        => Add(new Visual
        {
            Kind = Kind.Flash, Points = new[] { box.Min, box.Max }, Color = color,
            Removal = removal, Delay = delay, Duration = duration,
        });

    public void Reticle(Vector3 point, string label, double duration = 5)
        => Add(new Visual
        {
            Kind = Kind.Reticle, Points = new[] { point }, Text = label,
            Color = Amber, Duration = duration,
        });

    /// <summary>
    /// The centre is stored first, and `DrawFootprint` reads the ring from index 1.
    /// </summary>
    public void Footprint(Vector3 center, Vector3[] ring, string label,
        double delay, double duration = 20)
        => Add(new Visual
        {
            Kind = Kind.Footprint, Points = new[] { center }.Concat(ring).ToArray(),
            Text = label, Delay = delay, Duration = duration, Color = Cyan,
        });

    // --- Annotations ------------------------------------------------
    // Point at things, say what they are. All of them draw through the same
    // light as the tool's own marks and are cleared together by
    // `ClearAnnotations`.

    /// A needle with a head: "this spot", and the text hanging off it.
    public void Pin(Vector3 point, string text, Vector4 color, double duration)
        => Add(new Visual
        {
            Kind = Kind.Pin, Points = new[] { point }, Text = text, Color = color,
            Duration = duration, Annotation = true,
        });

    /// A lone spot with its text: a nameable thing rather than a bare dot.
    public void Tag(Vector3 point, string text, Vector4 color, double duration)
        => Add(new Visual
        {
            Kind = Kind.Tag, Points = new[] { point }, Text = text, Color = color,
            Duration = duration, Annotation = true,
        });

    /// An arrow between two points: "this moves there" / "the flow goes that
    /// way", as lines and a head rather than anything to tune.
    public void Arrow(Vector3 from, Vector3 to, string text, Vector4 color, double duration)
        => Add(new Visual
        {
            Kind = Kind.Arrow, Points = new[] { from, to }, Text = text, Color = color,
            Duration = duration, Annotation = true,
        });

    /// An open path through points, optionally closed: a route, or a loop
    /// around something.
    public void Path(Vector3[] points, bool closed, string text, Vector4 color, double duration)
        => Add(new Visual
        {
            Kind = Kind.Path, Points = points, Closed = closed, Text = text,
            Color = color, Duration = duration, Annotation = true,
        });

    /// The extent of anything that has one: a building, a flow zone, a
    /// space, a prefab about to be placed.
    public void Box(Bounds3 box, string text, Vector4 color, double duration)
        => Add(new Visual
        {
            Kind = Kind.Box, Points = new[] { box.Min, box.Max }, Text = text,
            Color = color, Duration = duration, Annotation = true,
        });

    /// A sphere of a given radius with a caption, for marks whose size means
    /// something ("audible from here out"), kept as an annotation.
    public void Globe(Vector3 center, float radius, string text, Vector4 color, double duration)
        => Add(new Visual
        {
            Kind = Kind.Sphere, Points = new[] { center }, Radius = radius, Text = text,
            Color = color, Duration = duration, Annotation = true,
        });

    /// A measurement kept rather than flashed: the legs and tick marks of
    /// `Measure`, with the total shown where the gesture would leave it.
    /// Annotations are marks too, so the same vocabulary serves both.
    public void Measured(Vector3[] points, string[] labels, string total, bool closed,
        Vector4 color, double duration)
        => Add(new Visual
        {
            Kind = Kind.Measure, Points = points, Texts = labels, Text = total,
            Closed = closed, Color = color, Duration = duration, Annotation = true,
        });

    /// How many marks are held.
    public int Count => _visuals.Count;

    /// <summary>
    /// Returns how many were removed. Timed tool marks are left in place.
    /// </summary>
    public int ClearAnnotations()
        => _visuals.RemoveAll(v => v.Annotation);

    public int ClearAll()
    {
        var n = _visuals.Count;
        _visuals.Clear();
        return n;
    }

    // --- Projection --------------------------------------------------

    /// Marks are projected through the frame the camera published, relative
    /// to that frame's own origin, so they land where the renderer draws the
    /// same points.
    Vector4 Clip(Vector3 game)
        => Vector4.Transform(new Vector4(Coordinates.GameToView(game) - _frame.Origin, 1f), _frame.ViewProjection);

    /// <summary>
    /// Clip space to Dear ImGui pixels, with Y flipped. A point at clip (0, 0) with W = 1 lands at
    /// the centre of the view.
    /// </summary>
    Vector2 Screen(Vector4 clip)
        => new((clip.X / clip.W * 0.5f + 0.5f) * _viewport.X,
               (0.5f - clip.Y / clip.W * 0.5f) * _viewport.Y);

    bool Project(Vector3 game, out Vector2 at)
    {
        var c = Clip(game);
        // W above `Near` means in front of the camera. The 100000 px bound rejects points so close
        // to the camera plane that their screen coordinates blow up.
        at = c.W > Near ? Screen(c) : default;
        return c.W > Near && MathF.Abs(at.X) < 100000 && MathF.Abs(at.Y) < 100000;
    }

    /// Clipped to the near plane, so a segment running past the camera is
    /// still drawn rather than vanishing with its far end.
    bool Segment(Vector3 a, Vector3 b, out Vector2 sa, out Vector2 sb)
    {
        var ca = Clip(a);
        var cb = Clip(b);
        sb = sa = default;
        if (ca.W <= Near && cb.W <= Near)
        {
            return false;
        }
        if (ca.W <= Near)
        {
            // Moves the behind-camera end forward to W = `Near`. Example: ca.W = -1, cb.W = 3
            // gives t = 1.05/4 = 0.2625. The divisor is positive here, because the early return
            // guarantees the other end lies in front.
            ca = Vector4.Lerp(ca, cb, (Near - ca.W) / (cb.W - ca.W));
        }
        else if (cb.W <= Near)
        {
            cb = Vector4.Lerp(cb, ca, (Near - cb.W) / (ca.W - cb.W));
        }
        sa = Screen(ca);
        sb = Screen(cb);
        return MathF.Abs(sa.X) < 100000 && MathF.Abs(sa.Y) < 100000
            && MathF.Abs(sb.X) < 100000 && MathF.Abs(sb.Y) < 100000;
    }

    static uint U(Vector4 c, float alpha)
    {
        var color = c;
        // Alpha is clamped to [0, 1], so a multiplier above 1 only saturates.
        color.W = Math.Clamp(c.W * alpha, 0f, 1f);
        return ImGui.ColorConvertFloat4ToU32(color);
    }

    static float Ease(double t)
    {
        // Cubic ease-out, clamped. A negative input gives 0, which is how `Ease((t - 0.1) / 0.25)`
        // holds a caption back 0.1 s. Example: Ease(0.5) = 0.875.
        var x = (float)Math.Clamp(t, 0, 1);
        return 1 - (1 - x) * (1 - x) * (1 - x);
    }

    /// Tinting toward white at the core is what makes a line read as light:
    /// a flat-coloured stroke always parts company with the world at its
    /// edges, this one shades into it.
    static Vector4 Bright(Vector4 c) => Vector4.Lerp(c, White, 0.35f) with { W = c.W };

    /// A line that is *light*: a wide faint core and a thin bright one on
    /// top, so it glows in the viewport instead of only describing it.
    void Line2(Vector2 a, Vector2 b, Vector4 color, float alpha, float width, bool glow)
    {
        if (glow)
        {
            // Widest and faintest first, bright core last, so the core lies on top of its own
            // halo.
            _draw.AddLine(a, b, U(color, alpha * 0.08f), width * 6.5f);
            _draw.AddLine(a, b, U(color, alpha * 0.20f), width * 3f);
        }
        _draw.AddLine(a, b, U(Bright(color), alpha), width);
    }

    void Line(Vector3 a, Vector3 b, Vector4 color, float alpha, float width = 1.6f, bool glow = true)
    {
        if (alpha <= 0.003f || !Segment(a, b, out var p, out var q))
        {
            return;
        }
        Line2(p, q, color, alpha, width, glow);
    }

    /// Part of a line, for segments that are animating in or out rather
    /// than being drawn whole.
    void Fading(Vector3 a, Vector3 b, Vector4 color, float from, float to, float width,
        int steps = 10)
    {
        for (var i = 0; i < steps; i++)
        {
            // Each piece takes the alpha at its midpoint, and only the last piece glows, so the
            // glow sits at the leading end.
            Line(Vector3.Lerp(a, b, i / (float)steps),
                Vector3.Lerp(a, b, (i + 1f) / steps), color,
                from + (to - from) * (i + 0.5f) / steps, width, i == steps - 1);
        }
    }

    /// Dashes along a world segment, lengthened on a long one so it never
    /// breaks into more than 80 dashes. `offset` runs the pattern along it
    /// (cycles of `dash * 2`), which is what makes a line look like it is
    /// marching.
    void Dashed(Vector3 a, Vector3 b, Vector4 color, float alpha, float dash = 0.2f,
        float offset = 0, float width = 1.3f)
    {
        var total = Vector3.Distance(a, b);
        if (total < 0.0001f)
        {
            return;
        }
        // Dashes grow on long segments so the period is at least total/80. Example: a 100 m
        // segment has dashes of 0.625 m instead of 0.2 m.
        dash = MathF.Max(dash, total / 160);
        var period = dash * 2;
        // A positive offset moves the dashes toward `a`, a negative one toward `b`. Measure legs
        // pass a positive offset; paths pass a negative one so they march from first point to
        // last.
        var phase = -(offset % period);
        while (phase < total)
        {
            var from = Math.Max(0, phase);
            var to = Math.Min(total, phase + dash);
            if (to > from)
            {
                Line(Vector3.Lerp(a, b, from / total), Vector3.Lerp(a, b, to / total),
                    color, alpha, width, glow: false);
            }
            phase += period;
        }
    }

    void Dot2(Vector2 at, float radius, Vector4 color, float alpha)
    {
        // Three layers: a halo 2.6× wide, the coloured body, and a white core at 0.45× the radius.
        _draw.AddCircleFilled(at, radius * 2.6f, U(color, alpha * 0.14f), 20);
        _draw.AddCircleFilled(at, radius, U(color, alpha), 16);
        _draw.AddCircleFilled(at, radius * 0.45f, U(White, alpha * 0.9f), 10);
    }

    void Dot(Vector3 p, float radius, Vector4 color, float alpha)
    {
        if (Project(p, out var at))
        {
            Dot2(at, radius, color, alpha);
        }
    }

    /// A world-space circle, drawn as 3D segments so it keeps whatever shape
    /// the camera puts it in.
    void Ring(Vector3 center, Vector3 normal, float radius, Vector4 color, float alpha,
        int segments = 40, float width = 1.5f, bool glow = true)
    {
        if (radius <= 0 || alpha <= 0.003f)
        {
            return;
        }
        normal = Vector3.Normalize(normal);
        // Picks a seed axis that is not nearly parallel to the normal, so the cross product is
        // never near zero. The normal itself must be non-zero for the normalize to be meaningful.
        var seed = MathF.Abs(normal.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX;
        var u = Vector3.Normalize(Vector3.Cross(normal, seed));
        var v = Vector3.Cross(normal, u);
        var previous = center + u * radius;
        // The loop ends at angle 2π, which lands back on the starting point and closes the ring.
        for (var i = 1; i <= segments; i++)
        {
            var angle = i * 2 * MathF.PI / segments;
            var next = center + (u * MathF.Cos(angle) + v * MathF.Sin(angle)) * radius;
            Line(previous, next, color, alpha, width, glow);
            previous = next;
        }
    }

    // --- Overlays that sit on top of the scene image ---

    /// Text under a dark backing, kept on screen and out of the way of
    /// captions already drawn this frame.
    void Label(Vector2 at, string text, Vector4 accent, float alpha, float lift = 12)
    {
        if (alpha <= 0.01f)
        {
            return;
        }
        var size = ImGui.CalcTextSize(text);
        var pad = new Vector2(7, 3);
        // The box is centred on `at` horizontally and sits `lift` pixels above it.
        var min = new Vector2(at.X - size.X / 2 - pad.X, at.Y - lift - size.Y - pad.Y * 2);
        var max = min + size + pad * 2;
        // Captions more than 40 px off screen are dropped. Nearer ones are pushed inside a 4 px
        // margin below.
        if (max.X < -40 || min.X > _viewport.X + 40 || max.Y < -40 || min.Y > _viewport.Y + 40)
        {
            return;
        }
        // The `Math.Max(4, ...)` keeps the clamp range valid when a caption is wider or taller
        // than the view; it is then pinned at the 4 px edge.
        var shove = new Vector2(
            Math.Clamp(min.X, 4f, Math.Max(4f, _viewport.X - (max.X - min.X) - 4f)) - min.X,
            Math.Clamp(min.Y, 4f, Math.Max(4f, _viewport.Y - (max.Y - min.Y) - 4f)) - min.Y);
        min += shove;
        max += shove;
        // First come, first served: a caption that touches one already placed, within 2 px across
        // or 1 px down, is skipped rather than moved.
        foreach (var done in _labels)
        {
            if (min.X < done.Max.X + 2 && max.X > done.Min.X - 2 &&
                min.Y < done.Max.Y + 1 && max.Y > done.Min.Y - 1)
            {
                return; // overlaps a caption already drawn
            }
        }
        _labels.Add((min, max));
        _draw.AddRectFilled(min, max, U(Ink, 0.86f * alpha), 5);
        _draw.AddRect(min, max, U(accent, 0.8f * alpha), 5, ImDrawFlags.None, 1.2f);
        _draw.AddText(min + pad, U(White, alpha), text);
    }

    // --- The twelve edges of a box, named once ---

    static readonly (int, int)[] Edges =
    {
        (0, 1), (1, 3), (3, 2), (2, 0), // bottom face, by flattened corner index
        (4, 5), (5, 7), (7, 6), (6, 4), // top face
        (0, 4), (1, 5), (2, 6), (3, 7), // posts
    };

    /// <summary>
    /// Corner index bits: bit 0 picks X, bit 1 picks Y, bit 2 picks Z. Corners 0 to 3 lie on the
    /// min-Z face.
    /// </summary>
    static Vector3 Corner(Vector3 min, Vector3 max, int i)
        => new((i & 1) == 0 ? min.X : max.X,
               (i & 2) == 0 ? min.Y : max.Y,
               (i & 4) == 0 ? min.Z : max.Z);

    void DrawBox(Vector3 min, Vector3 max, Vector4 color, float alpha, float width, bool glow)
    {
        foreach (var (u, v) in Edges)
        {
            Line(Corner(min, max, u), Corner(min, max, v), color, alpha, width, glow);
        }
    }

    /// The corners of the region alone, with posts broken off at a fixed
    /// length: it reads as "within here" rather than a solid cage.
    void DrawBrackets(Vector3 min, Vector3 max, Vector4 color, float alpha)
    {
        if (alpha <= 0.003f)
        {
            return;
        }
        var size = max - min;
        // Example post length: a 2 × 3 × 10 box has its smallest side 2, giving 0.6 + 0.05 = 0.65.
        // The result is capped at 1.2 and floored at `Near`.
        var post = MathF.Max(Near, MathF.Min(1.2f,
            MathF.Min(size.X, MathF.Min(size.Y, size.Z)) * 0.3f + Near));
        for (var i = 0; i < 8; i++)
        {
            var c = Corner(min, max, i);
            var dx = (i & 1) == 0 ? 1 : -1;
            var dy = (i & 2) == 0 ? 1 : -1;
            var dz = (i & 4) == 0 ? 1 : -1;
            // Posts are cut to the side length, so on a thin box opposite brackets meet rather
            // than cross. On a flat side they have zero length.
            Line(c, c + new Vector3(dx * MathF.Min(post, size.X), 0, 0), color, alpha, 2f);
            Line(c, c + new Vector3(0, dy * MathF.Min(post, size.Y), 0), color, alpha, 2f);
            Line(c, c + new Vector3(0, 0, dz * MathF.Min(post, size.Z)), color, alpha, 2f);
        }
    }

    // --- Kinds ---

    void DrawRay(Visual v, double t, float alpha)
    {
        var origin = v.Points[0];
        var end = v.Points[1];
        // The travel time below comes from this length. Example: 18 m gives 18/45 = 0.4 s, clamped
        // to 0.2–0.65 s.
        var length = Vector3.Distance(origin, end);
        // It travels, it does not snap on: the beat is what makes "looking"
        // legible instead of a static segment decorating a mark.
        var travel = Math.Clamp(length / 45, 0.2, 0.65);
        // A miss is drawn in violet whatever colour was asked for.
        var color = v.Hit ? v.Color : Violet;

        // The eye: where the AI's sight begins, small and present even after
        // the beam finishes, so "who is looking from here" never goes away.
        Dot(origin, 2.6f, color, 0.9f * alpha);

        if (t < travel)
        {
            // A head moving down the line, with a trail behind it: a beam is
            // a thing that was somewhere a moment ago, not a segment that
            // grew.
            var reach = Ease(t / travel);
            var head = Vector3.Lerp(origin, end, reach);
            // The trail covers at most 4 m, or 30% of the beam if that is shorter. On a 40 m beam
            // it spans 0.1 of the length.
            var trail = Vector3.Lerp(origin, end,
                MathF.Max(0, reach - MathF.Min(0.3f, 4f / MathF.Max(length, 0.01f))));
            Line(origin, trail, color, alpha * 0.3f, 1.1f, glow: false);
            Fading(trail, head, color, alpha * 0.2f, alpha, 2.4f, 6);
            Dot(head, 3.6f, color, alpha);
            return;
        }
        var after = t - travel;

        if (!v.Hit)
        {
            // A miss: the full beam fading out toward its end, because
            // "nothing found here" is an answer the viewer should be able
            // to see.
            Fading(origin, end, color, alpha * 0.55f, 0, 1.2f);
            // The miss caption sits 6 m along the beam, or at its end if the beam is shorter.
            if (v.Text != null && Project(Vector3.Lerp(origin, end, MathF.Min(1, 6 / MathF.Max(length, 0.01f))), out var at))
            {
                Label(at, v.Text, color, alpha * Ease(after / 0.25));
            }
            return;
        }

        // A hit holds its full length: the line is what carries the
        // "surface, this far away" information, so it stays until superseded
        // instead of shrinking back to the camera on fading.
        Line(origin, end, color, alpha * 0.55f, 1.3f);

        // Light travelling along it after arrival: one pip, looping, so the
        // held line reads as a live beam rather than as geometry that ended.
        const double Travel = 1.7;
        // One pip every 1.7 s. `Sin` fades it in and out at the two ends.
        var phase = after % Travel / Travel;
        // No pip during the fade-out after `Duration`.
        if (after < v.Duration)
        {
            var pip = Vector3.Lerp(origin, end, (float)phase);
            Dot(pip, 2.2f, color, alpha * 0.7f * (float)Math.Sin(phase * Math.PI));
        }

        // Only a normal of squared length above 0.5 counts as a surface. A zero normal gets flat
        // screen circles in place of world rings, and no amber surface disc.
        var ringed = v.Normal.LengthSquared() > 0.5f;

        // Impact: two staggered sonar rings, because one ring reads as the
        // beam's tip and two read as something hit.
        for (var i = 0; i < 2; i++)
        {
            // Two rings, 0.16 s apart, each growing for 0.75 s.
            var age = after - i * 0.16;
            if (age <= 0 || age >= 0.75)
            {
                continue;
            }
            var p = (float)(age / 0.75);
            if (ringed)
            {
                Ring(end + v.Normal * 0.01f, v.Normal, 0.06f + p * 0.85f, Amber, alpha * (1 - p), 36, 1.6f);
            }
            else
            {
                if (Project(end, out var c))
                {
                    _draw.AddCircle(c, 5 + p * 26, U(Amber, alpha * (1 - p)), 32, 1.8f);
                }
            }
        }

        // A bright flash at the impact: the moment of arrival, before the
        // surface itself is drawn.
        if (after < 0.3 && Project(end, out var impact))
        {
            var flash = 4 + 10 * (float)(1 - after / 0.3);
            _draw.AddCircleFilled(impact, flash, U(White, alpha * (float)(1 - after / 0.3) * 0.8f), 24);
        }

        if (ringed)
        {
            // The surface itself, in amber, sized to read as a surface.
            Ring(end + v.Normal * 0.01f, v.Normal, 0.12f, Amber, 0.9f * alpha, 24, 1.4f, glow: false);
            Line(end, end + v.Normal * 0.5f, Amber, alpha * Ease(after / 0.3), 1.4f, glow: false);
        }
        Dot(end, 3.2f, Amber, alpha);

        if (v.Text != null && Project(end, out var label))
        {
            Label(label, v.Text, Amber, alpha * Ease((after - 0.1) / 0.25));
        }
    }

    /// A ruler tick density chosen from the segment's length, because a fixed
    /// 5 m step is either noise on a 60 m route or invisible on a 1 m one.
    /// Returned in game units; the caller filters to what should draw.
    static float NiceStep(float length)
    {
        // Picks the smallest step that gives at most 24 intervals. Examples: 1 m gives 0.1, 30 m
        // gives 2. Anything past 12 km falls through to 1000.
        foreach (var step in Steps)
        {
            if (length / step <= 24)
            {
                return step;
            }
        }
        return 1000f;
    }
    /// <summary>
    /// Must stay in ascending order, since `NiceStep` returns the first step that fits.
    /// </summary>
    static readonly float[] Steps = { 0.1f, 0.25f, 0.5f, 1, 2, 5, 10, 25, 50, 100, 250, 500 };

    void DrawMeasure(Visual v, double t, float alpha)
    {
        var pts = v.Points;
        if (pts.Length < 2)
        {
            return;
        }
        // A closed shape adds a leg from the last point back to the first.
        var legsCount = v.Closed ? pts.Length : pts.Length - 1;
        var lengths = new float[legsCount];
        var total = 0f;
        for (var i = 0; i < legsCount; i++)
        {
            lengths[i] = Vector3.Distance(pts[i], pts[(i + 1) % pts.Length]);
            total += lengths[i];
        }

        // The sweep takes longer for a longer route, within bounds.
        var sweep = Math.Clamp(0.3 + total / 70, 0.35, 0.95);
        // Example sweep length: a 14 m route takes 0.3 + 0.2 = 0.5 s, clamped to 0.35–0.95 s.
        // `reach` is the distance along the route drawn so far.
        var reach = Ease(t / sweep) * total;
        var acc = 0f;
        var color = v.Color;
        Dot(pts[0], 3.2f, color, alpha);

        // Stops at the leg the sweep is currently on, which ends in a white moving dot.
        for (var i = 0; i < legsCount && reach > acc; i++)
        {
            var from = pts[i];
            var to = pts[(i + 1) % pts.Length];
            var length = lengths[i];
            var part = MathF.Min(1, (reach - acc) / MathF.Max(length, 0.0001f));
            var drawn = Vector3.Lerp(from, to, part);

            Line(from, drawn, color, alpha, 1.9f);
            Ticks(from, to, length, part, color, alpha);
            if (part >= 1)
            {
                // Corners already reached are enlarged while the sweep runs, shrink to 1.5× as it
                // ends, and return to plain size 0.25 s later.
                Dot(to, 3.2f * (1 + 0.5f * MathF.Max(0, 1 - (float)(t - sweep) * 4)), color, alpha);
            }
            else
            {
                Dot(drawn, 3.4f, White, alpha);
            }
            acc += length;
        }

        // Captions and the dashed legs wait until the sweep is done.
        if (t < sweep)
        {
            return;
        }
        var settled = alpha * Ease((t - sweep) / 0.3);

        // The horizontal and vertical legs, drawn dashed so they read as a
        // ruler rather than as two more measured sides.
        if (v.Legs && pts.Length == 2)
        {
            // The corner has the end's X and Y at the start's height: the first dashed leg is
            // horizontal, the second vertical. `Texts[1]` labels the horizontal leg and `Texts[2]`
            // the vertical one.
            var corner = new Vector3(pts[1].X, pts[1].Y, pts[0].Z);
            Dashed(pts[0], corner, color, alpha * 0.55f, dash: 0.15f, offset: (float)t * 0.4f);
            Dashed(corner, pts[1], color, alpha * 0.55f, dash: 0.15f, offset: (float)t * 0.4f);
            if (v.Texts is { Length: > 2 })
            {
                if (v.Texts[1] is { } flat && Project(Vector3.Lerp(pts[0], corner, 0.5f), out var flatAt))
                {
                    Label(flatAt, flat, color, settled * 0.9f, lift: 6);
                }
                if (v.Texts[2] is { } height && Project(Vector3.Lerp(corner, pts[1], 0.5f), out var heightAt))
                {
                    Label(heightAt, height, color, settled * 0.9f, lift: 6);
                }
            }
        }

        // Each leg names itself.
        if (v.Texts is { Length: > 0 })
        {
            for (var i = 0; i < legsCount; i++)
            {
                // With legs shown, only `Texts[0]`, the whole span, is placed on a leg. Without
                // them, each leg takes its own text as far as the array goes.
                if (v.Legs ? i != 0 : i >= v.Texts.Length)
                {
                    continue; // with legs, only the whole span is named here
                }
                if (v.Texts[i] is { } text
                    && Project(Vector3.Lerp(pts[i], pts[(i + 1) % pts.Length], 0.5f), out var at))
                {
                    Label(at, text, color, settled, lift: 12);
                }
            }
        }
        // The total: at the centre of a closed shape, past the last point
        // of an open one.
        if (v.Text is { } total2
            && Project(v.Closed ? pts.Aggregate(Vector3.Zero, (s, q) => s + q) / pts.Length
                                : pts[^1], out var last))
        {
            // A closed shape's total sits at the average of its points; an open one's sits past
            // its last point.
            Label(last, total2, White, settled, lift: v.Closed ? 0 : 26);
        }
    }

    /// Short perpendicular ticks along a leg, spaced to the segment's length.
    void Ticks(Vector3 a, Vector3 b, float length, float part, Vector4 color, float alpha)
    {
        if (length < 0.2f || !Segment(a, b, out var sa, out var sb))
        {
            return;
        }
        var step = NiceStep(length);
        // Counts only ticks within the part already drawn, so ticks appear as the sweep passes
        // them.
        var count = (int)(length * part / step);
        // Skipped when steps would land less than 7 px apart on screen.
        if (count < 1 || Vector2.Distance(sa, sb) / (length / step) < 7)
        {
            return; // no room for them on screen: it would only smear
        }
        for (var i = 1; i <= count; i++)
        {
            var metres = i * step;
            // Stops within a fifth of a step of the end, so the last tick never crowds the
            // endpoint dot.
            if (metres >= length - step * 0.2f)
            {
                break; // the endpoint has its own dot
            }
            // A tick is perpendicular to the screen's own line through the
            // pair by re-projecting a step along it — robust to any direction,
            // which a world-space sideways vector is not once the leg goes up.
            var p = Vector3.Lerp(a, b, metres / length);
            // A point 0.1% further along gives the leg's screen direction at this tick.
            var q = Vector3.Lerp(a, b, metres / length + 0.001f);
            if (Segment(p, q, out var sp, out var sq))
            {
                var along = sq - sp;
                if (along.LengthSquared() < 1e-6f)
                {
                    along = sb - sa;
                }
                if (along.LengthSquared() < 1e-6f)
                {
                    continue;
                }
                var side = Vector2.Normalize(new Vector2(-along.Y, along.X));
                // Every fifth tick is twice as long, for reading the scale at a glance.
                var grow = i % 5 == 0 ? 7f : 3.5f;
                _draw.AddLine(sp - side * grow, sp + side * grow, U(Bright(color), alpha * 0.85f), 1.2f);
            }
        }
    }

    void DrawProbe(Visual v, double t, float alpha)
    {
        var top = v.Points[0];
        var bottom = v.Points[1];
        // Drop time is height/22, kept within 0.14–0.42 s. A bottom above the top gives the 0.14 s
        // minimum.
        var dropping = Math.Clamp((double)((top.Z - bottom.Z) / 22), 0.14, 0.42);
        var color = v.Hit ? v.Color : Violet;

        if (t < dropping)
        {
            // A short column falling to the ground, accelerating into the
            // target: a drop, not a growing line.
            var d = (float)(t / dropping);
            // Squaring the progress makes the drop speed up into the ground.
            d *= d;
            var head = Vector3.Lerp(top, bottom, d);
            Fading(top, head, color, alpha * 0.1f, alpha * 0.7f, 1.4f, 5);
            Dot(head, 3f, color, alpha);
            return;
        }
        var after = t - dropping;

        // The column itself keeps a faint trace of where it was, so the
        // result still carries the distance the way a ray does.
        Line(top, bottom, color, alpha * 0.22f, 1f, glow: false);

        if (!v.Hit)
        {
            // Nothing below: a cross where no ground was found.
            if (Project(bottom, out var miss))
            {
                _draw.AddLine(miss - new Vector2(4), miss + new Vector2(4), U(color, alpha), 1.5f);
                _draw.AddLine(miss + new Vector2(-4, 4), miss + new Vector2(4, -4), U(color, alpha), 1.5f);
            }
            if (v.Text != null && Project(bottom, out var at))
            {
                Label(at, v.Text, color, alpha * Ease(after / 0.25));
            }
            return;
        }

        // Impact: the same impact language as a ray, because "found ground
        // z=20" should not look unrelated to "found this wall".
        for (var i = 0; i < 2; i++)
        {
            var age = after - i * 0.18;
            if (age <= 0 || age >= 0.7)
            {
                continue;
            }
            var p = (float)(age / 0.7);
            Ring(bottom + new Vector3(0, 0, 0.02f), Vector3.UnitZ, Near + p * 0.7f, color,
                alpha * (1 - p), 32, 1.4f, glow: false);
        }
        Dot(bottom, 2.8f, color, alpha);
        if (v.Text != null && Project(bottom, out var label))
        {
            Label(label, v.Text, color, alpha * Ease((after - 0.1) / 0.25));
        }
    }

    /// The status pill at the bottom of the view: who is working, on what,
    /// and the button to take the view back while it is held.
    void DrawPill(Vector2 pointer, bool pointerOver)
    {
        _buttonShown = false;
        var since = _now - _activityAt;
        // A hold keeps the pill at full strength; otherwise it follows the linger fade that
        // `PillLinger` sets.
        var pillAlpha = Locked ? 1f : (float)Math.Clamp((PillLinger - since) / 0.6, 0, 1);
        if (pillAlpha <= 0)
        {
            return;
        }
        // The extra 0.9 s lets a command that begins and ends within one frame still show as
        // running for a moment.
        var running = _running > 0 || since < 0.9;
        var lead = Locked ? Loc.F("{0} has control", Agent) : Agent;
        var doing = !running && Locked
            ? Reason ?? Loc.T("Working in the view")
            : (_activity ?? Loc.T("Working")) + (running ? "..." : "");
        if (Locked && running && Reason != null)
        {
            doing = doing + "  ·  " + Reason;
        }
        var free = Loc.T("Take back control");
        var leadSize = ImGui.CalcTextSize(lead);
        var doingSize = ImGui.CalcTextSize(doing);
        var freeSize = ImGui.CalcTextSize(free);
        var pillH = leadSize.Y + 16;
        const float pillLeft = 36;
        const float pillGap = 12;
        var pillWidth = pillLeft + leadSize.X + pillGap + doingSize.X + 18
            + (Locked ? pillGap + freeSize.X + 22 : 0);
        // Never wider than the view less 24 px. Text past that is cut off by the clip rect below.
        pillWidth = MathF.Min(pillWidth, _viewport.X - 24);
        // Centred and rounded to a whole pixel. As it fades, it slides up to 8 px downward.
        var lo = new Vector2(MathF.Round((_viewport.X - pillWidth) / 2),
            _viewport.Y - 46 - pillH + 8 * (1 - pillAlpha));
        var hi = lo + new Vector2(pillWidth, pillH);
        // Its glow, then the pill itself, ink glass with a closed ring in
        // the same hue as the world lines rather than a separate accent.
        _draw.AddRectFilled(lo - new Vector2(4), hi + new Vector2(4),
            U(Cyan, 0.06f * pillAlpha), pillH / 2 + 4);
        _draw.AddRectFilled(lo, hi, U(Ink, 0.9f * pillAlpha), pillH / 2);
        _draw.AddRect(lo, hi, U(Hue(_now * 0.55), 0.75f * pillAlpha), pillH / 2,
            ImDrawFlags.None, 1.3f);
        if (running)
        {
            // The highlight band crosses the pill width plus 80 px about 0.9 times a second. It is
            // cut to the straight top edge, clear of the rounded ends.
            var band = lo.X + (float)(_now * 0.9 % 1) * (pillWidth + 80) - 40;
            var a = MathF.Max(lo.X + pillH / 2, band - 40);
            var b = MathF.Min(hi.X - pillH / 2, band + 40);
            if (b > a)
            {
                _draw.AddRectFilledMultiColor(new Vector2(a, lo.Y + 1), new Vector2(MathF.Max(a, band), lo.Y + 2.5f),
                    U(White, 0), U(White, 0.7f * pillAlpha), U(White, 0.7f * pillAlpha), U(White, 0));
                _draw.AddRectFilledMultiColor(
                    new Vector2(MathF.Min(b, band), lo.Y + 1), new Vector2(b, lo.Y + 2.5f),
                    U(White, 0.7f * pillAlpha), U(White, 0), U(White, 0), U(White, 0.7f * pillAlpha));
            }
        }

        var dot = new Vector2(lo.X + 18, (lo.Y + hi.Y) / 2);
        var beat = 0.5f + 0.5f * MathF.Sin((float)(_now * 2 * Math.PI / 1.9));
        _draw.AddCircleFilled(dot, 9 + 2 * beat, U(Hue(_now * 0.8), 0.22f * pillAlpha), 24);
        _draw.AddCircleFilled(dot, 5.2f, U(Hue(_now * 0.8 + 1), pillAlpha), 20);
        _draw.AddCircleFilled(dot - new Vector2(1.4f), 2.0f, U(White, 0.85f * pillAlpha), 10);
        // The spinner only while commands are actually flowing, so an
        // idle hold reads as resting rather than as working.
        if (running)
        {
            var sweep = (float)(_now * 5.5);
            _draw.PathArcTo(dot, 9.5f, sweep, sweep + 3.8f, 24);
            _draw.PathStroke(U(White, 0.85f * pillAlpha), ImDrawFlags.None, 1.8f);
        }

        var textAt = new Vector2(lo.X + pillLeft, lo.Y + 8);
        _draw.PushClipRect(lo, hi, true);
        _draw.AddText(textAt, U(White, pillAlpha), lead);
        _draw.AddText(textAt + new Vector2(leadSize.X + pillGap, 0),
            U(Muted, pillAlpha), doing);
        _draw.PopClipRect();

        if (!Locked)
        {
            return;
        }
        // The button sits at the pill's right end. This frame's rect is what `TakeBackHit` tests
        // clicks against.
        _buttonMax = new Vector2(hi.X - 5, hi.Y - 5);
        _buttonMin = new Vector2(_buttonMax.X - freeSize.X - 20, lo.Y + 5);
        var hovered = pointerOver
            && pointer.X >= _buttonMin.X && pointer.Y >= _buttonMin.Y
            && pointer.X <= _buttonMax.X && pointer.Y <= _buttonMax.Y;
        _draw.AddRectFilled(_buttonMin, _buttonMax,
            U(Cyan, (hovered ? 0.95f : 0.16f) * pillAlpha),
            (_buttonMax.Y - _buttonMin.Y) / 2);
        _draw.AddText(new Vector2(_buttonMin.X + 10, _buttonMin.Y + (_buttonMax.Y - _buttonMin.Y - freeSize.Y) / 2),
            U(hovered ? Ink : Bright(Cyan), pillAlpha), free);
        // Set only after the button is drawn, and cleared at the top of every pill draw, so
        // `TakeBackHit` answers only for a button the user can actually see.
        _buttonShown = true;
    }

    void DrawSphere(Visual v, double t, float alpha)
    {
        var center = v.Points[0];
        var reach = v.Radius * Ease(t / 0.55);
        Ring(center, Vector3.UnitZ, reach, v.Color, alpha * 0.9f, 72, 1.6f);
        Ring(center, Vector3.UnitX, reach, v.Color, alpha * 0.3f, 48, 1.1f, glow: false);
        Ring(center, Vector3.UnitY, reach, v.Color, alpha * 0.3f, 48, 1.1f, glow: false);

        // Annotations get no pings: on a kept mark they would only clutter
        // the scene.
        if (!v.Annotation && t < 2.2)
        {
            // Sawtooth repeating every 1.1 s; the `t < 2.2` test limits it to two pings.
            var radius = (float)(t % 1.1 / 1.1);
            Ring(center, Vector3.UnitZ, v.Radius * (0.2f + radius * 0.9f), v.Color,
                alpha * (1 - radius) * 0.5f, 64, 1.2f, glow: false);
        }
        Dot(center, 2.4f, v.Color, alpha);
        if (v.Text != null && Project(center + new Vector3(0, 0, v.Radius), out var at))
        {
            Label(at, v.Text, v.Color, alpha);
        }
    }

    void DrawRegion(Visual v, double t, float alpha)
    {
        var min = v.Points[0];
        var max = v.Points[1];
        var settle = Ease(t / 0.5);
        foreach (var (u, w) in Edges)
        {
            var from = Corner(min, max, u);
            // Each edge grows out from its first corner over 0.5 s.
            Line(from, Vector3.Lerp(from, Corner(min, max, w), settle), v.Color, alpha * 0.85f, 1.5f);
        }
        // A horizontal ring rising through the box, so the region reads as
        // a volume, not a slab.
        if (t < 1.2)
        {
            var height = min.Z + (max.Z - min.Z) * Ease(t / 1.2);
            var sweep = (float)(1 - t / 1.2);
            Line(new Vector3(min.X, min.Y, height), new Vector3(max.X, min.Y, height), v.Color, alpha * sweep, 1.2f);
            Line(new Vector3(max.X, min.Y, height), new Vector3(max.X, max.Y, height), v.Color, alpha * sweep, 1.2f);
            Line(new Vector3(max.X, max.Y, height), new Vector3(min.X, max.Y, height), v.Color, alpha * sweep, 1.2f);
            Line(new Vector3(min.X, max.Y, height), new Vector3(min.X, min.Y, height), v.Color, alpha * sweep, 1.2f);
        }
    }

    void DrawFlash(Visual v, double t, float alpha)
    {
        var min = v.Points[0];
        var max = v.Points[1];
        if (t < 0.5)
        {
            // Writing: the volume grows up its own height (or drops, on a
            // removal).
            var grow = Ease(t / 0.5);
            // A removal starts full height and shrinks toward the floor; an addition rises from
            // the floor.
            var height = v.Removal ? max.Z - (max.Z - min.Z) * grow : min.Z + (max.Z - min.Z) * grow;
            DrawBox(min, new Vector3(max.X, max.Y, height), v.Color, alpha * 0.9f, 1.5f, true);
            Line(new Vector3(min.X, min.Y, height), new Vector3(max.X, max.Y, height), v.Color, alpha * 0.35f, 1f, glow: false);
            Line(new Vector3(max.X, min.Y, height), new Vector3(min.X, max.Y, height), v.Color, alpha * 0.35f, 1f, glow: false);
            return;
        }
        // A removal leaves brackets on a 0.02-high slab at the floor, fading over 1.2 s after the
        // first 0.5 s.
        if (v.Removal)
        {
            // What was there, cut back around the corners: the bracket marks
            // where a thing just stopped being.
            DrawBrackets(min, new Vector3(max.X, max.Y, min.Z + 0.02f), v.Color,
                alpha * 0.6f * (float)Math.Max(0, 1 - (t - 0.5) / 1.2));
            return;
        }
        // A placed box dims to at most 25% strength, then holds there until the mark's own
        // fade-out.
        var fade = (float)Math.Max(0.25, 1 - (t - 0.5) / 1.4);
        DrawBox(min, max, v.Color, alpha * fade * 0.6f, 1.2f, glow: false);
        DrawBrackets(min, max, v.Color, alpha * fade);
    }

    void DrawPin(Visual v, double t, float alpha)
    {
        var ground = v.Points[0];
        var beat = 0.5f + 0.5f * MathF.Sin((float)t * 4);
        // The needle rises 0.9 units over 0.3 s, and its caption hangs from the top.
        var up = ground + new Vector3(0, 0, 0.9f * Ease(t / 0.3));
        Line(ground, up, v.Color, alpha * 0.8f, 1.4f);
        Ring(ground + new Vector3(0, 0, 0.02f), Vector3.UnitZ, 0.12f + 0.1f * beat,
            v.Color, alpha * (0.4f + 0.4f * beat), 28, 1.3f, glow: false);
        Dot(ground, 3.4f, v.Color, alpha);
        if (v.Text != null && Project(up, out var at))
        {
            Label(at, v.Text, v.Color, alpha * Ease((t - 0.15) / 0.25), lift: 4);
        }
    }

    void DrawSpot(Visual v, double t, float alpha)
    {
        if (!Project(v.Points[0], out var at))
        {
            return;
        }
        Dot2(at, 3f, v.Color, alpha);
        Label(at, v.Text, v.Color, alpha * Ease(t / 0.2));
    }

    void DrawArrow(Visual v, double t, float alpha)
    {
        var from = v.Points[0];
        var at = Vector3.Lerp(v.Points[0], v.Points[1], Ease(t / 0.45));
        Line(from, at, v.Color, alpha, 2.2f);
        if (Segment(from, at, out var a, out var b) && Vector2.Distance(a, b) > 4)
        {
            // A head split off to either side of the tip, so it reads as an
            // arrowhead rather than as a period at the end of a line.
            var back = Vector2.Normalize(b - a);
            // Rotates the direction of travel by ±2.6 rad (about 149°), so the wings point back
            // along the shaft.
            var wing1 = new Vector2(back.X * MathF.Cos(2.6f) - back.Y * MathF.Sin(2.6f),
                back.X * MathF.Sin(2.6f) + back.Y * MathF.Cos(2.6f));
            var wing2 = new Vector2(back.X * MathF.Cos(-2.6f) - back.Y * MathF.Sin(-2.6f),
                back.X * MathF.Sin(-2.6f) + back.Y * MathF.Cos(-2.6f));
            _draw.AddTriangleFilled(b, b + wing1 * 13, b + wing2 * 13, U(Bright(v.Color), alpha));
        }
        if (v.Text != null && Project(v.Points[0], out var label))
        {
            Label(label, v.Text, v.Color, alpha * Ease((t - 0.3) / 0.25), lift: 6);
        }
    }

    void DrawPath(Visual v, double t, float alpha)
    {
        var pts = v.Points;
        var legs = v.Closed ? pts.Length : pts.Length - 1;
        // All legs are drawn in 0.6 s, whatever their length.
        var reach = Ease(t / 0.6) * legs;
        for (var i = 0; i < legs && reach > i; i++)
        {
            var from = pts[i];
            var to = Vector3.Lerp(pts[i], pts[(i + 1) % pts.Length], MathF.Min(1, reach - i));
            Line(from, to, v.Color, alpha * 0.25f, 3f, glow: false);
            Dashed(from, to, v.Color, alpha, 0.35f, -(float)t * 0.8f, 1.8f);
        }
        foreach (var p in pts)
        {
            Dot(p, 2.6f, v.Color, alpha);
        }
        if (v.Text != null && Project(pts[0], out var at))
        {
            Label(at, v.Text, v.Color, alpha * Ease((t - 0.4) / 0.25));
        }
    }

    void DrawFixedBox(Visual v, double t, float alpha)
    {
        DrawBox(v.Points[0], v.Points[1], v.Color, alpha * Ease(t / 0.25), 1.6f, true);
        if (v.Text != null && Project(
            new Vector3((v.Points[0].X + v.Points[1].X) / 2,
                (v.Points[0].Y + v.Points[1].Y) / 2, v.Points[1].Z), out var at))
        {
            Label(at, v.Text, v.Color, alpha);
        }
    }

    void DrawReticle(Visual v, double t, float alpha)
    {
        if (!Project(v.Points[0], out var at))
        {
            return;
        }
        // Four ticks that close in on the point, then a slow turn: "this is
        // the thing" without covering the thing up.
        var close = 14 + 26 * (1 - Ease(t / 0.35));
        // `close` runs from 40 px down to 14 px over 0.35 s. The ticks unwind an extra 1.6 rad
        // meanwhile, then turn at 0.8 rad/s.
        var turn = (float)t * 0.8f + (1 - Ease(t / 0.35)) * 1.6f;
        for (var i = 0; i < 4; i++)
        {
            var angle = turn + i * MathF.PI / 2;
            var tip = at + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * close;
            // Wings are turned 135° from the outward direction, making a chevron at each tip.
            var wing1 = new Vector2(MathF.Cos(angle + 2.36f), MathF.Sin(angle + 2.36f)) * 7;
            var wing2 = new Vector2(MathF.Cos(angle - 2.36f), MathF.Sin(angle - 2.36f)) * 7;
            _draw.AddLine(tip, tip + wing1, U(Amber, alpha), 2f);
            _draw.AddLine(tip, tip + wing2, U(Amber, alpha), 2f);
        }
        Dot2(at, 2.6f, Amber, alpha);
        if (v.Text != null)
        {
            Label(at, v.Text, Amber, alpha * Ease((t - 0.2) / 0.25), lift: close + 6);
        }
    }

    void DrawFootprint(Visual v, double t, float alpha)
    {
        var center = v.Points[0];
        var ring = v.Points.AsSpan(1);
        // Needs at least a triangle. Point 0 is the centre that `Footprint` placed ahead of the
        // ring.
        if (ring.Length < 3)
        {
            return;
        }
        var grow = Ease(t / 0.5);
        // The fill is a fan of triangles from the centre, and is drawn only while the centre is in
        // front of the camera.
        if (Project(center, out var at))
        {
            for (var i = 0; i < ring.Length; i++)
            {
                if (Project(Vector3.Lerp(center, ring[i], grow), out var a)
                    && Project(Vector3.Lerp(center, ring[(i + 1) % ring.Length], grow), out var b))
                {
                    _draw.AddTriangleFilled(at, a, b, U(v.Color, alpha * 0.07f));
                }
            }
        }
        for (var i = 0; i < ring.Length; i++)
        {
            Line(Vector3.Lerp(center, ring[i], grow), Vector3.Lerp(center, ring[(i + 1) % ring.Length], grow),
                v.Color, alpha * 0.75f, 1.5f);
        }
        if (v.Text != null && Project(center, out var label))
        {
            Label(label, v.Text, White, alpha * Ease((t - 0.4) / 0.3), lift: 30);
        }
    }

    /// A sweep down the screen when the AI moves the camera: kept gentle,
    /// the "I was here" cue rather than a flash.
    void DrawSweep()
    {
        var t = _now - _sweepAt;
        if (t < 0 || t > 0.5)
        {
            return;
        }
        // A 90 px band fades in above the line as it moves down the view.
        var reach = Ease(t / 0.5) * _viewport.Y;
        var fade = (float)(1 - t / 0.5);
        _draw.AddRectFilledMultiColor(new Vector2(0, Math.Max(0, reach - 90)), new Vector2(_viewport.X, reach),
            U(Cyan, 0), U(Cyan, 0), U(Cyan, 0.16f * fade), U(Cyan, 0.16f * fade));
        _draw.AddLine(new Vector2(0, reach), new Vector2(_viewport.X, reach), U(Bright(Cyan), 0.7f * fade), 1.6f);
    }

    /// Corner brackets that snap from tight to wide, for the instant a
    /// snapshot is written: the same gesture a camera uses.
    void DrawShutter()
    {
        var t = _now - _shutterAt;
        if (t < 0 || t > 0.5)
        {
            return;
        }
        var fade = (float)(1 - t / 0.5);
        // The corner brackets move from an 18 px inset to 28 px while they fade.
        var inset = 18 + 10 * Ease(t / 0.5);
        var arm = 34f;
        _draw.AddRect(Vector2.Zero, _viewport, U(White, 0.55f * fade * fade), 0, ImDrawFlags.None, 6);
        var corners = new[]
        {
            new Vector2(inset, inset), new Vector2(_viewport.X - inset, inset),
            new Vector2(_viewport.X - inset, _viewport.Y - inset), new Vector2(inset, _viewport.Y - inset),
        };
        var along = new[] { new Vector2(1, 0), new Vector2(-1, 0), new Vector2(-1, 0), new Vector2(1, 0) };
        var up = new[] { new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, -1), new Vector2(0, -1) };
        for (var i = 0; i < 4; i++)
        {
            _draw.AddLine(corners[i], corners[i] + along[i] * arm, U(White, 0.9f * fade), 2.5f);
            _draw.AddLine(corners[i], corners[i] + up[i] * arm, U(White, 0.9f * fade), 2.5f);
        }
    }

    // ------------------------------------------------------------------
    // The editor's own outline
    // ------------------------------------------------------------------

    /// A living gradient around the whole viewport while the AI holds it,
    /// and light running the rim while commands flow: the loudest thing the
    /// tool draws, and the only one that says "attached" from across the
    /// room.
    void DrawEdges()
    {
        // Fades in over 0.6 s after a lock and out over 0.6 s after a release. `_releasedAt`
        // starts at negative infinity, so nothing shows before the first hold.
        var presence = Locked
            ? Ease((_now - _lockedAt) / 0.6)
            : (float)Math.Max(0, 1 - (_now - _releasedAt) / 0.6);
        // Busy lasts 0.7 s after the last activity, shorter than the pill's 0.9 s.
        var busy = _running > 0 || _now - _activityAt < 0.7;
        var w = _viewport.X;
        var h = _viewport.Y;

        if (presence > 0)
        {
            // While the AI holds the view, the rim breathes with a slow
            // heartbeat.
            var heart = 0.5f + 0.5f * MathF.Sin((float)(_now * 2 * Math.PI / 3.8));
            // The rim ranges from 70 to 120 px deep, scaled from 60% to 100% by `presence`.
            var thick = (70f + 50f * heart) * (0.6f + 0.4f * presence);
            var alpha = (0.3f + 0.3f * heart) * presence;
            var t = _now * 0.55;
            var top0 = Hue(t); var top1 = Hue(t + 1.6);
            var bot0 = Hue(t + 3.1); var bot1 = Hue(t + 4.7);
            // top
            _draw.AddRectFilledMultiColor(new Vector2(0, 0), new Vector2(w, thick),
                U(top0, alpha), U(top1, alpha), U(top1, 0), U(top0, 0));
            // bottom
            _draw.AddRectFilledMultiColor(new Vector2(0, h - thick), new Vector2(w, h),
                U(bot1, 0), U(bot0, 0), U(bot0, alpha), U(bot1, alpha));
            // left
            _draw.AddRectFilledMultiColor(new Vector2(0, 0), new Vector2(thick, h),
                U(top0, alpha), U(top0, 0), U(bot1, 0), U(bot1, alpha));
            // right
            _draw.AddRectFilledMultiColor(new Vector2(w - thick, 0), new Vector2(w, h),
                U(top1, 0), U(top1, alpha), U(bot0, alpha), U(bot0, 0));
            // A definite ring at the rim, not only the soft glow behind it:
            // the engagement cue has to survive a busy viewport.
            const float ringWidth = 2.5f;
            var ringA = (0.55f + 0.35f * heart) * presence;
            _draw.AddRectFilledMultiColor(new Vector2(0, 0), new Vector2(w, ringWidth),
                U(top0, ringA), U(top1, ringA), U(top1, ringA), U(top0, ringA));
            _draw.AddRectFilledMultiColor(new Vector2(0, h - ringWidth), new Vector2(w, h),
                U(bot1, ringA), U(bot0, ringA), U(bot0, ringA), U(bot1, ringA));
            _draw.AddRectFilledMultiColor(new Vector2(0, 0), new Vector2(ringWidth, h),
                U(top0, ringA), U(top0, ringA), U(bot1, ringA), U(bot1, ringA));
            _draw.AddRectFilledMultiColor(new Vector2(w - ringWidth, 0), new Vector2(w, h),
                U(top1, ringA), U(top1, ringA), U(bot0, ringA), U(bot0, ringA));
        }

        if (!busy)
        {
            return; // held but not commanding: the edges go quiet
        }

        // While commands are flowing, two heads of light run the perimeter
        // with a trail that fades from white to violet: full strength while
        // locked, quieter for activity that never locked.
        const int Trail = 26;
        var perimeter = 2f * (w + h);

        Vector2 Along(float t)
        {
            // Double modulo, so negative distances (trail points behind the head) wrap into [0,
            // perimeter).
            t = ((t % perimeter) + perimeter) % perimeter;
            // Walks the rim clockwise: top left to right, right side down, bottom right to left,
            // left side up. Each side is inset 1.5 px.
            if (t < w)
            {
                return new Vector2(t, 1.5f);
            }
            if (t < w + h)
            {
                return new Vector2(w - 1.5f, t - w);
            }
            if (t < 2f * w + h)
            {
                return new Vector2(w - (t - w - h), h - 1.5f);
            }
            return new Vector2(1.5f, h - (t - 2f * w - h));
        }

        // Activity without a hold runs the rim at 70% strength.
        var streamBoost = Locked ? 1f : 0.7f;
        // A head laps the rim every 1/0.6 ≈ 1.67 s.
        var head = (float)(_now * 0.6 % 1) * perimeter;
        for (var laps = 0; laps < 2; laps++)
        {
            for (var i = 0; i < Trail; i++)
            {
                var f = 1f - i / (float)Trail;
                // The second head runs half a perimeter ahead. Trail points are 11 px apart, so a
                // trail spans about 286 px.
                var p = Along(head + laps * perimeter / 2 - i * 11);
                var color = Vector4.Lerp(Violet, White, f * f);
                _draw.AddCircleFilled(p, 1 + 3.2f * f, U(color, streamBoost * f * 0.9f), 12);
                if (i == 0)
                {
                    _draw.AddCircleFilled(p, 11, U(Cyan, streamBoost * 0.22f), 20);
                }
            }
        }
    }
}
