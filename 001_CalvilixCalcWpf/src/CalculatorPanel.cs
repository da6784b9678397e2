/*
 * Builds a scientific-calculator face as a WPF Border (header plate, CalcDisplay, key rows, resize
 * grip) and passes each press to a Calculator engine, redrawing from the DisplayState that the
 * press returns. Presses arrive from key faces, the cursor pad, physical keys, typed text and
 * label strings, and all of them end in Update. Update stores the state, dims keys that have no
 * function under an active SHIFT or ALPHA, hides the panel on OFF, and queues dialogs and app
 * actions (copy, paste, help, history, STAT/DISTR, CONST/CONV) on the dispatcher. A floating panel
 * moves and clamps its owner window, while a docked panel moves itself through a
 * TranslateTransform, and KeepInside holds both inside their usable area. Zoom is a layout
 * ScaleTransform that is limited to the area and saved to a small text file under application
 * data.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Calvilix.Calc.Wpf
{
    /// <summary>
    /// The calculator drawn inside the page (grey shell, white header plate,
    /// grey keys, orange DEL/AC, yellow SHIFT, purple ALPHA) driven by the
    /// calc engine.  Draggable (floating panel) or docked
    /// (inside a page, keeps itself inside the window).
    /// </summary>
    public sealed class CalculatorPanel : Border
    {
        // SHIFT gold label and ALPHA purple label (over the white text of
        // each key, like the printed keys)
        private static readonly Brush ShiftLabel = CalcDisplay.Frozen(0xFFB07800);
        private static readonly Brush AlphaLabel = CalcDisplay.Frozen(0xFF7A4BC4);

        // engine key, main print
        private sealed class PanelKey
        {
            public readonly Key Key;          // null = local key (only →Board)
            /// <summary>
            /// An empty Shift or Alpha string means the key does nothing in that mode, and Update
            /// dims it then; these strings must not be null because Update reads their Length.
            /// </summary>
            public readonly string Main, Shift, Alpha;
            /// <summary>
            /// KeyCell reads Style to pick the key colour and the text colour; the values match the
            /// St* constants below.
            /// </summary>
            public readonly int Style;        // 0 function, 1 number, 2 shift, 3 alpha, 4 orange
            /// <summary>
            /// KeyCell assigns this. Update sets its Opacity for every registered key, and
            /// BoardKeyLabel rewrites its label.
            /// </summary>
            public KeyFace View;              // set when built
            public PanelKey(Key key, string main, string shift, string alpha, int style)
            { Key = key; Main = main; Shift = shift; Alpha = alpha; Style = style; }
        }

        /// <summary>
        /// Shorthands for the two common styles. Both are static, so they can be used inside the
        /// static TopRows and NumRows.
        /// </summary>
        private static PanelKey Fn(Key key, string main, string shift, string alpha) => new PanelKey(key, main, shift, alpha, StKey);
        private static PanelKey Num(Key key, string main, string shift, string alpha) => new PanelKey(key, main, shift, alpha, StNum);
        /// <summary>
        /// A single instance field that PadKeys returns as well, so Press can recognise the →Board
        /// key by reference and never send its null Key to the engine.
        /// </summary>
        private readonly PanelKey board = new PanelKey(null, "→Board", "", "", StKey);

        // four key pairs around the D-pad (columns 2–3)
        private PanelKey[] PadKeys() => new[]
        {
            new PanelKey(Key.SHIFT, "SHIFT", "", "", StShift),
            new PanelKey(Key.ALPHA, "ALPHA", "", "", StAlpha),
            Fn(Key.MODE, "MODE", "SETUP", ""),
            board,
            Fn(Key.CALC, "CALC", "SOLVE", "="),      // ALPHA CALC = : type equation sign
            Fn(Key.INTEGRAL, "∫dx", "d/dx", ":"),    // menus: extra functions
            Fn(Key.XINV, "x⁻¹", "x!", ""),
            Fn(Key.LOGAB, "logₐb", "Σ", "Π"),
        };

        /// <summary>
        /// Each call makes new PanelKey objects. The constructor calls this once, so each key gets
        /// exactly one View. These rows have six keys and NumRows has five, and AddKeyRow sets the
        /// column count from the row length.
        /// </summary>
        private static PanelKey[][] TopRows() => new[] {
            new[] { Fn(Key.FRAC, "a⁄b", "ab⁄c", "mod"), Fn(Key.SQRT, "√x", "∛x", ""),
                    Fn(Key.SQUARE, "x²", "x³", ""), Fn(Key.POW, "xʸ", "ʸ√x", ""),
                    Fn(Key.LOG, "log", "10ˣ", ""), Fn(Key.LN, "ln", "eˣ", "") },
            new[] { Fn(Key.NEG, "(−)", "", "A"), Fn(Key.DMS, "°′″", "FACT", "B"),
                    Fn(Key.HYP, "hyp", "Abs", "C"), Fn(Key.SIN, "sin", "sin⁻¹", "D"),
                    Fn(Key.COS, "cos", "cos⁻¹", "E"), Fn(Key.TAN, "tan", "tan⁻¹", "F") },
            new[] { Fn(Key.RCL, "RCL", "STO", "CLRv"), Fn(Key.ENG, "ENG", "←", ""),
                    Fn(Key.LPAREN, "(", "%", ""), Fn(Key.RPAREN, ")", ",", "X"),
                    Fn(Key.SD, "S⇔D", "a b/c⇔d/c", "Y"), Fn(Key.MPLUS, "M+", "M−", "M") },
        };

        // dark number keys; DEL/AC orange
        private static PanelKey[][] NumRows() => new[] {
            new[] { Num(Key.D7, "7", "CONST", ""), Num(Key.D8, "8", "CONV", ""),
                    Num(Key.D9, "9", "CLR", "lim"), new PanelKey(Key.DEL, "DEL", "INS", "", StOrange),
                    new PanelKey(Key.AC, "AC", "OFF", "", StOrange) },
            new[] { Num(Key.D4, "4", "", ""), Num(Key.D5, "5", "", ""), Num(Key.D6, "6", "HELP", "PASTE"),
                    Num(Key.MUL, "×", "nPr", "GCD"), Num(Key.DIV, "÷", "nCr", "LCM") },
            new[] { Num(Key.D1, "1", "STAT", ""), Num(Key.D2, "2", "", ""), Num(Key.D3, "3", "", "DISTR"),
                    Num(Key.ADD, "+", "Pol", "Ceil"), Num(Key.SUB, "−", "Rec", "Floor") },
            new[] { Num(Key.D0, "0", "Rnd", "COPY"), Num(Key.DOT, ".", "Ran#", "RanInt"),
                    Num(Key.EXP, "×10ˣ", "π", "e"), Num(Key.ANS, "Ans", "DRG▶", "PreAns"),
                    Num(Key.EQ, "=", "≈", "History") },
        };

        /// <summary>
        /// When floating, this is the window that is dragged and clamped to the work area. When
        /// docked, its Content is the area the panel must stay inside.
        /// </summary>
        private readonly Window owner;
        /// <summary>
        /// Fixed at construction. It chooses between the window-drag path and the self-move path in
        /// the header, in Area and in KeepInside, and it also selects the zoom file name.
        /// </summary>
        private readonly bool floating;
        private readonly Calculator engine = new Calculator();
        /// <summary>
        /// Filled by KeyCell in build order: pad keys, then top rows, then number rows. Update
        /// walks this list to set opacity.
        /// </summary>
        private readonly List<PanelKey> keys = new List<PanelKey>();
        private readonly CalcDisplay display = new CalcDisplay();
        /// <summary>
        /// Holds the pad grid and every key row. The fold button toggles only this, so the header,
        /// display and grip stay visible.
        /// </summary>
        private readonly StackPanel keypad = new StackPanel();
        /// <summary>
        /// A render-only offset for the docked drag. It does not change layout, and KeepInside
        /// adjusts it to pull the panel back into the area.
        /// </summary>
        private readonly TranslateTransform move = new TranslateTransform();
        /// <summary>
        /// A layout transform, so ActualWidth and ActualHeight stay unscaled. MaxScale and the grip
        /// maths rely on this.
        /// </summary>
        private readonly ScaleTransform scale = new ScaleTransform(1, 1);

        /// <summary>
        /// Raised by Board with the line to write, which has " = result" appended when a finished
        /// result is shown.
        /// </summary>
        public event Action<string> SendToBoard;     // when docked into a page
        /// <summary>The page's own chooser, used instead of the built-in dialog.</summary>
        public Func<Window, string, string[], int> Chooser;
        /// <summary>Message/Help the same way.</summary>
        public Action<Window, string, string> Messenger;
        /// <summary>
        /// Raised from IsVisibleChanged, which covers the close button, the engine's OFF and any
        /// outside change of Visibility.
        /// </summary>
        public event Action<bool> ShownChanged;      // raised when shown or hidden

        // last drawn state (for COPY, PASTE, CONST/CONV and →Board)
        private DisplayState state;

        // dragging the docked panel by its header plate
        private Point dragLast;
        /// <summary>
        /// True only between mouse-down and mouse-up on the plate in docked mode; MouseMove ignores
        /// moves while it is false.
        /// </summary>
        private bool dragging;

        // key styles, and the key colours of SHIFT and ALPHA
        private const int StKey = 0, StNum = 1, StShift = 2, StAlpha = 3, StOrange = 4;
        /// <summary>
        /// KeyCell converts these ARGB words with Rgb when it picks the SHIFT and ALPHA key
        /// backgrounds.
        /// </summary>
        private const uint ShiftKey = 0xFFF2C14E, AlphaKey = 0xFF9B7FD6;   // yellow, purple

        public CalculatorPanel(Window owner, bool floating = false)
        {
            this.owner = owner;
            this.floating = floating;
            FlowDirection = FlowDirection.LeftToRight;    // never mirrored in an RTL window
            Padding = new Thickness(8, 6, 8, 4);
            CornerRadius = new CornerRadius(18);
            BorderThickness = new Thickness(1.5);
            BorderBrush = CalcDisplay.Frozen(0xFF8C939C);
            var stops = new GradientStopCollection();      // soft grey shell
            stops.Add(new GradientStop(Rgb(0xFFF1F3F5), 0));
            stops.Add(new GradientStop(Rgb(0xFFC9CED4), 0.5));
            stops.Add(new GradientStop(Rgb(0xFFAEB4BC), 1));
            // An angle of 90 runs the gradient from top to bottom, so the shell is light at the
            // top and darker at the bottom.
            Background = new LinearGradientBrush(stops, 90);
            // Only the docked panel gets a shadow; the floating panel has its own window instead.
            if (!floating)
                Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 4, Opacity = 0.35 };
            // The render transform carries the drag offset and the layout transform carries the
            // zoom, so a move does not trigger a relayout while a zoom does.
            RenderTransform = move;
            LayoutTransform = scale;
            // Turns off stylus press-and-hold on the panel, so a long touch or pen press on a key
            // does not become a hold gesture.
            Stylus.SetIsPressAndHoldEnabled(this, false);

            // the engine's OFF hides the panel: reopening switches it on again
            IsVisibleChanged += (s, e) =>
            {
                // The engine's OFF collapsed the panel in Update. Showing it again while the
                // engine still reports Off presses ON, so the display comes back live.
                if (IsVisible && engine.State().Off) Update(engine.Press(Key.ON));
                ShownChanged?.Invoke(IsVisible);
                // Deferred to Loaded priority so the clamp runs after layout, when ActualWidth is
                // known; KeepInside returns early while the size is still zero.
                if (IsVisible) Dispatcher.BeginInvoke((Action)KeepInside,
                    System.Windows.Threading.DispatcherPriority.Loaded);
            };
            // Folding the keypad or zooming changes the size, so the panel is clamped again.
            SizeChanged += (s, e) => KeepInside();

            var stack = new StackPanel();
            stack.Children.Add(BuildHeader());

            display.Width = DesignWidth;
            display.Margin = new Thickness(0, 0, 0, 6);
            stack.Children.Add(display);

            // The build order fixes the keypad layout and the order of the keys list: pad pairs
            // first, then three function rows (keys 38 high, text 15), then four number rows (keys
            // 46 high, text 22).
            BuildPadRows();
            foreach (var r in TopRows()) AddKeyRow(r, 38, 15);
            foreach (var r in NumRows()) AddKeyRow(r, 46, 22);
            stack.Children.Add(keypad);

            stack.Children.Add(BuildGrip());
            Child = stack;

            // remembered zoom
            scale.ScaleX = scale.ScaleY = LoadScale();

            // The first draw also sets state, so COPY, PASTE and →Board have something to read
            // before any key is pressed.
            Update(engine.State());
        }

        /// <summary>
        /// Splits an ARGB word into its four bytes, highest byte first; for example 0xFF3E434B
        /// gives A 0xFF, R 0x3E, G 0x43, B 0x4B.
        /// </summary>
        private static System.Windows.Media.Color Rgb(uint argb)
            => System.Windows.Media.Color.FromArgb(
                (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

        /// <summary>Name of the key drawn in the calculator's empty corner
        /// (the page writes the current board tool back here).</summary>
        public string BoardKeyLabel
        {
            // Set-only. The value is dropped while the →Board face has not been built.
            set { if (board.View != null) board.View.Label = value; }
        }

        // ---- header: logo + close/fold + drag ----
        private const double DesignWidth = 390;
        /// <summary>
        /// The lower zoom bound shared by ApplyScale, LoadScale and KeepInside.
        /// </summary>
        private const double MinScale = 0.45;

        /// <summary>
        /// Builds the white plate: close and fold buttons on the right, logo and caption on the
        /// left, and the drag handlers for the current mode.
        /// </summary>
        private UIElement BuildHeader()
        {
            var dock = new DockPanel { Height = 36, Margin = new Thickness(0, 0, 0, 6) };
            var plate = new Border                 // white header plate
            {
                Width = DesignWidth, Background = Brushes.White, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 4, 4), Child = dock, Cursor = Cursors.SizeAll,
            };
            // Closing only collapses the panel and leaves the engine state as it is, so reopening
            // shows the same calculation.
            var close = HeaderButton("✕", () => Visibility = Visibility.Collapsed);
            var fold = HeaderButton("—", () => keypad.Visibility = keypad.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible);
            // Both buttons dock right, and close is added first, so close is rightmost with fold
            // just to its left.
            DockPanel.SetDock(close, Dock.Right);
            DockPanel.SetDock(fold, Dock.Right);
            dock.Children.Add(close);
            dock.Children.Add(fold);

            // logo: PNG resource. If the resource is
            // missing only the calculator label remains.
            var logo = new System.Windows.Controls.Image
            {
                Height = 22, Width = 120, Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            };
            // A missing pack resource can throw here; the catch leaves the image empty and the
            // header shows only the caption.
            try
            {
                logo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(
                    "pack://application:,,,/Calvilix.Calc.Wpf;component/Assets/calvilix_calc_logo.png"));
            }
            catch (Exception) { /* without logo */ }
            // The caption is added last and fills the remaining width of the DockPanel.
            DockPanel.SetDock(logo, Dock.Left);
            dock.Children.Add(logo);
            dock.Children.Add(new TextBlock
            {
                Text = "  Scientific", Foreground = CalcDisplay.Frozen(0xFF0B2D4C),
                FontWeight = FontWeights.Bold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            });

            if (floating)
            {
                plate.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;       // do not start a calculation or a drag
                    // borderless window dragged from any point with the mouse
                    // button down, cooperates with the click/fold buttons
                    try { owner.DragMove(); } catch (InvalidOperationException) { }
                    // DragMove returns after the button is released, so the window is clamped to
                    // the work area once the drag has ended.
                    KeepInside();
                };
            }
            else
            {
                // inside a page: drag by the plate, the overlay follows
                plate.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    // The position is taken relative to the owner and not to the panel, because
                    // the panel's own translate transform would shift its local coordinates during
                    // the drag.
                    dragging = true; dragLast = e.GetPosition(owner);
                    // Capture keeps MouseMove arriving when a fast drag leaves the plate.
                    plate.CaptureMouse();
                };
                plate.MouseMove += (s, e) =>
                {
                    if (!dragging) return;
                    Point p = e.GetPosition(owner);
                    // Adds the change since the last event; for example last (100,50) and now
                    // (112,47) give move.X += 12 and move.Y −= 3.
                    move.X += p.X - dragLast.X; move.Y += p.Y - dragLast.Y;
                    dragLast = p; KeepInside();
                };
                // Releasing capture ends the drag; the position stays where KeepInside left it.
                plate.MouseLeftButtonUp += (s, e) => { dragging = false; plate.ReleaseMouseCapture(); };
                // fold/close buttons: marked handled on mouse-down (MouseLeftButtonDown in
                // HeaderButton), so the drag above never started over them.
            }
            return plate;
        }

        private Border HeaderButton(string text, Action click)
        {
            // A transparent, non-null background makes the whole 40-wide box hit-testable and not
            // just the glyph.
            var b = new Border
            {
                Width = 40, Background = Brushes.Transparent, Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = text, Foreground = CalcDisplay.Frozen(0xFF0B2D4C), FontSize = 17,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // handled on mouse-down, so a click on a button never also starts
            // the plate's drag through the parent.
            b.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            // The click fires on button release over the box, and is marked handled so it does not
            // bubble to the plate.
            b.MouseLeftButtonUp += (s, e) => { click(); e.Handled = true; };
            return b;
        }

        // ---- zoom (drag the button at bottom right) and keep inside ----
        // The maximum is the smallest of the height and width ratios,
        // so that the panel with its footer is entirely within the usable area.
        private double MaxScale()
        {
            // Before layout the size is zero, and a default upper bound of 1.6 is returned.
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return 1.6;
            Size area = Area();
            // The height and width ratios both leave a 2% margin; for example an area of 1000×800
            // and a panel of 408×700 give min(1.12, 2.40) = 1.12.
            return Math.Min(area.Height * 0.98 / h, area.Width * 0.98 / w);
        }

        // usable area: standalone the screen area, in a page the area of the window content.
        private Size Area()
        {
            // A floating panel is limited by the screen work area; a docked panel by the window's
            // content, or by the window itself when the content has no size yet.
            if (floating)
                return new Size(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
            var host = owner.Content as FrameworkElement;
            if (host != null && host.ActualWidth > 0) return new Size(host.ActualWidth, host.ActualHeight);
            return new Size(owner.ActualWidth, owner.ActualHeight);
        }

        private void ApplyScale(double s)
        {
            // Clamps to [MinScale, MaxScale]. When MaxScale is below MinScale, Math.Max lets
            // MinScale win, so the panel never shrinks below 0.45.
            s = Math.Max(MinScale, Math.Min(s, MaxScale()));
            scale.ScaleX = scale.ScaleY = s;
            KeepInside();
        }

        // remembered zoom per style (floating, else per process)
        private string ScaleFile => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CalvilixCalc", "scale-" + (floating ? "floating" : System.Diagnostics.Process.GetCurrentProcess().ProcessName) + ".txt");
        /// <summary>
        /// Reads the saved zoom with invariant culture, so "1.25" parses in any locale, and clamps
        /// it to 0.45–2.5. A missing file, bad text or I/O error falls back to 1.0.
        /// </summary>
        private double LoadScale()
        {
            try
            {
                if (File.Exists(ScaleFile)
                    && double.TryParse(File.ReadAllText(ScaleFile),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double v))
                    return Math.Max(MinScale, Math.Min(2.5, v));
            }
            catch (Exception) { /* default size */ }
            return 1.0;
        }
        /// <summary>
        /// Creates the folder if it is absent and writes the value with invariant culture to match
        /// LoadScale. Failures are swallowed, and the zoom is then not kept.
        /// </summary>
        private void SaveScale(double v)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ScaleFile));
                File.WriteAllText(ScaleFile, v.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception) { /* not saved */ }
        }

        private void KeepInside()
        {
            // Before load or layout there are no bounds to test.
            if (!IsLoaded || ActualWidth <= 0) return;
            if (scale.ScaleX > MaxScale() + 0.001)   // zoom from another (larger) display
                scale.ScaleX = scale.ScaleY = Math.Max(MinScale, MaxScale());
            if (floating)
            {
                // borderless window: the screen is its work area
                Rect wa = SystemParameters.WorkArea;
                double w = owner.ActualWidth, h = owner.ActualHeight;
                // If the window is wider than the work area, Math.Max wins and the left edge goes
                // to the work area's left.
                owner.Left = Math.Max(wa.Left, Math.Min(owner.Left, wa.Right - w));
                owner.Top = Math.Max(wa.Top, Math.Min(owner.Top, wa.Bottom - h));
                return;
            }
            var content = owner.Content as Visual;
            if (content == null || !content.IsAncestorOf(this)) return;
            // The bounds are taken in content coordinates, so they include both the drag offset
            // and the zoom.
            Rect b = TransformToAncestor(content).TransformBounds(new Rect(0, 0, ActualWidth, ActualHeight));
            Size area = Area();
            double dx = 0, dy = 0;
            // Right and bottom are corrected first, then left and top override them. With an area
            // 800 wide and bounds −20..900, dx becomes −100, then 20, so the left edge stays
            // visible.
            if (b.Right > area.Width) dx = area.Width - b.Right;
            if (b.Left + dx < 0) dx = -b.Left;
            if (b.Bottom > area.Height) dy = area.Height - b.Bottom;
            if (b.Top + dy < 0) dy = -b.Top;
            if (dx != 0 || dy != 0) { move.X += dx; move.Y += dy; }
        }

        // resize grip in the bottom right corner (like a window's resize handle)
        private UIElement BuildGrip()
        {
            // Builds the bar under the keypad with the grip at the right; dragging the grip zooms
            // the panel.
            var bar = new Grid { Width = DesignWidth, Height = 22, Margin = new Thickness(0, 2, 0, 0) };
            var grip = new Canvas
            {
                Width = 40, Height = 22, Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.SizeNWSE, ToolTip = "Resize",
            };
            var grey = CalcDisplay.Frozen(0xFF6F7680);
            // Draws three diagonal strokes that all end at x = 38, from (33,20)-(38,15) up to
            // (23,20)-(38,5).
            for (int i = 1; i <= 3; i++)
                grip.Children.Add(new Line
                {
                    X1 = 40 - i * 5 - 2, Y1 = 20, X2 = 38, Y2 = 20 - i * 5,
                    Stroke = grey, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                });

            // These locals are captured by the three handlers below and hold the state of one
            // resize gesture.
            Point down = default;
            double startScale = 1;
            bool resizing = false;
            grip.MouseLeftButtonDown += (s, e) =>
            {
                // Mouse position in screen DIP (not device pixels):
                // scale increases by display DPI otherwise.
                down = PointToScreenDips(e.GetPosition(this)); startScale = scale.ScaleX;
                resizing = true;
                grip.CaptureMouse();
                e.Handled = true;
            };
            grip.MouseMove += (s, e) =>
            {
                if (!resizing) return;
                Point p = PointToScreenDips(e.GetPosition(this));
                double w0 = ActualWidth, h0 = ActualHeight;
                // startScale × w0 is the on-screen width at the start of the gesture. For example,
                // w0 = 400, startScale 1 and a 40 DIP move give f = 1.1; h0 = 700 and a 35 DIP
                // move give g = 1.05; the average is 1.075.
                double f = (w0 * startScale + p.X - down.X) / w0;
                double g = (h0 * startScale + p.Y - down.Y) / h0;
                ApplyScale((f + g) / 2);
            };
            grip.MouseLeftButtonUp += (s, e) =>
            {
                resizing = false;
                grip.ReleaseMouseCapture();
                // The zoom is saved only when the button is released, not on every move.
                SaveScale(scale.ScaleX);
                e.Handled = true;
            };
            bar.Children.Add(grip);                // right edge
            return bar;
        }

        /// <summary>
        /// PointToScreen returns device pixels, and TransformFromDevice turns them into DIPs.
        /// Without a composition target the pixel point is returned unchanged.
        /// </summary>
        private Point PointToScreenDips(Point local)
        {
            Point screen = PointToScreen(local);
            PresentationSource src = PresentationSource.FromVisual(this);
            if (src?.CompositionTarget == null) return screen;
            return src.CompositionTarget.TransformFromDevice.Transform(screen);
        }

        // ---- keys ----
        private UIElement KeyCell(PanelKey key, double keyHeight, double textSize)
        {
            var cell = new StackPanel { Margin = new Thickness(2, 0, 2, 2) };
            // label strip: shift/alpha labels, the key face right below
            var labels = new Grid { Height = 15 };
            // Both labels share the single strip cell, the SHIFT label aligned left and the ALPHA
            // label aligned right.
            labels.Children.Add(SmallLabel(key.Shift, ShiftLabel, HorizontalAlignment.Left));
            labels.Children.Add(SmallLabel(key.Alpha, AlphaLabel, HorizontalAlignment.Right));
            cell.Children.Add(labels);
            uint bg;
            // Picks the key background from Style. Any style not listed, including StKey, gets the
            // grey function colour.
            switch (key.Style)
            {
                case StShift: bg = ShiftKey; break;
                case StAlpha: bg = AlphaKey; break;
                case StNum: bg = 0xFF3E434B; break;    // number keys: dark grey
                case StOrange: bg = 0xFFE8894A; break; // DEL/AC: orange
                default: bg = 0xFF555B65; break;      // functions: grey + white text
            }
            // The yellow SHIFT key gets dark text and every other key gets white text.
            var face = new KeyFace(Rgb(bg), key.Main, textSize,
                key.Style == StShift ? CalcDisplay.Frozen(0xFF26292F) : Brushes.White,
                key.Style != StShift) { Height = keyHeight };
            // The closure captures this PanelKey, so Press can tell the →Board key apart.
            face.Click += () => Press(key);
            key.View = face;
            // The key registers only once its face exists, so Update never meets a key whose View
            // is null.
            keys.Add(key);
            cell.Children.Add(face);
            return cell;
        }

        private static TextBlock SmallLabel(string text, Brush color, HorizontalAlignment align)
            => new TextBlock
            {
                Text = text, Foreground = color, FontSize = 9.5, FontWeight = FontWeights.Bold,
                HorizontalAlignment = align, Padding = new Thickness(2, 0, 2, 0),
                TextTrimming = TextTrimming.None,
            };

        /// <summary>
        /// The UniformGrid splits DesignWidth equally, so six-key rows get cells 65 wide and
        /// five-key rows get cells 78 wide.
        /// </summary>
        private void AddKeyRow(PanelKey[] row, double keyHeight, double textSize)
        {
            var grid = new UniformGrid { Columns = row.Length, Width = DesignWidth };
            foreach (var k in row) grid.Children.Add(KeyCell(k, keyHeight, textSize));
            keypad.Children.Add(grid);
        }

        /// <summary>
        /// The local keys array hides the field of the same name; KeyCell still adds each built key
        /// to the field.
        /// </summary>
        private void BuildPadRows()
        {
            var keys = PadKeys();
            var grid = new Grid { Width = DesignWidth };
            for (int i = 0; i < 6; i++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Pair r stacks keys[r] over keys[r+4] in column cols[r], which gives SHIFT/CALC,
            // ALPHA/∫dx, MODE/x⁻¹ and →Board/logₐb. Columns 2 and 3 stay free for the cursor pad.
            int[] cols = { 0, 1, 4, 5 };
            for (int r = 0; r < 4; r++)
            {
                var pair = new StackPanel();
                pair.Children.Add(KeyCell(keys[r], 34, 14));
                pair.Children.Add(KeyCell(keys[r + 4], 34, 14));
                Grid.SetColumn(pair, cols[r]);
                grid.Children.Add(pair);
            }
            var dpad = new CursorPad
            {
                Height = 87,                 // = both key rows above
                Margin = new Thickness(6, 15, 6, 0),   // just below the label strip
                VerticalAlignment = VerticalAlignment.Top,
            };
            // Pad directions 0, 1 and 2 map to LEFT, RIGHT and UP; any other value maps to DOWN.
            dpad.Direction += dir => Update(engine.Press(dir == 0 ? Key.LEFT : dir == 1 ? Key.RIGHT
                : dir == 2 ? Key.UP : Key.DOWN));
            Grid.SetColumn(dpad, 2);
            Grid.SetColumnSpan(dpad, 2);
            grid.Children.Add(dpad);
            keypad.Children.Add(grid);
        }

        private void Press(PanelKey key)
        {
            // →Board is handled here and never reaches the engine.
            if (key == board) { Board(); return; }
            Update(engine.Press(key.Key));
        }

        /// <summary>Presses the keys named by their labels.</summary>
        public void PressKeys(string labels) => Update(engine.Press(labels));

        /// <summary>Physical keys with the calculator open (Enter/Back and arrows).
        /// Returns false for keys not belonging to the calculator.</summary>
        public bool HandleKey(System.Windows.Input.Key k)
        {
            // Uses the fully qualified WPF Key enum so it is not confused with the engine's Key
            // class; the variable here is the engine key.
            Key key = null;
            switch (k)
            {
                case System.Windows.Input.Key.Enter: key = Key.EQ; break;
                case System.Windows.Input.Key.Back: case System.Windows.Input.Key.Delete: key = Key.DEL; break;
                case System.Windows.Input.Key.Escape: key = Key.AC; break;
                case System.Windows.Input.Key.Left: key = Key.LEFT; break;
                case System.Windows.Input.Key.Right: key = Key.RIGHT; break;
                case System.Windows.Input.Key.Up: key = Key.UP; break;
                case System.Windows.Input.Key.Down: key = Key.DOWN; break;
            }
            // Unmapped keys are left for the caller to handle.
            if (key == null) return false;
            Update(engine.Press(key));
            return true;
        }
        /// <summary>
        /// Presses the matching engine key for each recognised character in order and skips the
        /// rest; it returns true if at least one was pressed. For example "2x3=" presses 2, ×, 3,
        /// =. Only a lower-case x counts as multiply.
        /// </summary>
        public bool HandleText(string text)
        {
            bool any = false;
            foreach (char c in text)
            {
                Key key = null;
                if (c >= '0' && c <= '9') key = Key.ByLabel(c.ToString());
                else switch (c)
                {
                    case ',': case '.': key = Key.DOT; break;        // either decimal separator
                    case '+': key = Key.ADD; break;
                    case '-': key = Key.SUB; break;
                    case '*': case 'x': key = Key.MUL; break;
                    case '/': key = Key.DIV; break;
                    case '(': key = Key.LPAREN; break;
                    case ')': key = Key.RPAREN; break;
                    case '^': key = Key.POW; break;
                    case '=': key = Key.EQ; break;
                }
                if (key != null) { Update(engine.Press(key)); any = true; }
            }
            return any;
        }

        private void Update(DisplayState s)
        {
            // Kept for COPY, PASTE, CONST/CONV and →Board, which run later and read this last
            // drawn state.
            state = s;
            // The second argument tells the display whether the setup is MthIO.
            display.Show(s, engine.Setup.Display == SetupDisplay.MthIO);
            bool shift = s.Indicators.Contains("S");
            bool alpha = s.Indicators.Contains("A");
            foreach (var k in keys)
            {
                bool actionKey = k.Style == StShift || k.Style == StAlpha;   // SHIFT / ALPHA stay highlighted
                // For example, with SHIFT on, "4" has no shift label and drops to half opacity,
                // while "7" (CONST) stays at full opacity.
                bool blocked = (shift && k.Shift.Length == 0) || (alpha && k.Alpha.Length == 0);
                // SHIFT and ALPHA themselves are never dimmed.
                k.View.Opacity = !actionKey && blocked ? 0.5 : 1.0;
            }
            // Returns before any dialog is queued. The IsVisibleChanged handler presses ON when
            // the panel is shown again.
            if (s.Off) { Visibility = Visibility.Collapsed; return; }
            // dialogs are postponed so the current key event finishes first.
            if (s.Menu != null && s.Menu.Count > 1)
            {
                // The list is opened only when the engine shows a CONST or CONV menu whose second
                // line asks a question, that is, ends with "?".
                if ((s.Menu[0] == "CONST" || s.Menu[0] == "CONV") && s.Menu[1].Trim().EndsWith("?"))
                {
                    bool isConst = s.Menu[0] == "CONST";
                    // Deferred so the key event that caused it finishes before the modal chooser
                    // opens.
                    Dispatcher.BeginInvoke((Action)(() => PickTable(isConst)));
                }
            }
            if (s.AppAction != null)
            {
                string app = s.AppAction;
                Dispatcher.BeginInvoke((Action)(() => AppAction(app)));
            }
        }

        // ---- app actions requested by the engine ----

        private void AppAction(string a)
        {
            // Action names not listed here are ignored.
            switch (a)
            {
                case "COPY":           // the result, exponent written as E
                    // Rewrites the result for other programs; for example "1.5×10^−3" becomes
                    // "1.5E-3". A missing result gives an empty string and nothing is copied.
                    string txt = state?.Result?.Replace("×10^", "E").Replace('−', '-') ?? "";
                    if (txt.Length == 0) return;
                    // The clipboard may be held by another program: a few
                    // retries, and if all fail the copy is skipped.
                    TrySetClipboard(txt);
                    return;
                case "PASTE": Paste(); return;
                case "HELP": Message("Help", HelpText); return;
                case "HISTORY": ShowHistory(); return;
                case "STAT":
                    PickTokens("STAT", Tok.LIST_STATS, new[] { "Mean(x₁,x₂,…)", "σx  population SD", "sx  sample SD",
                        "Σx", "Σx²", "Median", "Min", "Max" });
                    return;
                case "DISTR":
                    PickTokens("DISTR", Tok.DISTR, new[] { "NormPD(x, μ, σ)", "NormCD(lower, upper, μ, σ)",
                        "BinomPD(x, n, p)", "BinomCD(x, n, p)", "PoissonPD(x, λ)", "PoissonCD(x, λ)" });
                    return;
            }
        }

        /// <summary>
        /// Makes up to five attempts with a 30 ms pause after each COMException, so the UI thread
        /// waits at most about 150 ms. Other exception types are not caught here.
        /// </summary>
        private static void TrySetClipboard(string text)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try { System.Windows.Clipboard.SetText(text); }
                catch (System.Runtime.InteropServices.COMException)
                {
                    System.Threading.Thread.Sleep(30);
                    continue;
                }
                break;
            }
        }

        // general help text
        private const string HelpText =
            "SHIFT (gold labels) and ALPHA (purple labels) choose the labels above the keys.\n\n" +
            "MODE: COMP. SHIFT MODE: SETUP (MthIO / LineIO, Deg / Rad / Gra, Fix / Sci / Norm, a b/c, Comma).\n" +
            "Natural display: ▭⁄▭, √▭, x▭, logₐb, ∫, d/dx, Σ are templates: ▶ / ◀ move between the boxes, ▲ ▼ in fractions.\n" +
            "S⇔D: fraction / √ / π ⇔ decimal.  SHIFT S⇔D: mixed ⇔ improper.  SHIFT =: decimal (≈).\n" +
            "°′″: degrees-minutes-seconds (input and result).  SHIFT °′″: FACT (prime factors).\n" +
            "CALC: asks for each variable (A? …) then calculates; CALC again for new values.\n" +
            "SHIFT CALC (SOLVE): solves an equation for X (ALPHA CALC types =), e.g. X²−2, then the start value.\n" +
            "∫(f(X), a, b), d/dx(f(X), a), Σ(f(X), a, b); extras: Π (ALPHA logₐb), lim (ALPHA 9).\n" +
            "SHIFT 7 CONST and SHIFT 8 CONV: pick from the list.  STO: SHIFT RCL then a variable key.\n" +
            "Extras: GCD, LCM, Ceil, Floor, mod, Cot (hyp 7, 8), PreAns, DISTR (ALPHA 3), STAT lists (SHIFT 1),\n" +
            "COPY (ALPHA 0), PASTE (ALPHA 6), History (ALPHA =), →Board writes the calculation on the page.\n" +
            "◀ ▶ move the cursor (after a result: edit it), ▲ ▼ browse previous calculations. SHIFT AC: OFF.";

        // ---- dialogs: the page's Chooser/Messenger when set, else a PickWindow ----

        private int Choose(string title, string[] items)
            => Chooser != null ? Chooser(owner, title, items)
                               : PickWindow.Choose(owner, title, items, floating);
        /// <summary>
        /// Uses the page's Messenger when one is set, otherwise the built-in PickWindow.
        /// </summary>
        private void Message(string title, string text)
        {
            if (Messenger != null) { Messenger(owner, title, text); return; }
            PickWindow.Message(owner, title, text, floating);
        }

        // STAT/DISTR: insert the chosen function
        private void PickTokens(string title, Tok[] toks, string[] labels)
        {
            // The labels index into toks by position. An index below zero leaves the input
            // unchanged.
            int i = Choose(title, labels);
            if (i >= 0) Update(engine.InsertToken(toks[i]));
        }

        /// <summary>
        /// Each list line is numbered from 01. Constants show their text and name; conversions show
        /// only their text.
        /// </summary>
        private void PickTable(bool isConst)
        {
            if (state?.Menu == null) return;
            Tok[] toks = isConst ? Tok.CONSTANTS : Tok.CONVERSIONS;
            string[] items = toks.Select((t, i) => (i + 1).ToString("00") + "  "
                                 + (isConst ? t.Text + "   " + t.Name : t.Text)).ToArray();
            int idx = Choose(isConst ? "CONST" : "CONV", items);
            // AC closes the engine's CONST/CONV menu before the token goes in. The state from this
            // press is not drawn; the following state is.
            engine.Press(Key.AC);
            Update(idx >= 0 ? engine.InsertToken(toks[idx]) : engine.State());
        }

        private void ShowHistory()
        {
            // Each entry is read as expression h[0] and result h[1]. Labels are listed newest
            // first.
            var hist = engine.History();            // old → newest
            if (hist.Count == 0) { Message("History", "No calculations yet"); return; }
            var labels = Enumerable.Range(0, hist.Count).Select(i => hist[hist.Count - 1 - i])
                                   .Select(h => h[0] + "   = " + h[1]).ToArray();
            int i = Choose("History", labels);
            if (i < 0) return;
            // recall the history item with UP keys
            engine.Press(Key.AC);
            DisplayState s = engine.State();
            // Label i is the (i+1)-th newest entry, so after AC it takes i+1 UP presses; for
            // example, picking the top label presses UP once.
            for (int k = 0; k <= i; k++) s = engine.Press(Key.UP);
            Update(s);
        }

        private void Paste()
        {
            string clip;
            try { clip = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null; }
            catch (System.Runtime.InteropServices.COMException) { clip = null; }
            if (clip == null) return;
            // Normalises the text before checking it; for example " 1,5×10^−3 " becomes "1.5E-3".
            string s = clip.Trim().Replace("×10^", "E").Replace('−', '-').Replace(',', '.');
            // Accepts an optional minus, digits with an optional point (or a point followed by
            // digits), and an optional E exponent with an optional minus. Anything else shows "Not
            // a number".
            if (!Regex.IsMatch(s, @"^-?(\d+\.?\d*|\.\d+)([eE]-?\d+)?$"))
            {
                Message("PASTE", "Not a number");
                return;
            }
            DisplayState st = state;
            foreach (char c in s)
            {
                Key key;
                // A minus that comes right after the exponent mark is typed as SUB, and any other
                // minus as NEG; st is updated after each press so this test sees the latest input.
                if (c == '-') key = st != null && st.Input != null && st.Input.EndsWith("ᴇ") ? Key.SUB : Key.NEG;
                else if (c == '.') key = Key.DOT;
                else if (c == 'e' || c == 'E') key = Key.EXP;
                else key = Key.ByLabel(c.ToString());
                st = engine.Press(key);
            }
            // Only the final state is drawn, after the whole number has been typed.
            Update(st);
        }

        /// <summary>
        /// Sends the linear form of the layout when there is one, otherwise the raw input. " =
        /// result" is added only when a result is shown with no error and no prompt, for example
        /// "2+3 = 5".
        /// </summary>
        private void Board()
        {
            if (state == null) return;
            // hand the main line, not the cursor mark
            string text = state.Layout != null ? Layout.Linear(state.Layout) : state.Input;
            if (string.IsNullOrEmpty(text)) return;
            bool hasResult = !string.IsNullOrEmpty(state.Result) && state.Error == null && state.Prompt == null;
            SendToBoard?.Invoke(hasResult ? text + " = " + state.Result : text);
        }
    }
}
