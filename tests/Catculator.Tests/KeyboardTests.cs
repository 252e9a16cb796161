/*
 * Types characters and raises key events at a live window to check how keyboard input maps onto
 * keypad actions.
 */
using System.Windows.Input;
using System.Windows.Media;
using Xunit;

namespace Catculator.Tests
{
    public class KeyboardTests
    {
        [Fact]
        public void KeysMapToTheKeypad() => Ui.Run(w =>
        {
            // A comma is taken as the decimal point.
            w.Type("12,5");
            Assert.Equal("12.5", w.Text("ResultText"));
            w.PressKey(Key.Back);
            Assert.Equal("12.", w.Text("ResultText"));
            w.Type("x4");
            w.PressKey(Key.Enter);
            Assert.Equal(("12 × 4", "48"), (w.Text("ExprText"), w.Text("ResultText")));
            // Backspace leaves a computed result alone.
            w.PressKey(Key.Back);
            Assert.Equal("48", w.Text("ResultText"));
            // Operators apply in typed order to the running total: 48 − 8 = 40, ÷ 5 = 8, + 1 = 9,
            // then × 2.
            w.Type("-8/5+1*2=");
            Assert.Equal(("9 × 2", "18"), (w.Text("ExprText"), w.Text("ResultText")));
            w.Type("50%");
            Assert.Equal("0.5", w.Text("ResultText"));
            w.Type("%%");
            w.PressKey(Key.Back);
            Assert.Equal("5E−5", w.Text("ResultText"));
            w.Type(".5+1=");
            Assert.Equal(("0.5 + 1", "1.5"), (w.Text("ExprText"), w.Text("ResultText")));
            w.PressKey(Key.Escape);
            Assert.Equal("0", w.Text("ResultText"));
            w.Type("3");
            w.PressKey(Key.Delete);
            Assert.Equal("0", w.Text("ResultText"));
        });

        [Fact]
        public void TheKeysButtonIsPushedDownForAMoment() => Ui.Run(w =>
        {
            w.Type("7");
            // The typed key's button drops 5 units and its transform is gone within 400 ms.
            // Backspace pushes down the key tagged C.
            Assert.Equal(5, Assert.IsType<TranslateTransform>(w.Key("7").RenderTransform).Y);
            Ui.Pump(400);
            Assert.Null(w.Key("7").RenderTransform);
            w.PressKey(Key.Back);
            Assert.IsType<TranslateTransform>(w.Key("C").RenderTransform);
        });
    }
}
