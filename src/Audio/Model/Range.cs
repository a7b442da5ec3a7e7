/*
 * Zero-based bin span of one frequency band, with its Hz limits and representative frequency.
 */
using System;

namespace TorviLor.Audio.Model
{
    public struct Range
    {
        public int From { get; set; }
        public int To { get; set; }
        public int Frequency { get; set; }
        public int FrequencyFrom { get; set; }

        public int FrequencyTo { get; set; }
    }
}
