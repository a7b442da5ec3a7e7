/*
 * Holds three fixed tables of 15 frequency bands, one table per FFT size, and turns a band index
 * into a Range of spectrum bins with its Hz limits. Each row reads: first bin, last bin (both
 * one-based), lowest Hz, highest Hz, and a representative frequency. GetLowRange builds the Range
 * once per size and band and then serves it from a per-size dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviLor.Audio.Model
{
    public class Constants
    {
        public static int[,] RANGE_2048 =
        {
            {2, 3, 23, 47, 35},//od 23 do 47hz
            {4, 5, 70, 94, 80},
            {6, 9, 117, 188, 150},//od 117 do 188hz
            {10, 13, 211, 281, 250},
            {14, 21, 305, 469, 390},
            {22, 33, 492, 750, 620},
            {34, 49, 773, 1125, 950},
            {50, 71, 1148, 1641, 1400},
            {72, 103, 1664, 2391, 2000},
            {104, 149, 2414, 3469, 3000},
            {150, 215, 3492, 5016, 4250},
            {216, 310, 5039, 7242, 6000},
            {311, 447, 7266, 10453, 9000},
            {448, 644, 10477, 15070, 13000},
            {645, 927, 15094, 21703, 18500},//od 15094 do 21703hz
        };

        public static int[,] RANGE_1024 =
        {
            {2, 3, 23, 47, 35},//od 23 do 47hz
            {4, 5, 70, 94, 80},
            {6, 9, 117, 188, 150},//od 117 do 188hz
            {10, 13, 211, 281, 250},
            {14, 21, 305, 469, 390},
            {22, 33, 492, 750, 620},
            {34, 49, 773, 1125, 950},
            {50, 65, 1148, 1641, 1400},
            {66, 85, 1664, 2391, 2000},
            {86, 120, 2414, 3469, 3000},
            {121, 160, 3492, 5016, 4250},
            {161, 210, 5039, 7242, 6000},
            {211, 300, 7266, 10453, 9000},
            {301, 400, 10477, 15070, 13000},
            {401, 510, 15094, 21703, 18500},//od 15094 do 21703hz
        };

        public static int[,] RANGE_4096 =
        {
            {2, 3, 12, 23, 20}, //od 12 do 23hz
            {4, 5, 35, 47, 40},
            {6, 9, 59, 94, 75},//od 59 do 94hz,
            {10, 13, 105, 141, 120},
            {14, 21, 152, 234, 190},
            {22, 33, 246, 375, 310},
            {34, 49, 386, 563, 475},
            {50, 77, 574, 891, 730},
            {78, 121, 902, 1406, 1150},
            {122, 191, 1418, 2227, 1800},
            {192, 300, 2238, 3504, 2900},
            {301, 471, 3515, 5508, (4500)},
            {472, 740, 5519, 8660, (7100)},
            {741, 1162, 8672, 13605, (11000)},
            {1163, 1825, 13617, 21375, (17500)},//od 13617 do 21375hz
        };

        /// <summary>
        /// There is one cache per table; because the fallback branch covers every size other than
        /// 1024 and 2048, cache4096 holds those entries too.
        /// </summary>
        private static readonly Dictionary<int, Range> cache4096 = new Dictionary<int, Range>();
        private static readonly Dictionary<int, Range> cache2048 = new Dictionary<int, Range>();
        private static readonly Dictionary<int, Range> cache1024 = new Dictionary<int, Range>();

        /// <summary>
        /// filterIndex must lie in 0..14, the rows of each table, or the array access throws before
        /// anything is cached. Any fftSize other than 1024 or 2048 reads the 4096 table and cache.
        /// Example: filterIndex 2 with fftSize 2048 reads row {6, 9, 117, 188, 150} and returns
        /// From 5, To 8, FrequencyFrom 117, FrequencyTo 188, Frequency 150.
        /// </summary>
        public static Range GetLowRange(int filterIndex, int fftSize)
        {
            //从缓存查找
            if (fftSize == 1024)
            {
                if (cache1024.ContainsKey(filterIndex))
                {
                    return cache1024[filterIndex];
                }
            }
            else if (fftSize == 2048)
            {
                if (cache2048.ContainsKey(filterIndex))
                {
                    return cache2048[filterIndex];
                }

            }
            else
            {
                if (cache4096.ContainsKey(filterIndex))
                {
                    return cache4096[filterIndex];
                }
            }

            Range result;

            if (fftSize == 1024)
            {
                // Subtracting 1 turns the table's one-based bins into zero-based indexes; the same
                // is done for each size below.
                var from = RANGE_1024[filterIndex, 0] - 1;
                var to = RANGE_1024[filterIndex, 1] - 1;

                result = new Range() { From = from, To = to, Frequency = (RANGE_1024[filterIndex, 4]), FrequencyFrom = RANGE_1024[filterIndex, 2], FrequencyTo = RANGE_1024[filterIndex, 3] };
            }
            else if (fftSize == 2048)
            {
                var from = RANGE_2048[filterIndex, 0] - 1;
                var to = RANGE_2048[filterIndex, 1] - 1;

                result = new Range() { From = from, To = to, Frequency = (RANGE_2048[filterIndex, 4]), FrequencyFrom = RANGE_2048[filterIndex, 2], FrequencyTo = RANGE_2048[filterIndex, 3] };

            }
            else
            {
                var from = RANGE_4096[filterIndex, 0] - 1;
                var to = RANGE_4096[filterIndex, 1] - 1;

                result = new Range() { From = from, To = to, Frequency = (RANGE_4096[filterIndex, 4]), FrequencyFrom = RANGE_4096[filterIndex, 2], FrequencyTo = RANGE_4096[filterIndex, 3] };
            }

            //set caches
            if (fftSize == 1024)
            {
                // Ranges are stored only after a successful table read, keyed by band within each
                // size, so later calls for that band skip the build.
                cache1024[filterIndex] = result;
            }
            else if (fftSize == 2048)
            {
                cache2048[filterIndex] = result;
            }
            else
            {
                cache4096[filterIndex] = result;
            }

            return result;
        }
    }
}
