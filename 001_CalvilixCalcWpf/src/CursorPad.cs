using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Calvilix.Calc.Wpf;

// The cursor keys drawn as one slab with a raised centre ring and four arrowheads between
// it and the rim.
internal sealed class CursorPad : FrameworkElement
{
    /// <summary>
    /// Raised once on press with the direction code: 0 left, 1 right, 2 up, 3 down. Release raises
    /// nothing.
    /// </summary>
    public event Action<int>? Direction;

    private static Pen MakePen()
    {
        var p = new Pen(CalcDisplay.Frozen(0xFF9AA1AA), 2);
        // A frozen pen is read-only, so the one static instance can be shared by every pad.
        p.Freeze();
        return p;
    }

    private static readonly Pen LinePen = MakePen();

    private int pressed = -1;

    public CursorPad()
    {
        Cursor = Cursors.Hand;
        MouseLeftButtonDown += (_, e) =>
        {
            Point p = e.GetPosition(this);
            // Offsets are fractions of width and height, so the split follows the control's
            // corner-to-corner diagonals, not 45° lines. On a 200×100 pad a press at (150, 75)
            // gives dx = dy = 0.25; ties go to up/down, so this one is down.
            double dx = (p.X - ActualWidth / 2) / ActualWidth;
            double dy = (p.Y - ActualHeight / 2) / ActualHeight;
            pressed = Math.Abs(dx) > Math.Abs(dy) ? (dx < 0 ? 0 : 1) : (dy < 0 ? 2 : 3);
            InvalidateVisual();
            CaptureMouse();
            Direction?.Invoke(pressed);
            e.Handled = true;
        };
        MouseLeftButtonUp += (_, e) =>
        {
            pressed = -1;
            ReleaseMouseCapture();
            InvalidateVisual();
            e.Handled = true;
        };
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        double b = 1.0, depth = 4.0;
        // The corner radius is at least half the face height, so the short ends come out fully
        // round.
        double radius = (h - depth) / 2.0;

        // The shadow slab has the face's shape moved down by depth.
        dc.DrawRoundedRectangle(CalcDisplay.Frozen(0xFF2E3238), null,
            new Rect(b, b + depth, w - 2 * b, h - 2 * b - depth), radius, radius);

        // The pad's face, a plastic slab sitting above its shadow; it is split into four
        // quadrants by its diagonals, one per direction.
        var faceGeo = new RectangleGeometry(new Rect(b, b, w - 2 * b, h - 2 * b - depth), radius, radius);
        var faceBrush = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromRgb(0x7A, 0x80, 0x8B), 0),
            new GradientStop(Color.FromRgb(0x55, 0x5A, 0x64), 0.5),
            new GradientStop(Color.FromRgb(0x45, 0x4A, 0x53), 1),
        }, 90);
        dc.DrawGeometry(faceBrush, null, faceGeo);

        double cx = w / 2.0, cy = (h - depth) / 2.0;
        double inner = h * 0.10; // radius of the raised centre ring

        // The highlight and the diagonals run to the control's corners, and this clip trims them
        // to the rounded face. The Pop below must stay paired with it.
        dc.PushClip(faceGeo);

        // The pressed direction's quadrant is lit: a triangle from the centre out to the rim.
        if (pressed >= 0)
        {
            var corners = new[] // the two corners bounding each direction's quadrant
            {
                new[] { new Point(0, 0), new Point(0, h) },   // left
                new[] { new Point(w, 0), new Point(w, h) },   // right
                new[] { new Point(0, 0), new Point(w, 0) },   // up
                new[] { new Point(0, h), new Point(w, h) },   // down
            };
            var highlight = new StreamGeometry();
            using (var c = highlight.Open())
            {
                c.BeginFigure(new Point(cx, cy), true, true);
                c.LineTo(corners[pressed][0], false, false);
                c.LineTo(corners[pressed][1], false, false);
            }
            dc.DrawGeometry(CalcDisplay.Frozen(0xFF6B717C), null, highlight);
        }

        dc.DrawLine(LinePen, new Point(0, 0), new Point(w, h));
        dc.DrawLine(LinePen, new Point(w, 0), new Point(0, h));
        dc.Pop();

        // The raised centre ring, drawn after the dividing lines so it covers where they cross.
        dc.DrawEllipse(CalcDisplay.Frozen(0xFF2A2D33), null, new Point(cx, cy), inner * 1.5, inner * 1.5);

        // Arrowhead glyphs, each set out toward its side of the rim.
        for (int dir = 0; dir < 4; dir++)
        {
            // Side arrows sit 36% of the width from the centre, top and bottom ones 30% of the
            // height. Each is 2s across, so at h = 100 an arrowhead is 20 px.
            double lx = dir == 1 ? cx + w * 0.36 : (dir == 0 ? cx - w * 0.36 : cx);
            double ly = dir == 3 ? cy + h * 0.30 : (dir == 2 ? cy - h * 0.30 : cy);
            double s = inner;
            var tri = new StreamGeometry();
            using (var c = tri.Open())
            {
                if (dir == 0) { c.BeginFigure(new Point(lx - s, ly), true, true); c.LineTo(new Point(lx + s, ly - s), false, false); c.LineTo(new Point(lx + s, ly + s), false, false); }
                else if (dir == 1) { c.BeginFigure(new Point(lx + s, ly), true, true); c.LineTo(new Point(lx - s, ly - s), false, false); c.LineTo(new Point(lx - s, ly + s), false, false); }
                else if (dir == 2) { c.BeginFigure(new Point(lx, ly - s), true, true); c.LineTo(new Point(lx - s, ly + s), false, false); c.LineTo(new Point(lx + s, ly + s), false, false); }
                else { c.BeginFigure(new Point(lx, ly + s), true, true); c.LineTo(new Point(lx - s, ly - s), false, false); c.LineTo(new Point(lx + s, ly - s), false, false); }
            }
            // The arrow for the pressed direction takes the accent colour.
            dc.DrawGeometry(dir == pressed ? CalcDisplay.Frozen(0xFF00AEEF) : CalcDisplay.Frozen(0xFFE4E7EB), null, tri);
        }
    }
}
