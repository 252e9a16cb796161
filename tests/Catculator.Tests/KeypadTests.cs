/*
 * Clicks keypad buttons by tag and reads the expression and result lines. EntryRules runs its
 * checks in sequence on one window, so each starts from the state the one before left.
 */
using Xunit;

namespace Catculator.Tests
{
    public class KeypadTests
    {
        [Fact]
        public void ClickedKeysAdd12And8() => Ui.Run(w =>
        {
            w.Press("1 2 + 8");
            Assert.Equal("12 + 8", w.Text("ExprText"));
            w.Press("=");
            Assert.Equal(("12 + 8", "20"), (w.Text("ExprText"), w.Text("ResultText")));
        });

        [Fact]
        public void EntryRules() => Ui.Run(w =>
        {
            void Check(string keys, string expr, string result)
            {
                w.Press(keys);
                Assert.Equal((expr, result), (w.Text("ExprText"), w.Text("ResultText")));
            }
            Check("2 + 3 *", "5 ×", "5");
            // Each new operator replaces the pending one.
            Check("C 2 + - *", "2 ×", "2");
            Check("C 8 / 0 =", "8 ÷ 0", "Error");
            Check("7", "", "7");
            Check("C 8 / 0 +", "", "Error");
            // With an addition pending, percent takes that share of the left operand: 10 % of 200
            // is 20.
            Check("C 2 0 0 + 1 0 %", "200 + 20", "20");
            Check("=", "200 + 20", "220");
            Check("C 5 0 %", "", "0.5");
            Check("C 1 % % % 2 +", "2 +", "2");
            Check("C 5 neg", "", "−5");
            Check("neg", "", "5");
            Check("+ 1 C", "", "0");
            // Thirteen digits are typed but only twelve are kept.
            Check("1 2 3 4 5 6 7 8 9 0 1 2 3", "", "123456789012");
            Check("C 0 . 1 + 0 . 2 =", "0.1 + 0.2", "0.3");
            Check("C . 0 0 0 0 0 1 * . 0 0 0 0 0 1 =", "1E−6 × 1E−6", "1E−12");
        });
    }
}
