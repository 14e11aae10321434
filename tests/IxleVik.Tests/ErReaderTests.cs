using IxleVik.ErPort;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The Elden Ring data build's numbers, rounded and formatted as Python does, so the ported scripts write the same lines.</summary>
    public class ErReaderTests
    {
        [Fact]
        public void ErPy_RoundsAndFormatsAsPythonDoes()
        {
            Assert.Equal(2.67, ErPy.Round(2.675, 2));   // stored just below the half
            Assert.Equal(0.12, ErPy.Round(0.125, 2));   // an exact tie goes to even
            Assert.Equal("-0.00", ErPy.F(-0.001, 2));
            Assert.Equal("0.05", ErPy.F(0.05, 2));
            Assert.Equal("2", ErPy.F(1.5, 0));
            Assert.Equal(2, ErPy.RoundInt(2.5));
            Assert.Equal(-4, ErPy.FloorDiv(-7, 2));
            Assert.Equal(12.5, ErPy.ParseFloat("12.50"));
        }
    }
}
