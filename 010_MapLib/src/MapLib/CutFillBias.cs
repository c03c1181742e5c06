using CommonLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MapLib
{
    public static class CutFillBias
    {
        public static double CalculateCutBiasJJ(
            double[,] rawGrid, double[,] designGrid, double designNullValue,
            double targetCutFillRatio, double targetImportCompact, // The desired ratio and import volume
            double pixelSize, // portion of the grid area covered by a single data point
            double targetError, // target precision
            out double[,] estimatedGrid  // our output
        )
        {
            if (targetError <= 0) // have to have some reasonable precision and avoid infinite loops
            {
                targetError = 0.01;
            }
            double residualOffset = 0; // initialize the value to be offset from the provided grid
            estimatedGrid = designGrid != null ? designGrid.CloneGrid() : null;
            if (designGrid != null && rawGrid != null && designGrid.GetLength(0) == rawGrid.GetLength(0) && designGrid.GetLength(1) == rawGrid.GetLength(1))
            {
                int nonNullCount = estimatedGrid.CalcNonNullCount(designNullValue);
                double importUnitPixelVolume = targetImportCompact / (pixelSize * pixelSize);
                double[,] cutFillGrid = GridHelpers.SubtractGridsToNewGrid(designGrid, rawGrid, designNullValue);
                int bins = 0;
                int minBins = 25;
                double maxBinTop = 0.025;
                double ratio;

                do
                {
                    var histogram = deltaBins(cutFillGrid, minBins, maxBinTop, designNullValue);
                    if (histogram is null)
                    {
                        // Early out of loop, because something went wrong with the histogram (extremely large data set, or something)...
                        break;
                    }

                    residualOffset = balance(histogram, targetCutFillRatio, importUnitPixelVolume);
                    ratio = Ratio(cutFillGrid, designNullValue, residualOffset, importUnitPixelVolume);
                    bins++;
                    minBins = minBins * 2;
                    maxBinTop = maxBinTop / 1.5;
                } while (Math.Abs(ratio - targetCutFillRatio) > targetError && bins < 6);

                if (Math.Abs(residualOffset) > 1e-10)
                    estimatedGrid.AddValueToGridInPlace(designNullValue, residualOffset);
            }
            else
            {
                // Bad grids; log them for further debugging
                Telemetry.Warn("Bad grids passed to CalculateCutBias",
                        ("survey grid size", rawGrid == null ? "NULL" : $"{rawGrid.GetLength(0)}×{rawGrid.GetLength(1)}"),
                        ("design grid size", designGrid == null ? "NULL" : $"{designGrid.GetLength(0)}×{designGrid.GetLength(1)}"),
                        ("null value", designNullValue.ToString()),
                        ("target cut/fill ratio", targetCutFillRatio.ToString()),
                        ("target error", targetError.ToString()));
            }

            return residualOffset;
        }

        // Now we need a way to build a distribution of the range of values of the grid, so we can see how to split it in two, which is a method below
        internal static(double BinAvgs, int Count)[] deltaBins(double[,] cutFillGrid, int? minDivisions = 8, double? maxStep = null, double nullValue = double.MinValue)
        {
            double min = double.MaxValue;
            double max = double.MinValue;
            // scan for range
            for (int i = 0; i < cutFillGrid.GetLength(0); i++)
                for (int j = 0; j < cutFillGrid.GetLength(1); j++)
                {
                    double cfv = cutFillGrid[i, j]; // a "cell" value
                    if (cfv != nullValue)
                    {
                        if (min > cfv)
                            min = cfv;

                        if (max < cfv)
                            max = cfv;
                    }
                }
            if (min == double.MaxValue || max == double.MinValue || (maxStep is double maxStepSz && (max - min) / maxStepSz > 10000 || minDivisions is int minDivs && minDivs > 10000))
                return null;

            int divisions = Math.Max(maxStep is double maxStepSz2 ? Convert.ToInt32(Math.Ceiling((max - min) / maxStepSz2)) : 1, minDivisions.GetValueOrDefault());
            double step = (max - min) / divisions;
            if (min == max)
            {
                step = 1.0;
                divisions = 1;
            }
            (double BinAvgs, int Count)[] bins = new(double BinAvgs, int Count)[divisions]; // (total value/count)
                                                                            // put all the bins in a distribution
            for (int i = 0; i < cutFillGrid.GetLength(0); i++)
                for (int j = 0; j < cutFillGrid.GetLength(1); j++)
                {
                    double cfv = cutFillGrid[i, j]; // a "cell" value
                    if (cfv != nullValue)
                    {
                        int bin = (int)((cfv - min) / step);
                        if (bin == divisions)
                            bin--; // if max value, put it in the last bin
                        bins[bin].BinAvgs += cfv;
                        bins[bin].Count++;
                    }
                }
            // fill in blanks
            double addition = 0.5 * step;
            for (int i = 0; i < divisions; i++)
            {
                if (bins[i].Count == 0)
                    bins[i].BinAvgs = min + addition + i * step;
                else
                    bins[i].BinAvgs = bins[i].BinAvgs / bins[i].Count;
            }

            return bins;
        }

        static double balance((double BinAvgs, int Count)[] histogram, double ratio, double import)
        {
            if (histogram == null || histogram.Length == 0)
                return 0.0;

            int n = 0;
            double cutRight = 0.0; // the cut total of the previous bin
            double cutLeft = 0.0; // the total amount of cut which will be distributed right of n
            double fillRight = 0.0; // the fill total of the previous bin
            double fillLeft = 0.0; // the total amount of fill which will be distributed left of n
            double previous = 0.0; // the previous bin value
            double current = histogram[0].BinAvgs; // start at the left
            bool tooLittle = false;

            // find the cut distribution boundary for the desired ratio
            for (int bin = 0; bin < histogram.Length; bin++)
            {
                previous = current;
                current = histogram[bin].BinAvgs;
                cutRight = cutLeft;
                fillRight = fillLeft;
                cutLeft = 0.0;
                fillLeft = 0.0;
                for (int i = 0; i < bin; i++)
                {
                    var x = (histogram[i].BinAvgs - current) * histogram[i].Count;
                    fillLeft -= x; // we will be distributing to the left of n, so fill gets smaller
                                   // this makes the ratio smaller, so it happens naturally
                }
                for (int i = bin + 1; i < histogram.Length; i++)
                {

                    var x = (histogram[i].BinAvgs - current) * histogram[i].Count;
                    cutLeft += x; // we will be distributing to the right of n, so cut gets bigger 
                                  // this makes the ratio bigger, so it happens naturally
                }

                if (bin == 0 && cutLeft <= import)
                {
                    tooLittle = true;
                    break;
                }

                var ratioCheck = cutLeft <= import ? double.MinValue : fillLeft / (cutLeft - import);
                n = bin;
                if (ratioCheck > ratio)
                    break;
            }
            var tooMuch = n == histogram.Length - 1 && fillLeft <= -import;
            double r = 0.0;

            // now we can do the math
            if (tooLittle)
            {
                r = -histogram[0].BinAvgs;
                var restImp = import - cutLeft;
                var totalCount = histogram.Sum(h => h.Count);
                r = r + restImp / totalCount;
            }
            else if (tooMuch)
            {
                r = -histogram[n].BinAvgs;
                var restImp = -import - fillLeft / ratio;
                var totalCount = histogram.Sum(h => h.Count);
                r = r - restImp * ratio / totalCount;
            }
            else
            {
                double r_top = fillLeft - fillRight;
                double r_bottom = cutLeft - cutRight;
                double r_point = (fillRight - ratio * (cutRight - import)) / (ratio * r_bottom - r_top);
                r = -previous - r_point * (current - previous);
            }

            return r;
        }

        public static double CalculateCutFillRatio(double[,] rawGrid, double[,] targetGrid, double targetNullValue, double pixelSize, double importCubicMeters = 0.0)
        {
            int rows = targetGrid.GetLength(0);
            int columns = targetGrid.GetLength(1);
            double diff;
            double cutVolume = 0.0;
            double fillVolume = 0.0;
            double importUnitPixelVolume = importCubicMeters / (pixelSize * pixelSize);

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    diff = targetGrid[r, c];
                    if (diff != targetNullValue)
                    {
                        diff = diff - rawGrid[r, c];
                        if (diff < 0)
                        {
                            cutVolume -= diff;
                        }
                        else if (diff > 0)
                        {
                            fillVolume += diff;
                        }
                    }
                }
            }
            return runTheCompressionNumbers(cutVolume, fillVolume, importUnitPixelVolume);
        }

        private static double runTheCompressionNumbers(double cutVolume, double fillVolume, double importUnitPixelVolume)
        {
            var zeroImportIsNoChange = Math.Abs(fillVolume - importUnitPixelVolume) < 1e-7;
            var importTooBig = importUnitPixelVolume > fillVolume;
            var noCutButImportNeedsToBeBalanced = cutVolume == 0.0 && !zeroImportIsNoChange;
            var theWayItShouldBe = cutVolume == 0.0 & zeroImportIsNoChange;
            var ratio =
                importTooBig | noCutButImportNeedsToBeBalanced | theWayItShouldBe
                ? double.NaN :
                // if the fill exactly absorbs the import, but some dirt is cut
                  cutVolume != 0.0 & zeroImportIsNoChange
                  ? double.PositiveInfinity
                  : cutVolume / (fillVolume - importUnitPixelVolume);

            return ratio;
        }
        public static double Ratio(double[,] cutFillGrid, double nullValue, double offset, double importUnitArea)
        {
            double cutVolume = 0.0;
            double fillVolume = 0.0;
            for (int i = 0; i < cutFillGrid.GetLength(0); i++)
            {
                for (int j = 0; j < cutFillGrid.GetLength(1); j++)
                {
                    double cellValue = cutFillGrid[i, j];
                    if (cellValue != nullValue)
                    {
                        cellValue = cellValue + offset;
                        if (cellValue > 0)
                            fillVolume += cellValue;
                        else
                            cutVolume -= cellValue;
                    }
                }
            }
            return runTheCompressionNumbers(cutVolume, fillVolume, importUnitArea);
        }

        private class iterationState
        {
            public readonly double targetRatio;
            public readonly double targetImportVolume;
            public readonly double pixelArea;

            public double CutVol = 0.0;
            public double FillVol = 0.0;
            public double nCut;
            public double nFill;
            public int Iteration = 0;
            public double Bias = 0.0;
            public double iError = double.MaxValue; // [m³]
            public double rError = double.MaxValue;
            public double Ratio;
            public double Import;

            public iterationState(double ratio, double importVol, double pixelAreaM2)
            {
                targetRatio = ratio;
                targetImportVolume = importVol;
                pixelArea = pixelAreaM2;
            }

            public void Evaluate(double offset, (double cutVol, double nCut, double fillvol, double nFill) applyResult)
            {
                CutVol = applyResult.cutVol;
                nCut = applyResult.nCut; // number of pixels being cut
                FillVol = applyResult.fillvol;
                nFill = applyResult.nFill; // number of pixels being filled
                Bias = offset; // [m] did the math, total for this simulation
                Import = FillVol - CutVol / targetRatio; // [m³]
                iError = Math.Abs(Import - targetImportVolume); // [m³] import accuracy

                Ratio = CutVol / (FillVol - targetImportVolume);
                rError = Math.Abs(Ratio - targetRatio);

                if (CutVol is 0 || FillVol < targetImportVolume)
                    rError = 0;
            }

            public double NextBias(double convergenceFactor)
            {
                var cutTarget = targetRatio * (targetImportVolume - FillVol) + CutVol; // actual amound of cut needed
                var pixelTerm = Math.Max(0.1, pixelArea * (targetRatio * nCut + nFill)); // how many pixels (m²) will be affected this iteration

                var adjustment = cutTarget / pixelTerm; // [m] the bias is combined adjustment

                return Bias + convergenceFactor * adjustment;
            }

            /// <summary>
            /// Check the iteration state against our current one. If it's better, keep it.
            /// </summary>
            /// <param name="latest"></param>
            public double KeepBestGetConvergenceRate(iterationState latest)
            {
                var speed = latest.iError / iError;
                // have to be getting closer to convergence
                if (latest.iError < iError)
                {
                    // grab the data from this latest iteration and 
                    // use it as the best simulation state so far
                    CutVol = latest.CutVol;
                    FillVol = latest.FillVol;
                    nCut = latest.nCut;
                    nFill = latest.nFill;
                    Iteration = latest.Iteration;
                    Bias = latest.Bias;
                    iError = latest.iError;
                    Import = latest.Import;
                    rError = latest.rError;
                    Ratio = latest.Ratio;
                }

                return speed;
            }
        }

        /// <summary>
        /// Iteratively estimates the vertical shift (bias) of the design so that the cut and fill volumes
        /// meet the target import volume and compaction ratio.
        /// 
        /// Each iteration computes the next bias from the remaining cut imbalance
        /// `targetRatio * (import - fill) + cut`, divided by the affected area
        /// `pixelArea * (targetRatio * nCut + nFill)` and scaled by a convergence factor.
        /// The factor grows while the import error keeps shrinking and is cut back when it grows.
        /// The best state, judged by the import error, is kept; the iteration stops when both errors
        /// are within their targets, after 50 iterations, or when the import error stops improving.
        /// 
        /// import = targetImportVolume
        /// cutVol = Cut (OUT OF target, INTO survey)
        /// fillVol = Fill (OUT OF survey, INTO target)
        /// nCut = number of cells cut
        /// nFill = number of cells filled
        /// </summary>
        /// <param name="importVolume">Target import volume</param>
        /// <param name="targetRatio">Target compaction ratio</param>
        /// <param name="apply">Applies a bias and returns the resulting cut and fill volumes and cell counts</param>
        /// <param name="pixelArea">Area of a single cell</param>
        /// <param name="maxedOutIterations">True when the iteration limit was reached</param>
        /// <param name="targetImportError">Acceptable import error</param>
        /// <param name="targetRatioError">Acceptable ratio error</param>
        /// <returns>The import and ratio of the best state found</returns>
        public static(double appliedImport, double appliedRatio) EstimateVerticalShiftForVolumes(
            double importVolume, double targetRatio,
            Func<double, (double cutVol, double nCut, double fillVol, double nFill)> apply,
            double pixelArea, out bool maxedOutIterations, double targetImportError = 0.1, double targetRatioError = 0.0045)
        {
            if (targetRatio < 0.01 || targetRatio > 100.0)
                throw new ArgumentOutOfRangeException(nameof(targetRatio), "Compaction ratio should be around 1 to 1.5 (on being worked, how much dirt compacts into 1m³?)");
            // Newton-Raphson style iteration on the vertical bias

            var bias = 0.0; // 1st estimate of elevation shift - but it is a permutation
            var perms = apply(bias);

            var init = new iterationState(targetRatio, importVolume, pixelArea);
            init.Evaluate(bias, perms);
            var upcoming = new iterationState(targetRatio, importVolume, pixelArea);
            upcoming.Evaluate(bias, perms);

            var convergenceFactor = 1.7; // use gas to speed it up, hit the brakes for safety
            var convergenceFactorMax = 10.0; // use gas to speed it up, but never take it over the max - it could make an error bigger/hurt convergence
            var startingFactor = convergenceFactor;
            var bestCorrection = double.MaxValue;
            var iErrors = new double[51]; iErrors[0] = init.iError;
            var skippedRest = false;

            while (upcoming.Iteration < 50 && !skippedRest && (init.iError > targetImportError || init.rError > targetRatioError))
            {
                upcoming.Iteration++; // number of elevation shifts

                // now use our calculated value as the initial guess for the correction factor, choose
                // our convergence accelerator using HISTORY to choose how many cycles we can spend converging
                bias = init.NextBias(convergenceFactor);
                if (Math.Abs(bias) < 1e-6 || double.IsNaN(bias))
                    break; // early out?
                perms = apply(bias); // raw cut and fill surveys, offset from design
                upcoming.Evaluate(bias, perms);

                var correctionRate = init.KeepBestGetConvergenceRate(upcoming);

                iErrors[upcoming.Iteration] = init.iError;

                if (upcoming.Iteration >= 5)
                    skippedRest = iErrors[upcoming.Iteration] / iErrors[upcoming.Iteration - 5] > 0.95;

                if (correctionRate > 1.0)
                { // going > 1 * error direction
                    convergenceFactorMax = 0.5 * convergenceFactor;
                    convergenceFactor = 0.5 * Math.Min(convergenceFactorMax, startingFactor);
                }
                else if (correctionRate > bestCorrection + 1e-7 && convergenceFactor > startingFactor)
                {
                    convergenceFactor = Math.Max(0.5, 0.5 * convergenceFactor);
                    // we want to keep increasing as long as it's helping
                    // but we don't want to increase while going 
                    // in any direction that is greater than the last one...
                }
                else if (correctionRate > 0.2)
                {
                    convergenceFactor = Math.Min(1.5 * convergenceFactor, convergenceFactorMax);
                    // it could exceed the target import error and get out of whack..
                }

                bestCorrection = correctionRate;
            }

            maxedOutIterations = upcoming.Iteration >= 50;
            if (upcoming.Bias != init.Bias)
            {
                apply(init.Bias);
            }

            return (init.Import, init.Ratio);
        }
    }
}
