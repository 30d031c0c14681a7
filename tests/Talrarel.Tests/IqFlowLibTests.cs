/*
 * Checks that IqFlowCodeWrapper.GetRecorderLifeDays estimates fewer days as more data is recorded.
 * Days fixes the other arguments and varies four inputs.
 */
using IqFlowLib;
using Xunit;

namespace Talrarel.Tests
{
    public class IqFlowLibTests
    {
        private static double Days(double freeSpaceMB, double sampleInterval, double recordSubSampleProfiles, ushort beamCheckInterval)
        {
            return IqFlowCodeWrapper.GetRecorderLifeDays(freeSpaceMB, sampleInterval, 60, 10, recordSubSampleProfiles, false, beamCheckInterval, 20, 2300);
        }

        [Fact]
        public void RecorderLifeDaysFallAsMoreIsRecorded()
        {
            double days = Days(1000, 900, 100, 100);

            Assert.True(days > 0);
            Assert.True(Days(1000, 300, 100, 100) < days);
            Assert.True(Days(1000, 900, 1, 100) < days);
            Assert.True(Days(1000, 900, 100, 10) < days);
            Assert.True(Days(1000, 900, 0, 0) > days);
            // With no free space, the estimate is exactly zero.
            Assert.Equal(0, Days(0, 900, 100, 100));
        }
    }
}
