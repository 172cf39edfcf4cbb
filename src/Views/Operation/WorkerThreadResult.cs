/*
 * Holds one worker pass's time-chart data as jagged arrays indexed [channel][sample]. With
 * channelCount 2 and uiTimeSampleCount 1000, each array holds two buffers of 1000 elements.
 * TimeSampleCount stays writable, unlike the readonly fields, and starts at 0.
 */
namespace IDS.Views.Operation
{
    #region Using Directives

    using System;
    using System.Linq;

    #endregion

    internal class WorkerThreadResult
    {
        public readonly int SamplingInterval;

        public readonly int ChannelCount;

        public int TimeSampleCount;

        public readonly TimeSpan[][] TimeChartXValues;
        public readonly double[][] TimeChartYValues;

        public WorkerThreadResult(int samplingInterval, int channelCount, int uiTimeSampleCount, int uiFrequSampleCount)
        {
            SamplingInterval = samplingInterval;
            ChannelCount = channelCount;

            TimeChartXValues = Enumerable.Range(0, channelCount).Select(x => new TimeSpan[uiTimeSampleCount]).ToArray();
            TimeChartYValues = Enumerable.Range(0, channelCount).Select(x => new double[uiTimeSampleCount]).ToArray();
        }
    }
}
