/*
 * Numeric helpers over double sequences: a summing pass that also counts items, an average built
 * on it, weighted sliding-window smoothing over arrays, and a linear blend between two byte
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PVD2Model.Util
{
    public static class MathHelpers
    {
        /// <summary>
        /// Uses a single pass, so a lazy sequence is enumerated only once while both the total and
        /// the count are produced.
        /// </summary>
        public static double Sum(this IEnumerable<double> values, out int count)
        {
            count = 0;
            double retval = 0.0;
            foreach (double item in values)
            {
                double itemData = (double)item;
                retval += itemData;
                count += 1;
            }
            return retval;
        }

        public static double Average(this IEnumerable<double> values)
        {
            int count =0;
            double total = values.Sum(out count);
            // An empty sequence makes this 0.0 / 0, which is NaN in double arithmetic.
            return total / count;
        }

        public static double[] SlidingWindowAverage(this double[] input, double[] weights)
        {
            double[] sampleArray = input.ToArray();
            int halfLength = weights.Length / 2;
            // Rounding up here lets both odd and even windows line up with weightInd. With 3
            // weights, halfLength is 1 and otherLength is 2, covering i-1 to i+1. At i = 0 the
            // window is only 0..1, so weights[1] and weights[2] are used, and dividing by their
            // total rescales the edge value to the weights actually applied.
            int otherLength = (weights.Length + 1) / 2;//need to round up on this end
            double[] retval = new double[input.Length];
            for (int i = 0; i < sampleArray.Length; ++i)
            {
                double dataTotal = 0;
                double weightTotal = 0;
                //weights form a sliding window centered on the current index.
                int firstIndex = Math.Max(0, i - halfLength);
                int lastIndex = Math.Min(sampleArray.Length, i + otherLength);
                //start the window on the left side.
                for (int wnd = firstIndex; wnd < lastIndex; ++wnd)
                {
                    int weightInd = wnd - i + halfLength;
                    dataTotal += sampleArray[wnd] * weights[weightInd];
                    weightTotal += weights[weightInd];
                }
                retval[i] = dataTotal / weightTotal;
            }
            
            return retval;
        }

        public static IEnumerable<double> SlidingWindowAverage(this IEnumerable<double> input, double[] weights)
        {

            return input.ToArray().SlidingWindowAverage(weights);
        }

        /// <summary>
        /// alpha weights start, not stop: alpha 1 gives start, alpha 0 gives stop, and 0.5 between
        /// 0 and 200 gives 100. The cast truncates any fraction.
        /// </summary>
        public static byte Lerp(byte start, byte stop, double alpha)
        {
            return (byte)(start * alpha + stop * (1.0 - alpha));
        }
    }
}
