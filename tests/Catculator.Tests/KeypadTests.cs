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
    }
}
