/*
 * A WPF calculator window that also animates a star hanging from a simulated cord, plays click
 * sounds and keeps a short persisted history. Button clicks and mapped keys play a sound, feed a
 * key string to Press, then nudge the cord's free end. Press edits shared entry state (_cur, _op,
 * _prev, _overwrite, _lastExpr), and Render copies it to the two text lines. Each frame,
 * OnRendering turns window movement into pending offsets, runs fixed 1/60 s Verlet steps over the
 * cord points, and Draw rebuilds the cord and places the star. Finished calculations go
 * newest-first into a six-entry list that is rewritten to a tab-separated file after each change.
 * With "--shots <dir>" on the command line, a scripted key sequence runs after load, saves PNG
 * screenshots and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Catculator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// GetCursorPos reports the cursor in screen pixels, independent of the window, so the drag
        /// offset stays steady while the window itself moves.
        /// </summary>
        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
        struct POINT { public int X, Y; }

        /// <summary>
        /// PlayClick rotates through these players, so quick clicks can overlap instead of cutting
        /// one sound off.
        /// </summary>
        readonly List<MediaPlayer> _players = new();
        int _playerIdx;

        /// <summary>
        /// Used for all parsing and formatting, so _cur always uses '.' as its decimal point and
        /// round-trips through Num whatever the user's locale.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Besides mapping keys to display glyphs, its keys are the set of strings Press treats as
        /// binary operators.
        /// </summary>
        static readonly Dictionary<string, string> Sym =
            new() { ["+"]="+", ["-"]="−", ["*"]="×", ["/"]="÷" };

        /// <summary>
        /// _cur is the shown number as invariant text with an ASCII '-', possibly in exponent form
        /// or "Error"; _op is the pending operator key or null.
        /// </summary>
        string _cur = "0", _op = null, _lastExpr = "";
        double _prev;
        /// <summary>
        /// True right after an operator or "=", so the next digit or point starts a new number
        /// instead of appending.
        /// </summary>
        bool _overwrite;

        readonly ObservableCollection<HistEntry> _hist = new();
        static readonly string HistFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Catculator", "historial.txt");
        const int HistMax = 6;

        /// <summary>
        /// Prefers wip.mp3 next to the executable; otherwise extracts the embedded resource into a
        /// temp folder and plays it from there.
        /// </summary>
        void InitSound()
        {
            string mp3 = Path.Combine(AppContext.BaseDirectory, "wip.mp3");
            if (!File.Exists(mp3))
            {
                try {
                    string dir = Path.Combine(Path.GetTempPath(), "Catculator");
                    Directory.CreateDirectory(dir);
                    mp3 = Path.Combine(dir, "wip.mp3");
                    using var rs = typeof(MainWindow).Assembly.GetManifestResourceStream("Catculator.wip.mp3");
                    using var fs = File.Create(mp3);
                    // With no embedded resource, no players are made, and PlayClick then does
                    // nothing.
                    if (rs == null) return;
                    rs.CopyTo(fs);
                } catch { if (!File.Exists(mp3)) return; }
            }
            // Six players allow six overlapping clicks; the seventh restarts the first.
            for (int i = 0; i < 6; i++)
            {
                var mp = new MediaPlayer();
                mp.Open(new Uri(mp3));
                mp.Volume = 0.7;
                _players.Add(mp);
            }
        }

        void PlayClick()
        {
            if (_players.Count == 0) return;
            var mp = _players[_playerIdx++ % _players.Count];
            // Stop and rewind so a player still sounding restarts from the beginning.
            mp.Stop();
            mp.Position = TimeSpan.Zero;
            mp.Play();
        }

        /// <summary>
        /// Rounds to 12 significant digits and switches to a short exponent form when the text
        /// would be too long, so results fit the same limit Press puts on typed digits.
        /// </summary>
        static string Fmt(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "Error";
            // The parse and reformat strip binary noise: 0.1 + 0.2 gives 0.30000000000000004,
            // whose G12 text "0.3" parses back to 0.3.
            v = double.Parse(v.ToString("G12", CI), CI);
            string s = v.ToString("G12", CI);
            // Counts digits without sign or point; 0.00012345678901 has 15, so it becomes
            // "1.23457E-4", and 1234567890123 has G12 text "1.23456789012E+12", which becomes
            // "1.23457E+12".
            int digits = s.Replace("-", "").Replace(".", "").Length;
            if (s.Contains("E") || digits > 12) s = v.ToString("0.#####E+0", CI);
            return s;
        }

        /// <summary>
        /// Division by zero gives NaN, and overflow gives infinity; Fmt turns both into "Error". An
        /// unknown operator just yields the right operand.
        /// </summary>
        static double Compute(double a, string op, double b) => op switch
        {
            "+" => a + b,
            "-" => a - b,
            "*" => a * b,
            "/" => b == 0 ? double.NaN : a / b,
            _   => b,
        };

        /// <summary>
        /// Display only; it also turns a negative exponent into "E−".
        /// </summary>
        static string Show(string s) => s.Replace("-", "−");
        static double Num(string s) => double.Parse(s, CI);

        /// <summary>
        /// While an operator is pending, the upper line shows the left operand and symbol, plus the
        /// right operand once typing has begun; otherwise it shows the last finished expression.
        /// </summary>
        void Render()
        {
            if (_op != null)
                ExprText.Text = Show(Fmt(_prev)) + " " + Sym[_op] + (_overwrite ? "" : " " + Show(_cur));
            else
                ExprText.Text = _lastExpr;
            ResultText.Text = Show(_cur);
        }

        /// <summary>
        /// _prev is left as is; it is only read while _op is set, and it is assigned whenever _op
        /// is.
        /// </summary>
        void Reset() { _cur = "0"; _op = null; _overwrite = false; _lastExpr = ""; }

        /// <summary>
        /// Applies one key to the entry state. With + or − pending, % takes that percent of the
        /// left operand: 200 + 10 % gives 20, then = gives 220. Otherwise % divides by 100.
        /// Backspace does nothing on a result, a fresh operand or a number in exponent form, and
        /// a digit or point starts a new number in place of one in exponent form.
        /// </summary>
        void Press(string k)
        {
            // Any key but C first clears an error, so typing 5 after "Error" gives 5.
            if (_cur == "Error" && k != "C") Reset();

            if (k.Length == 1 && char.IsDigit(k[0]))
            {
                // After a result with no operator pending, a new number also clears the old
                // expression line.
                if (_overwrite || _cur.Contains("E")) { _cur = k; _overwrite = false; if (_op == null) _lastExpr = ""; }
                else if (_cur.Replace("-", "").Replace(".", "").Length < 12)
                    _cur = _cur == "0" ? k : (_cur == "-0" ? "-" + k : _cur + k);
            }
            else if (k == ".")
            {
                // A point on a fresh or exponent-form number starts "0." rather than a bare ".".
                if (_overwrite || _cur.Contains("E")) { _cur = "0."; _overwrite = false; if (_op == null) _lastExpr = ""; }
                else if (!_cur.Contains(".")) _cur += ".";
            }
            else if (Sym.ContainsKey(k))
            {
                // Chained operators evaluate first: 2 + 3 * computes 5, which becomes the new left
                // operand. A second operator in a row only replaces the pending one.
                if (_op != null && !_overwrite)
                {
                    _cur = Fmt(Compute(_prev, _op, Num(_cur)));
                    // On error, "Error" stays in _cur with no operator pending; the next key other
                    // than C clears it through the reset at the top.
                    if (_cur == "Error") { _op = null; _lastExpr = ""; _overwrite = true; Render(); return; }
                }
                _prev = Num(_cur); _op = k; _overwrite = true;
            }
            else if (k == "=")
            {
                // "=" without a pending operator does nothing; it does not repeat the last
                // operation.
                if (_op != null)
                {
                    double b = Num(_cur);
                    // The expression is built from the operands before _cur is replaced by the
                    // result.
                    _lastExpr = Show(Fmt(_prev)) + " " + Sym[_op] + " " + Show(Fmt(b));
                    _cur = Fmt(Compute(_prev, _op, b));
                    _op = null; _overwrite = true;
                    // Error results are recorded in history too, as "Error".
                    AddHistory(_lastExpr, Show(_cur));
                }
            }
            else if (k == "C") Reset();
            else if (k == "neg") { if (_cur != "0") _cur = _cur.StartsWith("-") ? _cur.Substring(1) : "-" + _cur; if (_overwrite && _op == null) _overwrite = false; }
            else if (k == "%") { double b = Num(_cur); _cur = Fmt((_op == "+" || _op == "-") ? _prev * b / 100.0 : b / 100.0); _overwrite = false; }
            else if (k == "back" && !_overwrite && !_cur.Contains("E")) { _cur = _cur.Length > 1 && _cur != "-0" ? _cur.Substring(0, _cur.Length - 1) : "0"; if (_cur == "-" || _cur == "") _cur = "0"; }

            Render();
        }

        /// <summary>
        /// Each calculator button carries its key string in Tag.
        /// </summary>
        private void Key_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string k) { PlayClick(); Press(k); Nudge(); }
        }

        /// <summary>
        /// Runs the key as a click would, then pushes the matching button down 5 px for 110 ms.
        /// Backspace has no button of its own, so the C button moves.
        /// </summary>
        void KeyFromKeyboard(string k)
        {
            PlayClick(); Press(k); Nudge();
            string tag = k == "back" ? "C" : k;
            foreach (var c in Scene.Children)
                if (c is Button b && (string)b.Tag == tag)
                {
                    b.RenderTransform = new TranslateTransform(0, 5);
                    var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(110) };
                    t.Tick += (_, __) => { b.RenderTransform = null; t.Stop(); };
                    t.Start();
                }
        }

        /// <summary>
        /// Maps typed characters to key strings: ',' also counts as the decimal point, x or X means
        /// multiply, and h toggles history. Only mapped characters are marked handled.
        /// </summary>
        private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string s = e.Text;
            if (string.IsNullOrEmpty(s)) return;
            string k = null;
            char ch = s[0];
            if (char.IsDigit(ch)) k = ch.ToString();
            else if (ch == '.' || ch == ',') k = ".";
            else if (ch == '+' || ch == '-' || ch == '*' || ch == '/') k = ch.ToString();
            else if (ch == 'x' || ch == 'X') k = "*";
            else if (ch == '%') k = "%";
            else if (ch == '=') { k = "="; }
            else if (ch == 'h' || ch == 'H') { e.Handled = true; ToggleHistory(HistPanel.Visibility != Visibility.Visible); return; }
            if (k == null) return;
            e.Handled = true;
            KeyFromKeyboard(k);
        }

        /// <summary>
        /// Catches keys that produce no text input: Enter evaluates, Escape and Delete clear,
        /// Backspace deletes.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            string k = null;
            switch (e.Key) {
                case Key.Enter: k = "="; break;
                case Key.Escape:
                case Key.Delete: k = "C"; break;
                case Key.Back: k = "back"; break;
            }
            if (k == null) return;
            e.Handled = true;
            KeyFromKeyboard(k);
        }

        /// <summary>
        /// Builds a five-pointed star path text centred on the origin, first tip straight up,
        /// alternating outer radius R and inner radius r every 36°. Each vertex is a quadratic
        /// control point between the midpoints of its two edges, so every corner is rounded.
        /// </summary>
        static string StarPath(double R, double r)
        {
            Point Mid(Point a, Point b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var p = new Point[10];
            for (int i = 0; i < 10; i++)
            {
                double a = -Math.PI / 2 + i * Math.PI / 5;
                double d = (i % 2 == 1) ? r : R;
                p[i] = new Point(Math.Cos(a) * d, Math.Sin(a) * d);
            }
            var sb = new StringBuilder();
            var m = Mid(p[0], p[1]);
            // Invariant culture and two decimals give text that Geometry.Parse reads the same
            // under any locale.
            sb.Append(string.Format(CI, "M {0:0.##} {1:0.##}", m.X, m.Y));
            for (int i = 0; i < 10; i++)
            {
                var c = p[(i + 1) % 10]; var m2 = Mid(c, p[(i + 2) % 10]);
                sb.Append(string.Format(CI, " Q {0:0.##} {1:0.##} {2:0.##} {3:0.##}", c.X, c.Y, m2.X, m2.Y));
            }
            sb.Append(" Z");
            return sb.ToString();
        }

        /// <summary>
        /// Fixed top of the cord in the cord's own coordinates, the space StarTarget maps the
        /// cursor into; Step pins point 0 here on every step.
        /// </summary>
        readonly Point _anchor = new(128 - 69, 357 + 35);
        /// <summary>
        /// Shifts only the end point's previous position, which in Verlet integration acts as a
        /// velocity kick: up to ±4 sideways and 2 upward.
        /// </summary>
        void Nudge()
        {
            var end = _pts[Segs];
            end.PX -= (_rng.NextDouble() - 0.5) * 8.0;
            end.PY += 2;
        }

        /// <summary>
        /// Six segments, so seven points; SegLen is each segment's rest length, and Gravity is
        /// added to Y once per step.
        /// </summary>
        const int Segs = 6;
        const double SegLen = 11.0;
        const double Gravity = 0.9;
        const double Damp = 0.985;
        const double Dt = 1.0 / 60.0;
        /// <summary>
        /// Verlet point: velocity is implied by the difference between the current (X, Y) and
        /// previous (PX, PY) position.
        /// </summary>
        class Pt { public double X, Y, PX, PY; }
        readonly Pt[] _pts = new Pt[Segs + 1];
        readonly Stopwatch _clock = Stopwatch.StartNew();
        double _lastT, _acc;

        /// <summary>
        /// Window movement queued since the last Step, in cord units.
        /// </summary>
        double _pendDx, _pendDy;
        double _lastLeft, _lastTop;
        bool _haveLast;
        readonly Random _rng = new();

        bool _starDrag;
        Point _starPos;

        bool _winDrag;
        POINT _dragCursor;
        double _dragLeft, _dragTop;

        static double Clamp(double v, double m) => Math.Max(-m, Math.Min(m, v));

        /// <summary>
        /// Converts window movement into cord offsets and advances the simulation by whole fixed
        /// steps of elapsed time.
        /// </summary>
        private void OnRendering(object sender, EventArgs e)
        {
            double now = _clock.Elapsed.TotalSeconds;
            // A stall longer than 0.1 s counts as 0.1 s, so the cord does not try to catch up a
            // large gap.
            double frame = Math.Min(now - _lastT, 0.1);
            _lastT = now;
            _acc += frame;

            double scale = 580.0 / Root.Width;
            if (scale <= 0) scale = 1;
            // Movement while minimized or maximized is not queued, but the position is still
            // recorded, so restoring the window causes no jump.
            if (_haveLast && WindowState == WindowState.Normal)
            {
                _pendDx += (Left - _lastLeft) / scale;
                _pendDy += (Top - _lastTop) / scale;
            }
            _lastLeft = Left;
            _lastTop = Top;
            _haveLast = true;

            int steps = 0;
            // At most five steps a frame; hitting the cap drops leftover time. A 0.1 s frame owes
            // six steps, runs five and discards the rest.
            while (_acc >= Dt && steps < 5) { Step(); _acc -= Dt; steps++; }
            if (steps == 5) _acc = 0;

            Draw();
        }

        void Step()
        {
            // The whole queued shift goes into the first step of a frame, clamped to ±110; later
            // steps in that frame see zero.
            double dx = Clamp(_pendDx, 110);
            double dy = Clamp(_pendDy, 110);
            _pendDx = 0; _pendDy = 0;

            var a = _pts[0];
            a.X = a.PX = _anchor.X;
            a.Y = a.PY = _anchor.Y;

            for (int i = 1; i <= Segs; i++)
            {
                var p = _pts[i];
                // Weight runs from about 0.29 at point 1 to 1.0 at the end, so points near the
                // anchor follow the window and the end lags fully behind.
                double w = 0.15 + 0.85 * i / Segs;
                p.X -= dx * w;
                // Only the current position is shifted, so the shift also becomes velocity in the
                // next lines and the cord keeps swinging.
                p.Y -= dy * w;

                double vx = (p.X - p.PX) * Damp;
                double vy = (p.Y - p.PY) * Damp;
                p.PX = p.X; p.PY = p.Y;
                p.X += vx;
                p.Y += vy + Gravity;
            }

            // While dragged, the end is held at the cursor target with its previous position
            // untouched, so on release it keeps the speed of the last drag motion.
            if (_starDrag) { _pts[Segs].X = _starPos.X; _pts[Segs].Y = _starPos.Y; }

            // Fourteen passes pull each segment back toward SegLen; k moves a point by exactly the
            // excess, e.g. a length of 13 gives k = 2/13, which shortens it by 2.
            for (int iter = 0; iter < 14; iter++)
            {
                for (int i = 0; i < Segs; i++)
                {
                    var p0 = _pts[i];
                    var p1 = _pts[i + 1];
                    double rx = p1.X - p0.X;
                    double ry = p1.Y - p0.Y;
                    double len = Math.Sqrt(rx * rx + ry * ry);
                    if (len < 1e-6) len = 1e-6;
                    double k = (len - SegLen) / len;
                    // The anchor never moves, so the first segment corrects only its lower point;
                    // a dragged end likewise corrects only its upper neighbour.
                    if (i == 0)
                    {
                        p1.X -= rx * k; p1.Y -= ry * k;
                    }
                    else if (_starDrag && i + 1 == Segs)
                    {
                        p0.X += rx * k; p0.Y += ry * k;
                    }
                    else
                    {
                        p0.X += rx * k * 0.5; p0.Y += ry * k * 0.5;
                        p1.X -= rx * k * 0.5; p1.Y -= ry * k * 0.5;
                    }
                }
            }
        }

        /// <summary>
        /// Last drawn X and Y of each point, interleaved, used to skip redrawing an unchanged cord.
        /// </summary>
        readonly double[] _drawn = new double[(Segs + 1) * 2];
        bool _drawnOnce;

        /// <summary>
        /// Rebuilds the cord only when the summed movement of all points is at least 0.05; the
        /// first call always draws.
        /// </summary>
        void Draw()
        {
            double change = 0;
            for (int i = 0; i <= Segs; i++)
            {
                change += Math.Abs(_pts[i].X - _drawn[i * 2]) + Math.Abs(_pts[i].Y - _drawn[i * 2 + 1]);
            }
            if (_drawnOnce && change < 0.05) return;
            _drawnOnce = true;

            for (int i = 0; i <= Segs; i++)
            {
                _drawn[i * 2] = _pts[i].X;
                _drawn[i * 2 + 1] = _pts[i].Y;
            }

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                // The curve runs through segment midpoints with each point as a control, then a
                // straight piece to the end, so it starts at the anchor and ends at the star.
                ctx.BeginFigure(new Point(_pts[0].X, _pts[0].Y), false, false);
                for (int i = 1; i < Segs; i++)
                {
                    var mid = new Point((_pts[i].X + _pts[i + 1].X) / 2, (_pts[i].Y + _pts[i + 1].Y) / 2);
                    ctx.QuadraticBezierTo(new Point(_pts[i].X, _pts[i].Y), mid, true, true);
                }
                ctx.LineTo(new Point(_pts[Segs].X, _pts[Segs].Y), true, true);
            }
            geo.Freeze();
            CordOuter.Data = geo;
            CordInner.Data = geo;

            var star = _pts[Segs];
            var prev = _pts[Segs - 2];
            // Aligns the star with the cord's lower part; subtracting 90° gives no rotation when
            // it hangs straight down, where Atan2 returns 90°.
            double ang = Math.Atan2(star.Y - prev.Y, star.X - prev.X) * 180 / Math.PI - 90;
            StarRot.Angle = ang;
            StarMove.X = star.X;
            StarMove.Y = star.Y;
        }

        /// <summary>
        /// Marking the event handled keeps Window_MouseLeftButtonDown from starting a window drag.
        /// </summary>
        private void Star_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _starDrag = true;
            _starPos = StarTarget(e);
            StarRoot.CaptureMouse();
            e.Handled = true;
        }
        private void Star_MouseMove(object sender, MouseEventArgs e) { if (_starDrag) _starPos = StarTarget(e); }
        /// <summary>
        /// Keeps the star at least 140 × scale + 10 from each window edge (150 when Root.Width is
        /// 580), then maps the point into cord coordinates.
        /// </summary>
        Point StarTarget(MouseEventArgs e)
        {
            var p = e.GetPosition(this);
            double scale = 580.0 / Root.Width;
            double margin = 140 * scale + 10;
            p.X = Math.Max(margin, Math.Min(ActualWidth - margin, p.X));
            p.Y = Math.Max(margin, Math.Min(ActualHeight - margin, p.Y));
            return TranslatePoint(p, Scene);
        }
        private void Star_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_starDrag) return;
            _starDrag = false;
            StarRoot.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// Records the screen cursor and window position; moves are computed from these start
        /// values, not from step-by-step changes.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Handled) return;
            _winDrag = true;
            GetCursorPos(out _dragCursor);
            _dragLeft = Left; _dragTop = Top;
            CaptureMouse();
        }
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_winDrag) return;
            GetCursorPos(out var p);
            var dpi = VisualTreeHelper.GetDpi(this);
            // Screen pixels are divided by the DPI scale to get WPF units: at 150% scaling, a
            // 30-pixel cursor move shifts the window 20 units.
            Left = _dragLeft + (p.X - _dragCursor.X) / dpi.DpiScaleX;
            Top = _dragTop + (p.Y - _dragCursor.Y) / dpi.DpiScaleY;
        }
        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_winDrag) return;
            _winDrag = false;
            ReleaseMouseCapture();
        }
        /// <summary>
        /// Ends a window drag whenever capture is lost, even without a button-up event.
        /// </summary>
        private void Window_LostMouseCapture(object sender, MouseEventArgs e) => _winDrag = false;

        static async Task Wait(int ms)
        {
            await Task.Delay(ms);
        }

        /// <summary>
        /// Screenshot script: saving, sound and loaded history are switched off first. The waits
        /// let animations and the cord settle before each capture.
        /// </summary>
        private async void MakeShots(string dir)
        {
            _noSave = true;
            _players.Clear();
            _hist.Clear();
            Directory.CreateDirectory(dir);
            PressAll(new[] { "C", "1", "2", "+", "8" });
            await Wait(1500); Shot("shot1.png", dir);
            // These six calculations exactly fill the history, which is then shown for the second
            // shot.
            PressAll(new[] { "=", "*", "3", "=", "/", "4", "=", "1", "5", "-", "7", "=", "9", "9", "*", "1", "2", "=", "1", "2", "+", "8", "=" });
            ToggleHistory(true);
            await Wait(1500); Shot("shot2.png", dir);
            ToggleHistory(false);
            PressAll(new[] { "C", "7", "*", "6", "=" });
            await Wait(500);
            // Queued shifts are consumed by the next Step, so these three values fling the cord
            // before the last shot.
            _pendDx = 110;
            await Wait(30); _pendDx = 110;
            await Wait(30); _pendDx = 90;
            await Wait(260); Shot("shot3.png", dir);
            Close();
        }

        private void Shot(string name, string dir)
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            // Bitmap size and DPI follow the screen scale, so the PNG matches the window's
            // physical pixels.
            var rt = new RenderTargetBitmap(
                (int)(ActualWidth * dpi.DpiScaleX), (int)(ActualHeight * dpi.DpiScaleY),
                96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            rt.Render(this);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(rt));
            using var fs = File.Create(Path.Combine(dir, name));
            png.Save(fs);
        }

        private void PressAll(string[] ks)
        {
            foreach (var k in ks) Press(k);
        }

        /// <summary>
        /// Holds display strings: Expr ends in " =", and both may contain the Unicode minus.
        /// </summary>
        public sealed class HistEntry
        {
            public string Expr { get; set; }
            public string Result { get; set; }
        }

        bool _noSave;

        /// <summary>
        /// Newest entry first; anything past HistMax is dropped from the end.
        /// </summary>
        void AddHistory(string expr, string result)
        {
            _hist.Insert(0, new HistEntry { Expr = expr + " =", Result = result });
            while (_hist.Count > HistMax) _hist.RemoveAt(_hist.Count - 1);
            HistEmpty.Visibility = Visibility.Collapsed;
            SaveHistory();
        }
        /// <summary>
        /// Reads one "expr&lt;TAB&gt;result" pair per line in stored order, newest first, skipping
        /// lines without exactly one tab and stopping at HistMax. On a read error, entries loaded
        /// so far stay.
        /// </summary>
        void LoadHistory()
        {
            try
            {
                if (!File.Exists(HistFile)) return;
                foreach (var line in File.ReadAllLines(HistFile, Encoding.UTF8))
                {
                    var p = line.Split('\t');
                    if (p.Length == 2)
                    {
                        _hist.Add(new HistEntry { Expr = p[0], Result = p[1] });
                        if (_hist.Count >= HistMax) break;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Rewrites the whole file from the current list; does nothing in screenshot mode.
        /// </summary>
        void SaveHistory()
        {
            if (_noSave) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(HistFile));
                var lines = new List<string>();
                foreach (var h in _hist) lines.Add(h.Expr + "\t" + h.Result);
                File.WriteAllLines(HistFile, lines, Encoding.UTF8);
            }
            catch { }
        }
        /// <summary>
        /// Fades and slides the panel over 220 ms. Neither show animation has a From opacity, so an
        /// interrupted fade resumes from its current opacity.
        /// </summary>
        void ToggleHistory(bool show)
        {
            HistoryItem.IsChecked = show;
            HistEmpty.Visibility = _hist.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var dur = TimeSpan.FromMilliseconds(220);
            if (show)
            {
                HistPanel.Visibility = Visibility.Visible;
                HistPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(1, dur) { EasingFunction = ease });
                HistMove.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-40, 0, dur) { EasingFunction = ease });
            }
            else
            {
                var fade = new DoubleAnimation(0, dur) { EasingFunction = ease };
                // Collapses the panel only if it is still meant to be hidden, so reopening it
                // during the fade keeps it visible.
                fade.Completed += (_, __) => { if (!HistoryItem.IsChecked) HistPanel.Visibility = Visibility.Collapsed; };
                HistPanel.BeginAnimation(OpacityProperty, fade);
                HistMove.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-40, dur) { EasingFunction = ease });
            }
        }
        private void History_Click(object sender, RoutedEventArgs e)
        {
            // Uses the menu item's current check state as the requested visibility.
            ToggleHistory(HistoryItem.IsChecked);
        }
        private void HistClose_Click(object sender, RoutedEventArgs e) { PlayClick(); ToggleHistory(false); }
        private void HistClear_Click(object sender, RoutedEventArgs e)
        {
            PlayClick(); _hist.Clear();
            HistEmpty.Visibility = Visibility.Visible;
            SaveHistory();
        }
        private void HistRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is HistEntry h)
            {
                PlayClick();
                // Turns the Unicode minus back to ASCII so Num can parse the restored value.
                // _overwrite makes the next digit start a new number.
                _cur = h.Result.Replace("−", "-");
                _op = null; _overwrite = true;
                _lastExpr = h.Expr.TrimEnd(' ', '=');
                Render();
                Nudge();
            }
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        private void Topmost_Click(object sender, RoutedEventArgs e)
        {
            Topmost = TopmostItem.IsChecked;
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// InitializeComponent runs first because later steps use named elements. The cord starts
        /// straight down from the anchor at rest length, the history list is bound before loading,
        /// and one Draw runs before per-frame updates begin.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            InitSound();
            StarShape.Data = Geometry.Parse(StarPath(58, 60 / 2.0));
            StarInner.Data = Geometry.Parse(StarPath(29, 30 / 2.0));
            for (int i = 0; i <= Segs; i++)
            {
                double y = _anchor.Y + i * SegLen;
                _pts[i] = new Pt { X = _anchor.X, Y = y, PX = _anchor.X, PY = y };
            }
            HistList.ItemsSource = _hist;
            LoadHistory();
            Render();
            Draw();
            CompositionTarget.Rendering += OnRendering;

            string[] args = Environment.GetCommandLineArgs();
            int si = Array.IndexOf(args, "--shots");
            // The screenshot run needs a directory after "--shots" and starts only once the window
            // has loaded.
            if (si >= 0 && si + 1 < args.Length)
                Loaded += (s, e) => { MakeShots(args[si + 1]); };
        }
    }
}
