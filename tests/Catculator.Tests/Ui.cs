using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

// The windows share the user's history file, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Catculator.Tests
{
    /// <summary>
    /// Shows a real MainWindow on an STA thread and reaches it through the routed events its XAML
    /// wires. The user's history file is put back as it was after each run.
    /// </summary>
    static class Ui
    {
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);

        public static readonly string HistFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Catculator", "historial.txt");

        // One UI thread for all the windows, as in the program.
        static readonly Dispatcher UiThread = StartUiThread();

        static Dispatcher StartUiThread()
        {
            Dispatcher d = null;
            var ready = new ManualResetEventSlim();
            var t = new Thread(() => { d = Dispatcher.CurrentDispatcher; ready.Set(); Dispatcher.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            return d;
        }

        /// <summary>Runs the test with the history file holding <paramref name="history"/>, or absent.</summary>
        public static void Run(Action<MainWindow> test, string history = null) => KeepHistory(() =>
        {
            if (history != null) File.WriteAllText(HistFile, history);
            else File.Delete(HistFile);
            UiThread.Invoke(() =>
            {
                var w = new MainWindow();
                w.Show();
                Pump(100);
                try { test(w); } finally { w.Close(); }
            });
        });

        public static void KeepHistory(Action test)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistFile));
            byte[] kept = File.Exists(HistFile) ? File.ReadAllBytes(HistFile) : null;
            try { test(); }
            finally { if (kept != null) File.WriteAllBytes(HistFile, kept); else File.Delete(HistFile); }
        }

        /// <summary>Lets the dispatcher run timers, animations and frames for <paramref name="ms"/>.</summary>
        public static void Pump(int ms)
        {
            var frame = new DispatcherFrame();
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            t.Tick += (_, __) => { t.Stop(); frame.Continue = false; };
            t.Start();
            Dispatcher.PushFrame(frame);
        }

        public static T Get<T>(this MainWindow w, string name) => (T)w.FindName(name);
        public static string Text(this MainWindow w, string name) => w.Get<TextBlock>(name).Text;

        public static Button Key(this MainWindow w, string tag) =>
            w.Get<Canvas>("Scene").Children.OfType<Button>().Single(b => (string)b.Tag == tag);

        public static void RaiseClick(this ButtonBase b) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

        /// <summary>Clicks the keypad buttons named by space-separated tags.</summary>
        public static void Press(this MainWindow w, string tags)
        {
            foreach (var tag in tags.Split(' ', StringSplitOptions.RemoveEmptyEntries)) w.Key(tag).RaiseClick();
        }

        public static void Type(this MainWindow w, string text)
        {
            foreach (char c in text)
                w.RaiseEvent(new TextCompositionEventArgs(Keyboard.PrimaryDevice,
                    new TextComposition(InputManager.Current, w, c.ToString())) { RoutedEvent = UIElement.PreviewTextInputEvent });
        }

        public static void PressKey(this MainWindow w, Key key) =>
            w.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(w), 0, key)
                { RoutedEvent = Keyboard.PreviewKeyDownEvent });

        /// <summary>Clicks a context menu item as a user would, checkable items flipping first; the click is queued.</summary>
        public static void Menu(this MainWindow w, string header)
        {
            var item = w.ContextMenu.Items.OfType<MenuItem>().Single(m => (string)m.Header == header);
            ((IInvokeProvider)new MenuItemAutomationPeer(item).GetPattern(PatternInterface.Invoke)).Invoke();
            Pump(50);
        }

        /// <summary>Puts the real pointer over a window point, then raises a left-button mouse event on the element.</summary>
        public static void MouseAt(this MainWindow w, UIElement on, RoutedEvent ev, Point at)
        {
            var p = w.PointToScreen(at);
            SetCursorPos((int)p.X, (int)p.Y);
            Pump(50);
            on.RaiseEvent(ev == System.Windows.Input.Mouse.MouseMoveEvent
                ? new MouseEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0) { RoutedEvent = ev }
                : new MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = ev });
        }
    }
}
