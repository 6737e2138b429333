using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using TextAlignment = Microsoft.UI.Xaml.TextAlignment;
using TextWrapping = Microsoft.UI.Xaml.TextWrapping;
using Visibility = Microsoft.UI.Xaml.Visibility;
using Windows.Foundation;
using WinPoint = Windows.Foundation.Point;

namespace LANVORIO.Studio.Viewport;

/// <summary>
/// Shortcut pie: an inner ring of items around a centre label. Pointing at a category
/// unfolds its items into an outer ring; <see cref="Release"/> or a click invokes the
/// pointed item. A menu with no items shows its idle hint in the centre.
/// </summary>
internal sealed class RadialMenu
{
    private const double Hole = 52;
    private const double InnerFrom = 60;
    private const double InnerTo = 150;
    private const double OuterFrom = 156;
    private const double OuterTo = 246;
    private const double Gap = 3;

    public UIElement Layer => _layer;
    public bool IsOpen => _layer.Visibility == Visibility.Visible;

    /// <summary>
    /// True from <see cref="Open"/> until the first <see cref="Release"/> or <see cref="Close"/>;
    /// only a held menu acts on release.
    /// </summary>
    public bool Held { get; private set; }

    // Dark palette.
    private static readonly double Deg = Math.PI / 180;
    private static readonly Brush Fill = Brush("F0262830");
    private static readonly Brush Stroke = Brush("30FFFFFF");
    private static readonly Brush HoverFill = Brush("FF3D7DCA");
    private static readonly Brush CheckedFill = Brush("FF2E3A4D");
    private static readonly Brush Text = Brush("FFDADCE0");
    private static readonly Brush Dim = Brush("FF6E727A");
    private static readonly Brush Accent = Brush("FF7FB2F0");

    private readonly Canvas _layer;
    private readonly Canvas _menu;
    private readonly Canvas _outer;                // detail ring
    private readonly Border _pill;                 // centre label and hint
    private readonly TextBlock _title;
    private readonly TextBlock _hint;
    private IReadOnlyList<RadialItem> _items = [];
    private readonly List<Path> _innerShapes = [];
    private readonly List<Path> _outerShapes = [];
    private int _hoverInner = -1;
    private int _hoverOuter = -1;
    private int _unfolded = -1;
    private double _outerStart;
    private double _outerStep;
    private DateTime _openedAt;
    private string _idleHint = "";

    public RadialMenu()
    {
        // A near-invisible fill makes the whole layer hit-testable, so presses outside the rings
        // still reach the handlers below and can close the menu.
        _layer = new Canvas { Visibility = Visibility.Collapsed, Background = new SolidColorBrush(Windows.UI.Color.FromArgb(1, 0, 0, 0)) };
        _menu = new Canvas();
        _outer = new Canvas();
        _pill = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 4, 8, 5),
            Background = Brush("F01B1C1F"),
            BorderBrush = Brush("55FFFFFF"),
            BorderThickness = new Thickness(1),
            MaxWidth = 114,
        };
        _title = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            Foreground = Brush("FFE8E9EC"),
        };
        _hint = new TextBlock
        {
            FontSize = 10,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 4,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush("FF9A9DA4"),
        };

        _layer.Children.Add(_menu);
        _menu.Children.Add(_outer);
        var content = new StackPanel { Spacing = 1 };
        content.Children.Add(_title);
        content.Children.Add(_hint);
        _pill.Child = content;
        _pill.IsHitTestVisible = false;        // the ring centre must never swallow a hit
        // The pill's size is only known after layout, so it is re-centred whenever that size
        // changes.
        _pill.SizeChanged += (_, _) => PlacePill();

        _layer.PointerMoved += (_, e) => Track(e.GetCurrentPoint(_menu).Position);
        _layer.PointerPressed += (_, e) =>
        {
            // Marked handled so the press stays with the menu and does not reach the element
            // underneath.
            e.Handled = true;
            var point = e.GetCurrentPoint(_menu);
            if (point.Properties.IsRightButtonPressed)
                Close();
            else
            {
                Track(point.Position);
                // Pointed() is read after Track, so it reflects the press position. A press on a
                // category neither runs nor closes; a press on empty space closes.
                if (Pointed() is { HasChildren: false } item) Run(item);
                else if (Pointed() == null) Close();
            }
        };
        _layer.PointerWheelChanged += (_, e) => e.Handled = true;
    }

    /// <summary>
    /// Shows the menu centred at <paramref name="at"/>, kept clear of the host's edges, or
    /// centred in a host too small for the outer ring.
    /// </summary>
    public void Open(WinPoint at, IReadOnlyList<RadialItem> items, string idleHint)
    {
        _items = items;
        _idleHint = idleHint;
        // -1 means nothing is hovered or unfolded, so no state from the previous opening carries
        // over.
        _hoverInner = _hoverOuter = _unfolded = -1;
        _openedAt = DateTime.UtcNow;
        Held = true;
        var host = _layer.Parent as FrameworkElement;
        // Without a FrameworkElement parent, the layer's own size is used instead.
        var width = host?.ActualWidth ?? _layer.ActualWidth;
        var height = host?.ActualHeight ?? _layer.ActualHeight;
        Canvas.SetLeft(_menu, Clamp(at.X, width));
        Canvas.SetTop(_menu, Clamp(at.Y, height));
        BuildInner();
        _layer.Visibility = Visibility.Visible;
        // The menu canvas sits at the centre point with its content drawn around (0,0), so the
        // default transform origin scales it about the pointer.
        Animate(_menu, 0.86, 120);
        UpdateCentre();

        // 254 is OuterTo plus an 8 px margin, so the outer ring stays inside the host. For
        // example, at width 800, x=100 gives 254 and x=700 gives 546. Hosts of 508 or less cannot
        // fit both margins, so the menu is centred.
        static double Clamp(double v, double size) =>
            size > 508 ? Math.Clamp(v, 254, size - OuterTo - 8) : size / 2;
    }

    /// <summary>
    /// Hides the menu and clears the detail ring.
    /// </summary>
    public void Close()
    {
        _layer.Visibility = Visibility.Collapsed;
        Held = false;
        _outer.Children.Clear();
        _outerShapes.Clear();
    }

    /// <summary>The held key came up. Invokes the pointed item; with nothing pointed the menu
    /// closes once it has been open a moment, and otherwise stays open for clicking.
    /// Never confirms a category.</summary>
    public void Release()
    {
        // Only the first release after Open acts; later releases are ignored.
        if (!IsOpen || !Held) return;
        Held = false;
        if (Pointed() is { HasChildren: false } item) Run(item);
        else if (Pointed() is null && (DateTime.UtcNow - _openedAt).TotalMilliseconds > 350)
            Close();
        else
            _hint.Text = Loc.T("Click an item · Esc closes");
    }

    private void Run(RadialItem item)
    {
        // Disabled items and items without an action do nothing, and the menu stays open.
        if (!item.IsEnabled || item.Run is not { } run) return;
        // Closing first means that if run() opens the menu again, that new opening is not hidden
        // afterwards.
        Close();
        run();
    }

    // ---- Programmatic control (tests and automation) ----------------------------

    /// <summary>
    /// Moves the pointer onto the segment carrying <paramref name="category"/>'s label
    /// and, if given, <paramref name="item"/>'s in its detail ring, then reports the
    /// <see cref="PointedLabel"/>. Null if the segment is not there.
    /// </summary>
    internal string? PointAt(string category, string? item)
    {
        // The (null, -1) default yields -1 when no label matches. Only the first match counts.
        var ci = _items.Select((x, k) => (x, k)).FirstOrDefault(x => x.x.Label == category, (null, -1)).k;
        if (ci < 0) return null;
        // Mid-ring on the category's spoke.
        Track(At(105, ci * InnerStep));
        if (item == null) return Pointed()?.Label;
        var ii = _items[ci].Children.Select((x, k) => (x, k)).FirstOrDefault(x => x.x.Label == item, (null, -1)).k;
        if (ii < 0) return null;
        // 201 is the middle of the outer ring, and (ii + 0.5) aims at the centre of the sector.
        Track(At(201, _outerStart + (ii + 0.5) * _outerStep));
        return Pointed()?.Label;
    }

    /// <summary>
    /// Confirms the pointed segment as a click would: an enabled item runs; a category
    /// or nothing pointed returns false.
    /// </summary>
    internal bool Click()
    {
        // Uses the same conditions as Run, so true means the item actually ran.
        if (Pointed() is not { } item || item.HasChildren || !item.IsEnabled) return false;
        Run(item);
        return true;
    }

    internal string? PointedLabel => Pointed()?.Label;

    /// <summary>
    /// The detail item under the pointer while the ring is out, else the inner item.
    /// </summary>
    private RadialItem? Pointed() =>
        _hoverOuter >= 0 && _unfolded >= 0 ? _items[_unfolded].Children[_hoverOuter]
        : _hoverInner >= 0 ? _items[_hoverInner]
        : null;

    /// <summary>
    /// The point at <paramref name="radius"/> along <paramref name="angle"/>, measured from
    /// screen-up clockwise (screen y runs down).
    /// </summary>
    private static WinPoint At(double radius, double angle) =>
        new(radius * Math.Sin(angle), -radius * Math.Cos(angle));

    /// <summary>An annular-sector path, lightly gapped so the segments read as separate.</summary>
    private static Geometry Sector(double r0, double r1, double a0, double a1)
    {
        // Dividing the linear gap by the radius gives an angle, so the gap is about 3 px wide at
        // both rims. For example, 0.05 rad at radius 60 and 0.02 rad at 150.
        var innerStart = a0 + Gap / r0;
        var innerEnd = a1 - Gap / r0;
        var outerStart = a0 + Gap / r1;
        var outerEnd = a1 - Gap / r1;
        var figure = new PathFigure
        {
            StartPoint = At(r1, outerStart), IsClosed = true, IsFilled = true,
        };
        // Outer arc, line in, inner arc back.
        figure.Segments.Add(new ArcSegment { Point = At(r1, outerEnd), Size = new Size(r1, r1), SweepDirection = SweepDirection.Clockwise, IsLargeArc = outerEnd - outerStart > Math.PI });
        figure.Segments.Add(new LineSegment { Point = At(r0, innerEnd) });
        figure.Segments.Add(new ArcSegment { Point = At(r0, innerStart), Size = new Size(r0, r0), SweepDirection = SweepDirection.Counterclockwise, IsLargeArc = innerEnd - innerStart > Math.PI });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>The inner spokes' shared angular pitch.</summary>
    private double InnerStep => 2 * Math.PI / Math.Max(1, _items.Count);

    /// <summary>Builds the always-visible ring; the detail ring is on demand.</summary>
    private void BuildInner()
    {
        // Everything except _outer is removed. It stays at index 0, so the detail ring remains in
        // the tree and draws beneath the inner spokes.
        for (var i = _menu.Children.Count - 1; i >= 0; i--)
            if (_menu.Children[i] != _outer) _menu.Children.RemoveAt(i);
        _innerShapes.Clear();
        _outer.Children.Clear();
        _outerShapes.Clear();
        for (var i = 0; i < _items.Count; i++)
        {
            var a = i * InnerStep;
            _innerShapes.Add(AddSegment(_menu, _items[i], InnerFrom, InnerTo, a - InnerStep / 2, a + InnerStep / 2));
        }
        _menu.Children.Add(_pill);
        PlacePill();
    }

    /// <summary>The pill is drawn last, over the spokes, so the centre is always its own.</summary>
    private void PlacePill()
    {
        Canvas.SetLeft(_pill, -_pill.ActualWidth / 2);
        Canvas.SetTop(_pill, -_pill.ActualHeight / 2);
    }

    /// <summary>Adds one wedge with its glyph and label, and a pointer mark for a category.</summary>
    private Path AddSegment(Canvas into, RadialItem item, double r0, double r1, double a0, double a1)
    {
        // Checked is sampled once, when the wedge is built.
        var lit = item.Checked?.Invoke() ?? false;
        var enabled = item.IsEnabled;
        var shape = new Path
        {
            Data = Sector(r0, r1, a0, a1),
            Fill = lit ? CheckedFill : Fill,
            Stroke = lit ? Accent : Stroke,
            StrokeThickness = 1,
        };
        into.Children.Add(shape);
        var middle = (a0 + a1) / 2;
        var mid = (r0 + r1) / 2;
        // The label width is the arc length at the mid radius minus 10, capped at 96. For example,
        // with 8 items: 0.785 rad × 105 − 10 ≈ 72.5.
        var wedge = Math.Min(96, (a1 - a0) * mid - 10);
        var label = new StackPanel { Spacing = 3, Width = wedge, IsHitTestVisible = false };
        label.Children.Add(new FontIcon
        {
            Glyph = item.Glyph,
            FontSize = 18,
            FontFamily = (FontFamily)Application.Current.Resources["IconFont"],
            Foreground = !enabled ? Dim : lit ? Accent : Text,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        label.Children.Add(new TextBlock { Text = item.Label, FontSize = 10, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = enabled ? Text : Dim, LineHeight = 12 });
        var at = At(mid, middle);
        Canvas.SetLeft(label, at.X - wedge / 2);
        Canvas.SetTop(label, at.Y - 20);
        into.Children.Add(label);
        if (item.HasChildren)
        {
            // A small arrow at the rim marks a category.
            var tip = At(r1 - 5, middle);
            // Offsetting by 5/(r1−12) rad places each base corner about 5 px from the spoke.
            var left = At(r1 - 12, middle - 5 / (r1 - 12));
            var right = At(r1 - 12, middle + 5 / (r1 - 12));
            into.Children.Add(new Polygon
            {
                Points = new PointCollection { tip, left, right },
                Fill = Brush("CCFFFFFF"),
                IsHitTestVisible = false,
            });
        }
        return shape;
    }

    /// <summary>Unfolds the open category's detail ring, or folds any back.</summary>
    private void Unfold(int index)
    {
        // Re-pointing the same category keeps its ring and animation as they are.
        if (index == _unfolded) return;
        _unfolded = index;
        _hoverOuter = -1;
        _outer.Children.Clear();
        _outerShapes.Clear();
        if (index < 0 || !_items[index].HasChildren) return;
        var kids = _items[index].Children;
        // Detail sectors split a 200° fan, each 18° to 30° wide, centred on the spoke.
        _outerStep = Math.Clamp(200.0 / kids.Count, 18, 30) * Deg;
        // Starts half the fan's total width before the category's spoke.
        _outerStart = index * InnerStep - kids.Count * _outerStep / 2;
        for (var j = 0; j < kids.Count; j++)
            _outerShapes.Add(AddSegment(_outer, kids[j], OuterFrom, OuterTo,
                _outerStart + j * _outerStep, _outerStart + (j + 1) * _outerStep));
        Animate(_outer, .92, 90);
    }

    /// <summary>
    /// Highlights the sector under <paramref name="p"/> (relative to the menu centre). Past
    /// the inner ring, an unfolded detail ring's own angles take the pick.
    /// </summary>
    private void Track(WinPoint p)
    {
        var radius = Math.Sqrt(p.X * p.X + p.Y * p.Y);
        // Atan2(x, −y) measures clockwise from screen-up, matching At.
        var angle = Math.Atan2(p.X, -p.Y);
        if (angle < 0) angle += 2 * Math.PI;
        var inner = -1;
        var outer = -1;
        // Within 41.6 of the centre, nothing is picked.
        if (radius >= 41.6 && _items.Count > 0)
        {
            // Item i covers i·step ± step/2, and the modulo wraps the last half-wedge back to item
            // 0. For example, with 4 items at 350°: floor(395/90)=4, and 4 % 4 = 0.
            inner = (int)Math.Floor((angle + InnerStep / 2) / InnerStep) % _items.Count;
            // From radius 144, slightly inside InnerTo, an unfolded ring's angles decide the pick.
            if (_unfolded >= 0 && radius >= 144)
            {
                var turns = angle - _outerStart;
                // _outerStart can be negative, so turns is wrapped into [0, 2π) first. For
                // example, start −60° with 30° steps at 350°: 410° wraps to 50°, which gives
                // sector 1.
                var o = (int)Math.Floor((turns - Math.Floor(turns / (2 * Math.PI)) * 2 * Math.PI) / _outerStep);
                if (o >= 0 && o < _items[_unfolded].Children.Count)
                {
                    outer = o;                 // entering the detail ring keeps the folded category
                    inner = _unfolded;
                }
            }
        }
        // Moves within the same sector change nothing, so no refill or refold happens.
        if (inner == _hoverInner && outer == _hoverOuter) return;
        // Only while outside the detail ring is the category refolded. Pointing at a leaf or at
        // nothing folds it away.
        if (outer < 0)
            Unfold(inner >= 0 && _items[inner].HasChildren ? inner : -1);
        _hoverInner = inner;
        _hoverOuter = outer;
        for (var i = 0; i < _innerShapes.Count; i++)
            _innerShapes[i].Fill = i == inner && (outer < 0 || !_items[i].HasChildren) ? HoverFill
                : i == inner ? Brush("FF2F4F78")
                : Base(_items[i]);
        if (_unfolded >= 0)
            for (var j = 0; j < _outerShapes.Count; j++)
                _outerShapes[j].Fill = j == outer ? HoverFill : Base(_items[_unfolded].Children[j]);
        UpdateCentre();
    }

    private static Brush Base(RadialItem item) =>
        item.Checked?.Invoke() ?? false ? CheckedFill : Fill;

    private void UpdateCentre()
    {
        var pointed = Pointed();
        _title.Text = pointed?.Label ?? Loc.T("Shortcuts");
        _hint.Text = pointed == null ? _idleHint
            : !pointed.IsEnabled ? Loc.T("Not available here")
            : pointed.HasChildren ? Loc.T("Point at one of its items")
            : pointed.Shortcut.Length > 0 ? pointed.Shortcut
            : "";
        // When the hint is empty it is collapsed, so the pill shrinks to the title.
        _hint.Visibility = _hint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Snappy open: scale into place from the centre over a quick cubic ease.</summary>
    private static void Animate(UIElement element, double from, int milliseconds)
    {
        var transform = new ScaleTransform { ScaleX = from, ScaleY = from };
        element.RenderTransform = transform;
        var board = new Storyboard();
        For(transform, "ScaleX", from, 1);
        For(transform, "ScaleY", from, 1);
        board.Begin();

        void For(DependencyObject target, string property, double start, double end)
        {
            var animation = new DoubleAnimation
            {
                From = start,
                To = end,
                Duration = new Duration(TimeSpan.FromMilliseconds(milliseconds)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, property);
            board.Children.Add(animation);
        }
    }

    private static SolidColorBrush Brush(string hex)
    {
        // Hex is read as AARRGGBB, with an optional leading '#'. Non-hex text throws.
        var v = Convert.ToUInt32(hex.TrimStart('#'), 16);
        return new SolidColorBrush(Windows.UI.Color.FromArgb(
            (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v));
    }
}
