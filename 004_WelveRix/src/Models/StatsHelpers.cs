using System;

namespace WelveRix.Models
{
    public static class StatsHelpers
    {
        /// <summary>
        /// A round step (1, 2 or 5 times a power of ten) that splits <paramref name="range"/> into about
        /// <paramref name="steps"/> parts, e.g. a range of 3.7 m in 20 steps gives 0.2 m.
        /// </summary>
        public static double CalculateStepSize(this double range, int steps = 20)
        {
            if (double.IsNaN(range) || double.IsInfinity(range) || range <= 0 || steps <= 0)
            {
                return 1;
            }

            var rough = range / steps;
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            var normalised = rough / magnitude;
            var nice = normalised <= 1 ? 1 : normalised <= 2 ? 2 : normalised <= 5 ? 5 : 10;
            return nice * magnitude;
        }
    }
}
