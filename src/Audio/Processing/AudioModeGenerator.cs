/*
 * Turns one audio channel's spectrum into vest and forearm motor intensities, one frame per
 * GenerateHaptic call. Each frame reads the FFT once, measures the whole-signal level, and then
 * measures the dB level of each band named by the sub-filters of the selected mode and channel.
 * Those levels fill a 150-slot ring buffer per band. Adaptive low and high thresholds are taken
 * from that buffer, and every third frame a histogram of 10 dB bins is rebuilt from it. The
 * thresholded responses are blended with the previous frame and submitted to the feedback player,
 * and Changed receives the raw levels and the histogram.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviLor.Audio.Model;
using TorviLor.Audio.Utils;
using CSCore.DSP;
using CSCore.Utils;
using log4net;
using TorviLor.Utils;
using Bhaptics.Tact;

namespace TorviLor.Audio.Processing
{
    public class AudioModeGenerator : SpectrumBase, IDisposable
    {
       
        public int ModeIndex { get; set; }
        public int ChannelIndex { get; set; }
        public int sampleRate;
        int fftSize;
        public int HistogramSize { get; set; } = 150;
        public float CurrentDb { get; set; } = MathUtils.MinDb;
        /// <summary>
        /// Receives the per-band levels before the -20 dB cap and the 15-by-20 histogram, once per
        /// frame that had FFT data.
        /// </summary>
        public Action<float[], int[,]> Changed;
        List<float[]> dbHistories = new List<float[]>();
        List<int[]> dbHistoriesForHistogram = new List<int[]>();
        /// <summary>
        /// Slot in every ring buffer written by the current frame; wraps to 0 after historySize
        /// frames.
        /// </summary>
        int queueIndex = 0;
        float db_max = -50;
        int historySize = 150;
        /// <summary>
        /// True until the ring buffers have wrapped once, so the histogram counts only the slots
        /// written so far.
        /// </summary>
        bool first = true;
        public SettingType SettingType;
        MotorResponse prevMotorResponse = new MotorResponse();

        public int[,] GetCurrentHistogram()
        {
            return dbHistogram;
        }

        /// <summary>
        /// Rows are bands; columns are 10 dB bins from -200 (column 0) to -10 (column 19).
        /// </summary>
        int[,] dbHistogram = new int[15, 20];
        public static readonly string AUDIO_TO_HAPTIC_KEY_PREFIX = "A_______T_____";

        public AudioModeGenerator(FftSize fftSize, int sampleRate)
        {
            FftSize = fftSize;
            this.fftSize = (int)fftSize;
            this.sampleRate = sampleRate;

            // Every band starts with a full history at -50 dB, so early percentiles and averages
            // are computed over those seed values.
            for (var j = 0; j < 15; j++)
            {
                var history = new float[historySize];
                var history2 = new int[historySize];

                for (var i = 0; i < history.Length; i++)
                {
                    history[i] = db_max;
                    history2[i] = (int)db_max;
                }

                dbHistories.Add(history);
                dbHistoriesForHistogram.Add(history2);
            }
        }

        /// <summary>
        /// Returns the result of the last MotorResponse.Update in the frame. It returns false when
        /// no config is selected, when no new FFT data is available, or when no sub-filter response
        /// exceeds 1. ModeIndex and ChannelIndex must index into the current setting, or the
        /// lookups below throw.
        /// </summary>
        public bool GenerateHaptic()
        {
            var wasGood = false;

            var hapticPlayer = AppCtx.Get<AudioToHapticPlayer>();
            var settings = AppCtx.Get<AudioToHapticConfig>();
            var hapticFeedbackPlayer = AppCtx.Get<HapticFeedbackPlayer>();

            var current = settings.Current;
            if (current == null)
            {
                return false;
            }

            var upperThresholdPercentile = 0.99f;

            var histogramResponseGain = 100;

            var mode = current.AudioModes[ModeIndex];
            var conf = mode.Channels[ChannelIndex];


            var motorValueScale = 0.95f;

            var useFixedThreshold = !conf.UseAdaptiveThreshold;
            var lowThresholdPercentile = conf.AdaptiveLowThreshold;

            var buffer = new Complex[fftSize];
            var currentMotorResponse = new MotorResponse();

            // This is false when this generator already read the FFT since the last samples
            // arrived; the frame is then skipped without touching history or motors.
            if (SpectrumProvider.GetFftData(buffer, this))
            {
                float[] levels = new float[conf.SubFilters.Length];
                var fft_result = buffer.ToFloat().ToSingleSided(sampleRate, fftSize);

                var totalPsd = MathUtils.ConvertToPsd(fft_result, new Model.Range() { From = 0, To = fft_result.Length - 1 });
                CurrentDb = MathUtils.PsdToDb(totalPsd, sampleRate, fftSize);

                for (var i = 0; i < conf.SubFilters.Length; i++)
                {
                    var subFilter = conf.SubFilters[i];
                    var range = Model.Constants.GetLowRange(i, fftSize);

                    var psd = MathUtils.ConvertToPsd(fft_result, range);
                    var motors = subFilter.Motors;

                    var dBFS = MathUtils.PsdToDb(psd, sampleRate, fftSize);
                    // The value kept for thresholds and motors is capped at -20 dB, while levels
                    // gets the uncapped value.
                    if (dBFS > -20)
                    {
                        dBFS = -20;
                    }

                    levels[i] = MathUtils.PsdToDb(psd, sampleRate, fftSize);


                    var dbHistory = dbHistories[i];
                    var dbHistoryHistogram = dbHistoriesForHistogram[i];

                    

                    dbHistory[queueIndex] = dBFS;
                    // Bins by flooring to a multiple of 10: -37.2 divided by 10 floors to -4,
                    // giving -40.
                    dbHistoryHistogram[queueIndex] = (int)Math.Floor(dBFS / 10) * 10;

                    // Between rebuilds, dbHistogram keeps the counts from the last rebuild.
                    if (queueIndex % 3 == 0)
                    {
                        var offset = queueIndex;

                        var arrayHst = dbHistoriesForHistogram[i];


                        var newArray = new int[dbHistoriesForHistogram[i].Length];
                        // The two copies rotate the ring so the slot just written comes first and
                        // the values written before it end the array; offset 30 gives slots
                        // 30..149 followed by 0..29.
                        Array.Copy(arrayHst, offset, newArray, 0, arrayHst.Length - offset);
                        Array.Copy(arrayHst, 0, newArray, arrayHst.Length - offset, offset);

                        var countDb = new Dictionary<int, int>();

                        var size = newArray.Length;

                        // Before the first wrap only the last offset entries, slots 0..offset-1,
                        // are counted, e.g. 30 values at queueIndex 30. After the wrap the last
                        // HistogramSize entries are counted, so HistogramSize must not exceed
                        // historySize or start goes negative.
                        var start = first ? size - offset : size - HistogramSize;

                        for (var idx = start; idx < newArray.Length; idx++)
                        {
                            // Values below -200 are counted in the -200 bin.
                            var value = Math.Max(-200, newArray[idx]);


                            if (countDb.ContainsKey(value))
                            {
                                countDb[value]++;
                            }
                            else
                            {
                                countDb[value] = 1;
                            }
                        }

                        for (var l = 0; l < 20; l++)
                        {
                            // Column l counts the bin (l - 20) * 10, so column 0 is -200 and
                            // column 19 is -10.
                            var key = ((l - 20) * 10);
                            dbHistogram[i, l] = countDb.ContainsKey(key) ? countDb[key] : 0;
                        }
                    }



                    var avg = MathUtils.Average(dbHistory);

                    var thresholdLow1 = MathUtils.Percentile(dbHistory, lowThresholdPercentile);
                    // The low threshold is the configured percentile of recent levels, but never
                    // below the sub-filter's own low threshold.
                    var thresholdLow2 = Math.Max(subFilter.DbLowThreshold, thresholdLow1);

                    // The high threshold starts at the 99th percentile, capped by the sub-filter's
                    // high value, and is then raised by its distance above the average. It is then
                    // held at least at the AdaptiveHighThreshold point between the two fixed
                    // thresholds, and at least at the low threshold. Example: 99th percentile -25,
                    // high -20 and average -35 give -25 + 10 = -15.
                    var thresholdHigh1 = Math.Min(MathUtils.Percentile(dbHistory, upperThresholdPercentile), subFilter.DbHighThreshold);

                    var remains = thresholdHigh1 - avg;
                    if (remains <= 0)
                    {
                        remains = 0;
                    }

                    thresholdHigh1 = thresholdHigh1 + remains;

                    var adaptiveHigh = conf.AdaptiveHighThreshold;

                    var thresholdHigh2 =
                        (subFilter.DbHighThreshold - subFilter.DbLowThreshold) * adaptiveHigh + subFilter.DbLowThreshold;

                    if (thresholdHigh1 < thresholdHigh2)
                    {
                        thresholdHigh1 = thresholdHigh2;
                    }

                    if (thresholdHigh1 < thresholdLow2)
                    {
                        thresholdHigh1 = thresholdLow2;
                    }


                    if (subFilter.Enabled)
                    {
                        float motorResponse;

                        // With adaptive thresholds off, the sub-filter's fixed dB thresholds
                        // replace the computed ones.
                        if (useFixedThreshold)
                        {
                            motorResponse = MathUtils.Thresholding(dBFS, subFilter.DbHighThreshold,
                                subFilter.DbLowThreshold, histogramResponseGain, motorValueScale);
                        }
                        else
                        {
                            motorResponse = MathUtils.Thresholding(dBFS, thresholdHigh1, thresholdLow2,
                                histogramResponseGain, motorValueScale);
                        }


                        // Only responses above 1 reach the motors, so weak bands leave
                        // currentMotorResponse untouched.
                        if (motorResponse > 1)
                        {
                            wasGood = currentMotorResponse.Update(motors, motorResponse, hapticPlayer.IsSupport(PositionType.VestFront), hapticPlayer.IsSupport(PositionType.ForearmL));
                        }
                        
                    }


                }

                // The previous frame's unblended response is blended with this one;
                // prevMotorResponse then stores this frame's unblended response, not the blend.
                var curResponse = MotorResponse.Blend(prevMotorResponse, currentMotorResponse, 0.8);

                prevMotorResponse = currentMotorResponse;
                
                var delay = settings.DelayMillis;

                // Each key combines the prefix, mode, channel and body part, so each generator and
                // position submits under its own key, with the configured delay and the value 60.
                hapticFeedbackPlayer.Submit(delay, AUDIO_TO_HAPTIC_KEY_PREFIX + ModeIndex + "-" + ChannelIndex + "tVestFront",
                    PositionType.VestFront, curResponse.VestFront(), 60);
                hapticFeedbackPlayer.Submit(delay, AUDIO_TO_HAPTIC_KEY_PREFIX + ModeIndex + "-" + ChannelIndex + "tVestBack",
                    PositionType.VestBack, curResponse.VestBack(), 60);

                hapticFeedbackPlayer.Submit(delay, AUDIO_TO_HAPTIC_KEY_PREFIX + ModeIndex + "-" + ChannelIndex + "tLeft",
                    PositionType.ForearmL, curResponse.ForearmLeft(), 60);
                hapticFeedbackPlayer.Submit(delay, AUDIO_TO_HAPTIC_KEY_PREFIX + ModeIndex + "-" + ChannelIndex + "tRight",
                    PositionType.ForearmR, curResponse.ForearmRight(), 60);


                Changed?.Invoke(levels, dbHistogram);
                // The cursor advances only on frames that had FFT data.
                queueIndex++;

                if (queueIndex >= historySize)
                {
                    queueIndex = 0;
                    first = false;
                }

            }

            return wasGood;
        }

        public void Dispose()
        {

        }
    }

}
