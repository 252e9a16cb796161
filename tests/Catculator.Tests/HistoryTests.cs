/*
 * Drives the history panel through its menu item, the h key, its close and clear buttons and its
 * rows, and checks what the history file holds. Rows reads the list newest first, and Shown waits
 * for the panel and the menu check mark to agree before asserting on either.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Xunit;

namespace Catculator.Tests
{
    public class HistoryTests
    {
        static (string Expr, string Result)[] Rows(MainWindow w) =>
            w.Get<ItemsControl>("HistList").Items.Cast<MainWindow.HistEntry>().Select(h => (h.Expr, h.Result)).ToArray();

        static Button PanelButton(MainWindow w, string content) =>
            w.Get<Canvas>("HistPanel").Children.OfType<Button>().Single(b => (string)b.Content == content);

        static bool Shown(MainWindow w)
        {
            var item = w.Get<MenuItem>("HistoryItem");
            // The panel collapses once its fade has run, which takes longer on a cold machine.
            for (int i = 0; i < 30 && (w.Get<Canvas>("HistPanel").Visibility == Visibility.Visible) != item.IsChecked; i++) Ui.Pump(100);
            bool visible = w.Get<Canvas>("HistPanel").Visibility == Visibility.Visible;
            Assert.Equal(visible, item.IsChecked);
            return visible;
        }

        [Fact]
        public void PanelListsShowsAndReusesResults() => Ui.Run(w =>
        {
            w.Menu("Mostrar historial");
            Assert.True(Shown(w));
            Assert.Equal(Visibility.Visible, w.Get<TextBlock>("HistEmpty").Visibility);
            // Seven sums against a limit of six: the newest, 7 + 7, comes first, and 1 + 1 drops
            // off the end.
            for (int i = 1; i <= 7; i++) w.Press($"{i} + {i} =");
            Assert.Equal(6, Rows(w).Length);
            Assert.Equal(("7 + 7 =", "14"), Rows(w)[0]);
            Assert.Equal(("2 + 2 =", "4"), Rows(w)[5]);
            Assert.Equal(Visibility.Collapsed, w.Get<TextBlock>("HistEmpty").Visibility);

            w.Type("h");
            Assert.False(Shown(w));
            w.Type("h");
            Assert.True(Shown(w));
            PanelButton(w, "×").RaiseClick();
            Assert.False(Shown(w));
            w.Menu("Mostrar historial");
            Assert.True(Shown(w));

            var list = w.Get<ItemsControl>("HistList");
            Button Row(int i) => FindButton(list.ItemContainerGenerator.ContainerFromIndex(i));
            // Row 1 is the second-newest entry, 6 + 6 = 12. Clicking it loads its expression and
            // result, and the next operator then works on 12.
            Row(1).RaiseClick();
            Assert.Equal(("6 + 6", "12"), (w.Text("ExprText"), w.Text("ResultText")));
            w.Press("+ 1 =");
            Assert.Equal("13", w.Text("ResultText"));
            // Row 1 is now whichever entry sits second after the sum above. A digit typed after
            // recalling it starts a new number with an empty expression.
            Row(1).RaiseClick();
            w.Press("5");
            Assert.Equal(("", "5"), (w.Text("ExprText"), w.Text("ResultText")));

            PanelButton(w, "Borrar").RaiseClick();
            Assert.Empty(Rows(w));
            Assert.Equal(Visibility.Visible, w.Get<TextBlock>("HistEmpty").Visibility);
            Assert.Equal("", File.ReadAllText(Ui.HistFile));
        });

        /// <summary>
        /// Depth-first search that returns o itself when it is a Button, else the first Button
        /// among its descendants, or null.
        /// </summary>
        static Button FindButton(DependencyObject o)
        {
            if (o is Button b) return b;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
                if (FindButton(VisualTreeHelper.GetChild(o, i)) is Button found) return found;
            return null;
        }

        [Fact]
        public void FileIsRewrittenOnEachResultAndLoadedAtStart() => Ui.Run(w =>
        {
            // The seeded file skips "bad line" (no tab) and "b =" (three fields). h is the seventh
            // valid line, so it is not kept.
            Assert.Equal(new[] { "a =", "c =", "d =", "e =", "f =", "g =" }, Rows(w).Select(r => r.Expr));
            w.Press("2 * 3 =");
            // The new result is written first and the file is cut back to six lines, so g goes.
            // The keypad's * is stored as ×.
            Assert.Equal(new[] { "2 × 3 =\t6", "a =\t1", "c =\t3", "d =\t4", "e =\t5", "f =\t6" },
                File.ReadAllLines(Ui.HistFile));
            var again = new MainWindow();
            Assert.Equal(Rows(w), Rows(again));
            again.Close();
        }, "a =\t1\nbad line\nb =\t2\tx\nc =\t3\nd =\t4\ne =\t5\nf =\t6\ng =\t7\nh =\t8\n");
    }
}
