using System;

namespace LanleLia.Audio
{
    /// <summary>
    /// Window functions for spectra and audio envelopes.
    /// </summary>
    public static class AudioTools
    {
        /// <summary>
        /// The weight of sample index in a window of length samples. Both ends of a cosine window
        /// are 0 and its middle is 1; the four-term Blackman-Harris window falls to about 0.00006 at
        /// the ends.
        /// </summary>
        public static double Window(WindowType type, int index, int length)
        {
            if (length <= 1)
            {
                return 1.0;
            }
            double x = (double)index / (length - 1);
            switch (type)
            {
                case WindowType.Cosine:
                    return Math.Sin(Math.PI * x);
                case WindowType.BlackmanHarris:
                    return 0.35875 - 0.48829 * Math.Cos(2 * Math.PI * x) + 0.14128 * Math.Cos(4 * Math.PI * x) - 0.01168 * Math.Cos(6 * Math.PI * x);
                default:
                    throw new ArgumentOutOfRangeException("type");
            }
        }

        /// <summary>
        /// The weight at position of a half window width wide: the first half rises from 0 at 0 to
        /// 1 at width, the second half falls from 1 at 0 to 0 at width.
        /// </summary>
        public static double HalfWindow(HalfWindowType type, double position, double width)
        {
            if (width <= 0)
            {
                return 1.0;
            }
            double x = Math.Max(0, Math.Min(1, position / width));
            switch (type)
            {
                case HalfWindowType.FirstHalfCosine:
                    return Math.Sin(Math.PI / 2 * x);
                case HalfWindowType.SecondHalfCosine:
                    return Math.Cos(Math.PI / 2 * x);
                default:
                    throw new ArgumentOutOfRangeException("type");
            }
        }
    }
}
