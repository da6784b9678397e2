using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Calvilix.Calc.Wpf;

// A calculator key: a push-button drawn as raised plastic. A darker rounded rect is drawn
// below the visible face, so the button reads as a slab sitting out of the casing; on press
// the face slides down into that shadow. Callers pass a flat mid-tone colour and the bevel,
// shadow and face gradients are derived from it.
internal sealed class KeyFace : Grid
{
    /// <summary>
    /// Scales R, G and B by f and keeps alpha; results above 255 are clamped, so 200 at f = 1.35
    /// gives 255, not 270. Factors below 1 darken.
    /// </summary>
    private static Color Shade(Color c, double f) => Color.FromArgb(c.A, (byte)Math.Min(255, Math.Round(c.R * f)), (byte)Math.Min(255, Math.Round(c.G * f)), (byte)Math.Min(255, Math.Round(c.B * f)));

    private readonly Border face;
    private readonly TextBlock text;
    private readonly Brush upBrush, downBrush;
    private const double Depth = 4;   // how far the face sits above its shadow
    private const double Radius = 9;
    private bool pressed;

    public event Action? Click;
    public string Label { set => text.Text = value; }

    public KeyFace(Color color, string label, double size, Brush textColor, bool engraved)
    {
        Cursor = Cursors.Hand;
        Background = Brushes.Transparent;   // a transparent background still takes clicks over the whole key

        // A soft drop shadow under the whole key: black at 0x33 alpha, about 20%, set 2 px down.
        Children.Add(new Border
        {
            CornerRadius = new CornerRadius(Radius + 2),
            Margin = new Thickness(0, 2, 0, 0),
            Background = new SolidColorBrush(Color.FromArgb(0x33, 0, 0, 0)),
        });
        // A fixed outer ring in a tone that does not depend on the pressed state, so pressing moves
        // the face against the same frame.
        Children.Add(new Border
        {
            CornerRadius = new CornerRadius(Radius),
            Margin = new Thickness(1, 2, 1, 1),
            Background = new LinearGradientBrush(Shade(color, 0.55), Shade(color, 0.40), 90),
        });

        upBrush = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Shade(color, 1.35), 0),
            new GradientStop(color, 0.5),
            new GradientStop(Shade(color, 0.85), 1),
        }, 90);
        downBrush = new LinearGradientBrush(Shade(color, 0.85), Shade(color, 0.95), 90);

        text = new TextBlock
        {
            Text = label,
            FontSize = size,
            Foreground = textColor,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The shadow falls straight down (Direction 270), so the label looks cut into the face.
        if (engraved)
        {
            text.Effect = new DropShadowEffect
            {
                BlurRadius = 1.5,
                ShadowDepth = 1.0,
                Direction = 270,
                Opacity = 0.6,
                Color = Colors.Black,
            };
        }

        face = new Border
        {
            CornerRadius = new CornerRadius(Radius),
            BorderThickness = new Thickness(1),
            Child = text,
        };
        Children.Add(face);
        SetPressed(false);

        MouseLeftButtonDown += (_, e) =>
        {
            SetPressed(true);
            // Capture keeps the button-up coming to this key even after the pointer has left it.
            CaptureMouse();
            e.Handled = true;
        };
        MouseLeftButtonUp += (_, e) =>
        {
            // Either test counts as over. The rect check uses the key's own bounds, so letting go
            // off the key does not fire.
            bool over = IsMouseOver || new Rect(RenderSize).Contains(e.GetPosition(this));
            // Read before the release: ReleaseMouseCapture raises LostMouseCapture, which lifts the key.
            bool fire = pressed && over;
            ReleaseMouseCapture();
            SetPressed(false);
            if (fire)
            {
                Click?.Invoke();
            }
            e.Handled = true;
        };
        // Losing capture any other way lifts the key without raising Click.
        LostMouseCapture += (_, _) => SetPressed(false);
    }

    // Up, the face rests above its shadow; down, it slides into it and darkens.
    private void SetPressed(bool p)
    {
        pressed = p;
        double shift = p ? Depth - 1 : 0;
        // The vertical margins always total Depth + 2, so the face keeps its height and only
        // moves. Up is 1 top / 5 bottom, down is 4 top / 2 bottom, a 3 px drop.
        face.Margin = new Thickness(1, 1 + shift, 1, Depth + 1 - shift);
        face.Background = p ? downBrush : upBrush;
        // The middle stop of the up brush is the caller's colour. The edge is lightened from it
        // when up and darkened when down.
        var baseColor = ((LinearGradientBrush)upBrush).GradientStops[1].Color;
        face.BorderBrush = new SolidColorBrush(p ? Shade(baseColor, 0.7) : Shade(baseColor, 1.6));
    }
}
