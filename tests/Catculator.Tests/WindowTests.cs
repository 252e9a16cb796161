/*
 * Exercises a live window's hanging star, its background drag and context menu, its copy of an
 * embedded sound, and the program's --shots mode run as a separate process. The star's position is
 * read from the StarMove translation and compared with the cord's anchor. Settle polls that
 * position until the star hangs still, so later checks see where it rests. Most tests get their
 * window through Ui.Run, while the shots test only wraps the history file in Ui.KeepHistory,
 * because it starts the program as its own process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Xunit;

namespace Catculator.Tests
{
    public class WindowTests
    {
        // The cord hangs from (59, 392) in six segments of 11 units.
        const double AnchorX = 59, AnchorY = 392;

        /// <summary>Waits up to 15 s for the star to hang still near the anchor's vertical.</summary>
        static void Settle(TranslateTransform star)
        {
            for (int i = 0; i < 75; i++)
            {
                var (x, y) = (star.X, star.Y);
                Ui.Pump(200);
                // Settled means within 1 unit of the anchor horizontally and moved less than 0.2
                // units over the last 200 ms. If that never happens the loop just ends, and the
                // caller's asserts fail.
                if (Math.Abs(star.X - AnchorX) < 1 && Math.Abs(star.X - x) + Math.Abs(star.Y - y) < 0.2) return;
            }
        }

        [Fact]
        public void EmbeddedClickSoundIsWrittenToTheTempFolder()
        {
            string mp3 = Path.Combine(Path.GetTempPath(), "Catculator", "wip.mp3");
            File.Delete(mp3);
            Ui.Run(w => { });
            using var embedded = new MemoryStream();
            typeof(MainWindow).Assembly.GetManifestResourceStream("Catculator.wip.mp3").CopyTo(embedded);
            // Checked first so that an empty resource and an empty file cannot pass the comparison
            // below.
            Assert.NotEmpty(embedded.ToArray());
            Assert.Equal(embedded.ToArray(), File.ReadAllBytes(mp3));
        }

        [Fact]
        public void StarHangsCentredOnTheCordAndAKeyPressSwingsIt() => Ui.Run(w =>
        {
            var star = w.Get<TranslateTransform>("StarMove");
            var rest = (star.X, star.Y);
            Assert.Equal(AnchorX, rest.X, 0.5);
            // Six 11-unit segments give 66 units at most, which this range brackets.
            Assert.InRange(rest.Y, AnchorY + 60, AnchorY + 70);
            // Both star shapes are drawn centred on the cord's end, StarRoot's origin.
            foreach (var name in new[] { "StarShape", "StarInner" })
            {
                var shape = w.Get<System.Windows.Shapes.Path>(name);
                // The geometry's bounds are mapped into StarRoot's coordinates, so a centred shape
                // has its box centre near (0, 0).
                var box = shape.TransformToAncestor(w.Get<Canvas>("StarRoot")).TransformBounds(shape.RenderedGeometry.Bounds);
                Assert.True(Math.Abs(box.X + box.Width / 2) < 3 && Math.Abs(box.Y + box.Height / 2) < 3, $"{name} spans {box}");
            }
            w.Type("5");
            Ui.Pump(300);
            Assert.NotEqual(rest, (star.X, star.Y));
            Settle(star);
            Assert.Equal(AnchorX, star.X, 1.0);
            Assert.Equal(rest.Y, star.Y, 1.0);
        });

        [Fact]
        public void StarFollowsADragAndSwingsBackAfterRelease() => Ui.Run(w =>
        {
            var star = w.Get<TranslateTransform>("StarMove");
            var root = w.Get<Canvas>("StarRoot");
            // Presses on the star at its own translation, taken as a window point, then drags it
            // to (250, 300).
            w.MouseAt(w.Get<UIElement>("StarShape"), Mouse.MouseDownEvent, new Point(star.X, star.Y));
            w.MouseAt(root, Mouse.MouseMoveEvent, new Point(250, 300));
            Ui.Pump(300);
            Assert.Equal((250.0, 300.0), (Math.Round(star.X), Math.Round(star.Y)));
            w.MouseAt(root, Mouse.MouseUpEvent, new Point(250, 300));
            Ui.Pump(300);
            // After release the star heads back toward the anchor at 59, so within 300 ms it has
            // left 250.
            Assert.True(star.X < 240, $"star at {star.X} after release");
            Settle(star);
            Assert.Equal(AnchorX, star.X, 1.0);
        });

        [Fact]
        public void BackgroundDragMovesTheWindowAndTheMenuActs() => Ui.Run(w =>
        {
            var (left, top) = (w.Left, w.Top);
            var root = w.Get<Canvas>("Root");
            w.MouseAt(root, Mouse.MouseDownEvent, new Point(40, 40));
            w.MouseAt(root, Mouse.MouseMoveEvent, new Point(100, 80));
            w.MouseAt(root, Mouse.MouseUpEvent, new Point(100, 80));
            // Dragging the background from (40, 40) to (100, 80) moves the window by the same
            // offset, 60 by 40.
            Assert.Equal((left + 60, top + 40), (w.Left, w.Top));

            w.Menu("Fijar encima de otras ventanas");
            // The first click turns Topmost off, so the window opens pinned on top.
            Assert.False(w.Topmost);
            w.Menu("Fijar encima de otras ventanas");
            Assert.True(w.Topmost);
            w.Menu("Minimizar");
            Assert.Equal(WindowState.Minimized, w.WindowState);
            bool closed = false;
            w.Closed += (_, __) => closed = true;
            w.Menu("Cerrar");
            Assert.True(closed);
        });

        [Fact]
        public void ShotsModeWritesThreeScreenshotsAndLeavesTheHistory() => Ui.KeepHistory(() =>
        {
            File.WriteAllText(Ui.HistFile, "1 + 1 =\t2\n");
            string dir = Path.Combine(Path.GetTempPath(), "catculator-shots");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            using var p = Process.Start(Path.Combine(AppContext.BaseDirectory, "Catculator.exe"), new[] { "--shots", dir });
            // The program must exit by itself within 60 s and with code 0.
            Assert.True(p.WaitForExit(60000), "--shots did not exit by itself");
            Assert.Equal(0, p.ExitCode);
            foreach (var name in new[] { "shot1.png", "shot2.png", "shot3.png" })
            {
                var frame = BitmapFrame.Create(new Uri(Path.Combine(dir, name)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                Assert.Equal((580, 744), (frame.PixelWidth, frame.PixelHeight));
            }
            // The seeded history must come through the shots run unchanged.
            Assert.Equal("1 + 1 =\t2\n", File.ReadAllText(Ui.HistFile));
        });
    }
}
