/*
 * Unit tests of the fixed-point colour value CIExyY, of DetectStatus, which latches a
 * bright-dark-bright-dark series of readings, and of DummyProbe, none of which need a device or
 * the environment settings.
 */
using SysaRia;
using Xunit;

namespace SysaRia.Tests
{
    public class CoreTests
    {
        [Fact]
        public void CIExyY_KeepsX4AndReadsItBackAsX3XAndY()
        {
            CIExyY xyY = new CIExyY();
            xyY.x4 = 3135;
            xyY.y4 = 3134;
            // x4 holds four decimals: 3135 reads back as x3 314, so 313.5 rounds up, and 3134
            // reads back as 313.
            Assert.Equal(314, xyY.x3);
            Assert.Equal(313, xyY.y3);
            Assert.Equal(0.3135f, xyY.x);
            // Setting x stores it rounded to four decimals, so 0.31276 becomes 3128.
            xyY.x = 0.31276f;
            Assert.Equal(3128, xyY.x4);
        }

        [Fact]
        public void CIExyY_WriteYRoundsToOneDecimal()
        {
            CIExyY xyY = new CIExyY();
            xyY.Y = 99.96f;
            Assert.Equal(100.0f, xyY.writeY);
            xyY.Y = 99.94f;
            Assert.Equal(99.9f, xyY.writeY);
        }

        [Fact]
        public void CIExyY_ConvertsXYZToxyYAndAZeroSumToZeros()
        {
            // X+Y+Z is 303.95, so x = 95.05/303.95 ≈ 0.31272 gives 3127 and y = 100/303.95 ≈
            // 0.32900 gives 3290; Y passes through as 100.
            CIExyY xyY = new CIExyY().convertXYZToxyY(95.05f, 100f, 108.9f);
            Assert.Equal(3127, xyY.x4);
            Assert.Equal(3290, xyY.y4);
            Assert.Equal(100f, xyY.Y);

            // A zero sum gives zeros instead of dividing by zero.
            CIExyY zero = new CIExyY().convertXYZToxyY(0f, 0f, 0f);
            Assert.Equal(0, zero.x4);
            Assert.Equal(0, zero.y4);
            Assert.Equal(0f, zero.Y);
        }

        [Fact]
        public void DetectStatus_LatchesBrightDarkBrightDarkUntilInit()
        {
            DetectStatus status = new DetectStatus();
            status.set(100f, true);
            status.set(0f, false);
            status.set(100f, true);
            // Three readings are not enough, and the fourth, dark with false, completes the
            // pattern.
            Assert.False(status.detected);
            status.set(0f, false);
            Assert.True(status.detected);

            // Once set, detected stays true whatever follows, until init clears it.
            status.set(100f, false);
            Assert.True(status.detected);
            status.init();
            Assert.False(status.detected);
        }

        [Fact]
        public void DetectStatus_AReadingThatDoesNotMatchTheExpectedColourBreaksThePattern()
        {
            DetectStatus status = new DetectStatus();
            status.set(100f, true);
            status.set(0f, false);
            // The third reading is bright but passed with false, which breaks the pattern, so the
            // fourth doesn't complete it.
            status.set(100f, false);
            status.set(0f, false);
            Assert.False(status.detected);
        }

        [Fact]
        public void DummyProbe_ReadsTheArchetypeWithNoDevice()
        {
            CIExyY xyY = new CIExyY();
            // The fields are zeroed first so that the asserts show read writes them.
            xyY.x4 = xyY.y4 = 0;
            xyY.Y = 0f;
            Assert.Equal(ProbeStatus.OK, new DummyProbe(1).read(ref xyY));
            Assert.Equal(313, xyY.x3);
            Assert.Equal(329, xyY.y3);
            Assert.Equal(100f, xyY.Y);
        }
    }
}
