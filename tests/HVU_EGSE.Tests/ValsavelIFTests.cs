/*
 * Feeds strings to ValsavelIF.ParseResponse and checks which ones update the screen and MCP
 * settings, in both string and numeric form, and which end up in ReceivedString instead.
 */
using System.Globalization;
using System.Threading;
using Valsavel;
using Xunit;

namespace HVU_EGSE.Tests
{
    public class ValsavelIFTests
    {
        private readonly ValsavelIF link = new ValsavelIF();

        [Fact]
        public void ScreenAndMcpCommandsSetTheStatus()
        {
            link.ParseResponse("HVU:SET_SCREEN850");
            link.ParseResponse("HVU:SET_MCP1200");

            Assert.Equal("850", link.status.s_Setting_Screen);
            Assert.Equal(850, link.status.d_Setting_Screen);
            Assert.Equal("1200", link.status.s_Setting_MCP);
            Assert.Equal(1200, link.status.d_Setting_MCP);
            Assert.Equal("", link.ReceivedString);
        }

        [Fact]
        public void DecimalPointIsReadWhateverTheCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as the decimal separator, so a culture-dependent parse
            // would not give 10.5. The finally block restores the thread's culture for the tests
            // that follow.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                link.ParseResponse("HVU:SET_MCP10.5");
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.Equal(10.5, link.status.d_Setting_MCP);
        }

        [Theory]
        [InlineData("HVU:SET_SCREEN")]
        [InlineData("HVU:SET_MCP")]
        [InlineData("HVU:SET_SCREENabc")]
        [InlineData("HVU GET SCREENHK")]
        public void BarePrefixOrUnknownTextEndsInReceivedString(string text)
        {
            link.ParseResponse(text);

            Assert.Equal(text, link.ReceivedString);
            Assert.Equal("", link.RxBuffer);
            // The settings must still hold a new link's values, 10 for screen and 0 for MCP, which
            // shows that rejected text changes nothing.
            Assert.Equal("10", link.status.s_Setting_Screen);
            Assert.Equal(10, link.status.d_Setting_Screen);
            Assert.Equal("0", link.status.s_Setting_MCP);
            Assert.Equal(0, link.status.d_Setting_MCP);
        }
    }
}
