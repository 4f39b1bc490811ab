/*
 * Computes the population standard deviation of a list of longs, dividing by the count rather than
 * by count minus one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaRix
{
    public static class MathHelper
    {
        /// <summary>
        /// Population standard deviation; an empty list gives 0.
        /// </summary>
        public static double StandardDeviation(List<long> values)
        {
            if (values == null || values.Count == 0)
                return 0;
            double average = values.Average();
            // For 2 and 4: the mean is 3, the squared deviations are 1 and 1, and sqrt(2 / 2) = 1.
            return Math.Sqrt(values.Sum(v => (v - average) * (v - average)) / values.Count);
        }
    }
}
