/*
 * Builds lp_solve models for earthworks design and solves them: a grid model that picks cut and
 * fill per pixel under volume, slope, curvature and gilgai-bank limits, and two drain models along
 * a profile. Each public solve method validates its limits and calls a static model builder. It
 * then registers a message callback and an abort callback on the native model, solves, maps the
 * status through checkLpSolveResult, and reads back the column values before freeing the model.
 * The static constructor loads the native library once per process. A static cancel flag and
 * iteration counter are shared by all instances, so Cancel reaches any solve that is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using LpSolver;
using NGettext.Wpf;
using OptimisationHelpers;
using static CommonLib.HelperCode.IEnumerableExtensions;
using static LpSolver.lpsolve55.lpsolve;

namespace LpSolver
{
    /// <summary>
    /// Implementation of IOptimiser using LPSolve.
    /// </summary>
    public class lpsolver : IOptimiser
    {
        /// <summary>
        /// File name that the static constructor joins with the assembly folder and a Win64 or
        /// Win32 subfolder to find the native solver.
        /// </summary>
        public const string LpSolveDllName = "lpsolve55.dll";

        /// <summary>
        /// Native library handle, set once by the static constructor and returned by the import
        /// resolver for the lpsolve wrapper's assembly.
        /// </summary>
        private static readonly IntPtr DLL_POINTER = IntPtr.Zero;
        /// <summary>
        /// Win32 LoadLibrary import: takes the path as an ANSI string and returns the module
        /// handle, or zero on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string dllToLoad);

        // accumulate the number of iterations each time LpSolve returnes, so we can continue with the
        // same progress estimations. N.B. this is shared by all instances of this class.
        private static long _sunkIterations = 0;

        // static to allow use from progress callback
        private static volatile bool _cancelling = false;

        /// <summary>
        /// Scale for progress reports. Values are percentages of it, and PROGRESS_MODEL *
        /// PROGRESS_MODEL - 1 (9999) is the value sent with status text and whenever a setup
        /// percentage repeats.
        /// </summary>
        private const int PROGRESS_MODEL = 100;

        // Prevent callbacks from being garbage collected
        private ctrlcfunc _progressCallback;
        /// <summary>
        /// Each solve method sets this anew just before registering it, and the next call on the
        /// same instance overwrites it.
        /// </summary>
        private msgfunc _messageCallback;

        /// <summary>
        /// Explicitly load the DLL, taking account of platform & install dir
        /// the appropriate 32 or 64 bit version.
        /// </summary>
        static lpsolver()
        {
            // Folder of this assembly; the native library is looked for beneath it in an
            // architecture-named subfolder.
            string assyPath = System.IO.Path.GetDirectoryName(typeof(lpsolver).Assembly.Location);


            // need to specify the dll explicitly 'cos just loading it as a dependency bypasses my x86 & 64 directories, and
            // associated PATH modifications
            string arch = Environment.Is64BitProcess ? "Win64" : "Win32";
            // E.g. a 64-bit process gives <assembly folder>\Win64\lpsolve55.dll.
            string fullDllPath = System.IO.Path.Combine(assyPath, arch, LpSolveDllName);

            // A throw from the static constructor is rethrown by the runtime as
            // TypeInitializationException, on this use of the class and on every later one.
            if (!System.IO.File.Exists(fullDllPath))
                throw new System.IO.FileNotFoundException("Could not locate optimization engine");

            // NativeLibrary.Load throws if the file exists but cannot be loaded, for example when
            // it was built for the other architecture.
            DLL_POINTER = NativeLibrary.Load(fullDllPath);
            // The resolver answers with this one handle whatever library name is requested.
            // SetDllImportResolver may be set only once per assembly, and a static constructor
            // runs only once.
            NativeLibrary.SetDllImportResolver(typeof(LpSolver.lpsolve55.lpsolve).Assembly, (name, assembly, searchPath) => DLL_POINTER);
        }

        /// <summary>
        /// Cancel current operation
        /// </summary>
        public void Cancel()
        {
            // Sets the static flag that the abort callback checks on its next poll. Because the
            // flag is static, it stops a solve started by any instance. Each solve method clears
            // the flag on entry, so a Cancel issued before a solve starts has no effect on it.
            _cancelling = true;
        }

        /// <summary>
        /// Optimise.
        /// </summary>
        /// <param name="field">Unlimited basic cut & fill fields from which to start</param>
        /// <param name="limits">Supplies all project-level limits, including fixed in-field points
        /// Caution: this is an in-out parameter, since it may need to be amended to
        /// reflect fixed points created by the model constructor.</param>
        /// <param name="optimal">true if the field is guarranteed to be optimal, given
        /// the chosen constraints and the 'solver working time' duration limit</param>
        /// <param name="drainageHints">Optional - default steepest direction to flow from each pixel.</param>
        /// <param name="progressUpdater">An optional method which will be called periodically, sometimes with a string, and is able to cancel via a true return.</param>
        /// <returns>A design</returns>
        public double[,] Optimise(Field field, ref DesignLimits limits, out bool optimal, double[,] drainageHints,
            Func<int, string, bool> progressUpdater = null)
        {
            // Cleared first so that a Cancel left over from an earlier solve does not abort this
            // one at its first poll.
            _cancelling = false;

            progressUpdater?.Invoke(0, "    Constructing model...    ");

            // Validate returns a list of exceptions; any entry stops the run before a native model
            // is created.
            var limitStatus = limits.Validate();

            if (limitStatus.Count > 0)
                throw new AggregateException("Limits are not valid", limitStatus);

            // Per the exception text, this rejects limits whose pixel sizes differ from the
            // field's; the builder indexes the limit grids by the field's rows and columns.
            if (!limits.Matches(field))
                throw new ArgumentOutOfRangeException("Field and limit pixel sizes don't match");

            // Setup can add pinned pixels to limits.FixedPixels, which is why limits is passed by
            // ref and later given to ConstructCutFill. Setup throws OperationCanceledException if
            // the updater asks to cancel while the model is being built.
            var setupResult = setupModel(field, ref limits, drainageHints, progressUpdater);
            IntPtr lp = setupResult.Item1;
            // vars holds one (type, row, col) entry per model column; column k+1 corresponds to
            // vars[k].
            var vars = setupResult.Item2;

            progressUpdater?.Invoke(0, "                Optimizing...                ");

            // message callback to allow branch & bound message
            lpsolve_msgmask msgmsk = lpsolve_msgmask.MSG_MILPBETTER | lpsolve_msgmask.MSG_MILPFEASIBLE |
                                     lpsolve_msgmask.MSG_LPFEASIBLE;
            // lp_solve calls this for the events selected in msgmsk. Both branches report the
            // working objective together with the 9999 sentinel, so a message carrying a feasible
            // bit and the improved bit produces two updates.
            _messageCallback = new msgfunc((lps, userhandle, message) =>
            {
                double info;
                get_mip_gap(lps, 1);
                get_mip_gap(lps, 0);
                if ((message & (lpsolve_msgmask.MSG_MILPFEASIBLE | lpsolve_msgmask.MSG_LPFEASIBLE)) > 0)
                {
                    // The working objective is the best objective value found so far, shown with
                    // two decimals.
                    info = get_working_objective(lps);
                    progressUpdater?.Invoke(PROGRESS_MODEL * PROGRESS_MODEL - 1,
                        String.Format("                 Refining... ({0:0.00})                 ", info));
                }
                if ((message & lpsolve_msgmask.MSG_MILPBETTER) > 0)
                {
                    info = get_working_objective(lps);
                    progressUpdater?.Invoke(PROGRESS_MODEL * PROGRESS_MODEL - 1,
                        String.Format("                 Refining... ({0:0.00})                 ", info));
                }
            });
            // The mask limits which events reach the callback; the 0 is the user handle that
            // lp_solve passes back as userhandle.
            put_msgfunc(lp, _messageCallback, 0, (int) msgmsk);

            // progress callback  to allow user to cancel
            _progressCallback = new ctrlcfunc((lps, userhandle) =>
            {
                // _sunkIterations is set to zero just before solve below, so during one Optimise
                // call this sum equals the solver's own iteration count.
                long sunkenAndFresh = _sunkIterations + get_total_iter(lps);
                // Iterations map to progress logarithmically: 100 times log base one million of (1
                // + n), taken modulo 100. E.g. 999 iterations give 50, about 31,622 give 75, and
                // 999,999 give 100, which wraps to 0.
                int progress = (int) (PROGRESS_MODEL * Math.Log(1 + sunkenAndFresh, 1000 * 1000)) %
                               PROGRESS_MODEL;

                // cont is null when no updater was given, so without an updater only Cancel can
                // stop the solve.
                bool? cont = progressUpdater?.Invoke(progress, null);
                // lp_solve continues while this callback returns 0 and aborts on any other value,
                // so the solve stops after Cancel or when the updater returns true.
                if (!_cancelling && cont != true)
                    return 0;
                return 1;
            });
            // Registered like the message callback; lp_solve polls it while solve runs.
            put_abortfunc(lp, _progressCallback, 0);

            lpsolve_return solveResult = lpsolve_return.OPTIMAL;

            // final solution
            _sunkIterations = 0;
            // Blocks until lp_solve finishes, aborts or fails; the status is mapped just below.
            solveResult = solve(lp);
            // Adds this solve's iterations to the shared counter once solve returns.
            _sunkIterations += get_total_iter(lp);


            // Detect and throw all errors
            optimal = checkLpSolveResult(solveResult, lp);

            // Only OPTIMAL, SUBOPTIMAL and USERABORT get this far; for any other status the
            // two-argument check frees lp and throws. An aborted or suboptimal run still yields a
            // design when lp_solve holds a solution; otherwise null is returned.
            double[,] result = null;
            if (get_solutioncount(lp) > 0)
            {
                // get_variables writes one value per column in column order, which is the same
                // order as vars.
                double[] allVars = new double[get_Ncolumns(lp)];
                get_variables(lp, allVars);

                // The values, vars and the possibly extended FixedPixels are passed together. The
                // indices line up because setup numbered columns in the order it appended to vars.
                result = Field.ConstructCutFill(allVars, vars, limits.FixedPixels, field);
            }

            // Frees the native model on the normal path; on a throwing status it was already freed
            // inside checkLpSolveResult.
            delete_lp(lp);
            return result;
        }

        /// <summary>
        /// Creates an LPSolve model ready to be solved.
        /// </summary>
        /// <param name="field">The proposed 'optimal' liftout arrangment</param>
        private static (IntPtr, List<(OmniVarType, int, int)>)
            setupModel(Field field, ref DesignLimits limits, double[,] drainageHints,
                Func<int, string, bool> progressUpdater)
        {
            // Local to allow the progress updater to cancel
            bool? cancelling = false;
            // Scratch buffers for sparse rows: addCoeff appends into coeffs and cols at position
            // count, and every row writer sets count to zero before its first addCoeff.
            double[] coeffs = null;
            int count = 0;
            int[] cols = null;
            // lp and rowNo are captured by the local functions, so make_lp and the rowNo = 0 reset
            // must come before any row is written.
            IntPtr lp;
            int rowNo;

            // Holds the four gilgai switch columns. It is kept apart from cols because Array.Sort
            // reorders it before it is handed to add_SOS.
            int[] cols4 = null;
            // Column count of the model; it is set in the make_lp call and sizes the dense rows.
            int colNoLim = 0;
            // Starts at -1 so the first setProgress call always sends a real percentage.
            int prevProgress = -1;

            // Maps a drainage angle in degrees to sort keys for the switch columns, given in the
            // order left, above, right, below; the switch with key 1 ends up first in the SOS set.
            // E.g. 30 gives {3,1,2,4}, so the order becomes above, right, left, below.
            int[] prioritiseDirsFrom(double angle)
            {
                // Assign priority to each direction, using clockwise directional cues
                if (Math.Abs(angle) <= 45)
                {
                    // Within ±45, zero and negative angles take {2,1,3,4} and positive angles up
                    // to 45 take {3,1,2,4}.
                    if (angle <= 0)
                        return new[] {2, 1, 3, 4};

                    return new[] {3, 1, 2, 4};
                }

                // Only angles above 45 reach this test, since 45 itself was taken by the first
                // branch.
                if (45 <= angle && angle <= 135)
                {
                    if (angle >= 90)
                        return new[] {4, 3, 1, 2};

                    return new[] {4, 2, 1, 3};
                }

                // Covers -135 up to, but not including, -45.
                if (-135 <= angle && angle <= -45)
                {
                    if (angle <= -45)
                        return new[] {1, 3, 4, 2};

                    return new[] {1, 2, 4, 3};
                }

                // Beyond ±135, negative angles take this order; positive angles, and NaN, take the
                // last one.
                if (angle <= 0)
                    return new[] {2, 4, 3, 1};

                return new[] {3, 4, 2, 1};
            }

            // Reports progress on a 0–100 scale and throws OperationCanceledException if the
            // updater returns true. A percentage equal to the previous one is sent as 9999
            // instead. E.g. 0.0512 and then 0.0534 both truncate to 5, so the second call sends
            // 9999.
            void setProgress(double progress)
            {
                int intProgress = (int) (progress * 100);
                cancelling =
                    progressUpdater?.Invoke(intProgress != prevProgress ? intProgress : PROGRESS_MODEL * PROGRESS_MODEL - 1,
                        null);
                prevProgress = intProgress;
                if (cancelling == true)
                    throw new OperationCanceledException();
            }

            // Appends one sparse term. Index 0 marks a pixel with no column of that kind (pinned,
            // or cut-only or fill-only), so the term is dropped, and a pinned value reaches the
            // row through its right-hand side instead.
            void addCoeff(int index, double coeff)
            {
                if (index <= 0)
                    return;

                coeffs[count] = coeff;
                cols[count++] = index;
            }

            // Writes the buffered terms as the next row number, which must stay within the row
            // count given to make_lp. Unlike the drain builders' version, it does not reset count,
            // so callers set count to zero themselves.
            void addRow(lpsolve_constr_types constrType, double rhsValue)
            {
                set_rowex(lp, ++rowNo, count, coeffs, cols);
                set_constr_type(lp, rowNo, constrType);
                set_rh(lp, rowNo, rhsValue);
            }

            // Turns the last written row into a ranged row. With the positive ranges used here, a
            // GE row becomes bounded between its right-hand side and the right-hand side plus the
            // range.
            void addRange(double range)
            {
                set_rh_range(lp, rowNo, range);
            }

            // Same as addCoeff but writes the column numbers into cols4; it shares coeffs and
            // count.
            void additionalCoeff(int index, double coeff)
            {
                if (index <= 0)
                    return;

                coeffs[count] = coeff;
                cols4[count++] = index;
            }

            // Writes a row from coeffs and cols4; used for the row that sums the four switch
            // columns.
            void addRow4(lpsolve_constr_types constrType, double rhsValue)
            {
                set_rowex(lp, ++rowNo, count, coeffs, cols4);
                set_constr_type(lp, rowNo, constrType);
                set_rh(lp, rowNo, rhsValue);
            }

            int NoFillCellVars = 0;
            int NoCutCellVars = 0;
            // Column k+1 of the model describes usedVars[k]. Pixels are appended in row-major
            // order with cut before fill, and gilgai switch columns come after all pixels.
            var usedVars = new List<(OmniVarType, int, int)>();
            // Holds (cut column, fill column) per pixel, with 0 where the pixel has no such
            // column; the constraint passes look columns up here.
            var usedVars2D = new (int, int)[field.Rows, field.Cols];
            // Four switch column numbers per gilgai cell, allocated only when some region busts
            // gilgai. Only interior cells are used, so Rows-1 by Cols-1 is large enough.
            var busterVars = limits.AnyBusting ? new (int d1Vu, int d1Vo, int d2Vu, int d2Vo)[field.Rows - 1, field.Cols - 1] : null;

            // Parallel to usedVars. A null entry keeps lp_solve's default bound: lower 0, upper
            // infinite.
            var lowerBounds = new List<double?>();
            var upperBounds = new List<double?>();
            // Last column number handed out; lp_solve numbers columns from 1, so the first column
            // created is 1.
            int varNo = 0;
            for (int r = 0; r < field.Rows; r++)
            {
                // Column creation covers the first 5% of setup progress.
                setProgress((0.05 * r) / field.Rows);

                for (int c = 0; c < field.Cols; c++)
                {
                    // A null elevation is a no-data pixel: it gets no column, and the passes below
                    // write no row that touches it.
                    if (field[r, c] == null)
                        continue;

                    // An already pinned pixel gets no column. Its usedVars2D entry stays (0,0),
                    // and rows use its pinned elevation instead.
                    if (limits.FixedPixels?[r, c] != null)
                        continue;

                    // fixedDepth is the smallest allowed change in height (negative means at most
                    // that much cut) and fixedFillLevel the largest; null means unbounded.
                    double? fixedDepth = null, fixedFillLevel = null;
                    ConstraintType ctFreeCut = ConstraintType.None, ctFreeFill = ConstraintType.None;

                    // Every region containing the pixel contributes. CutP and FillP overwrite the
                    // running bound, while the four height tests only tighten it (a higher
                    // minimum, a lower maximum). The ConstraintType records which rule produced
                    // the final bound, for the clash message.
                    foreach (var regionLimits in limits.RegionLims)
                    {
                        // A null Region delegate applies the region's limits to the whole field.
                        if (regionLimits.Region != null && !regionLimits.Region(r, c))
                            continue;

                        if (regionLimits.CutP)
                        {
                            fixedDepth = -regionLimits.CutUpperM;
                            ctFreeCut = ConstraintType.CutFreeInRegion;
                        }

                        if (regionLimits.FillP)
                        {
                            fixedFillLevel = regionLimits.FillUpperM;
                            ctFreeFill = ConstraintType.FillFreeInRegion;
                        }

                        if (regionLimits.HeightLowerP)
                        {
                            // E.g. HeightLowerM 10.0 on ground at 10.4 gives a minimum change of
                            // -0.4, i.e. at most 0.4 of cut.
                            var cut = regionLimits.HeightLowerM - field[r, c].Value;
                            if (fixedDepth == null || cut > fixedDepth)
                            {
                                fixedDepth = cut;
                                ctFreeCut = ConstraintType.RegionCutFree;
                            }
                        }

                        if (regionLimits.HeightUpperP)
                        {
                            // E.g. HeightUpperM 11.0 on ground at 10.4 allows at most 0.6 of fill.
                            var fill = regionLimits.HeightUpperM - field[r, c].Value;
                            if (fixedFillLevel == null || fill < fixedFillLevel)
                            {
                                fixedFillLevel = fill;
                                ctFreeFill = ConstraintType.RegionFillFree;
                            }
                        }

                        // A missing design surface, or a null cell in it, skips this bound.
                        var heightLowerSurface = regionLimits.HeightLowerField?[r, c];
                        if (regionLimits.HeightLowerDesignP && heightLowerSurface != null)
                        {
                            // Minimum height taken from a design surface plus offset, compared
                            // with the ground in the same way as the flat limit.
                            var cut = heightLowerSurface.Value +
                                      regionLimits.HeightLowerDesignOffsetM - field[r, c].Value;
                            if (fixedDepth == null || cut > fixedDepth)
                            {
                                fixedDepth = cut;
                                ctFreeCut = ConstraintType.RegionCutFreeDesign;
                            }
                        }

                        var heightUpperSurface = regionLimits.HeightUpperField?[r, c];
                        if (regionLimits.HeightUpperDesignP && heightUpperSurface != null)
                        {
                            var fill = heightUpperSurface.Value +
                                       regionLimits.HeightUpperDesignOffsetM - field[r, c].Value;
                            if (fixedFillLevel == null || fill < fixedFillLevel)
                            {
                                fixedFillLevel = fill;
                                ctFreeFill = ConstraintType.RegionFillFreeDesign;
                            }
                        }
                    }

                    // Tolerance used both for treating the two bounds as equal and for the clash
                    // test.
                    const double EPSILON = 1e-8;
                    // Equal minimum and maximum leave no choice, so the pixel is pinned instead of
                    // getting a column.
                    if (fixedDepth != null && fixedFillLevel != null &&
                        OptimisationHub.NearlyEqual(fixedDepth.Value, fixedFillLevel.Value, EPSILON))
                    {
                        // FixedPixels is created here when absent, with the field's size and pixel
                        // sizes; this is the change handed back through ref limits.
                        if (limits.FixedPixels == null)
                            limits.FixedPixels = Field.MakeFlatField(field.Rows, field.Cols, null, field.PixelSizeX,
                                field.PixelSizeY, field.NullValue);

                        // Stored as an absolute elevation: e.g. ground 10.4 with change -0.4 is
                        // pinned at 10.0. The later passes read it from limits.FixedPixels.
                        limits.FixedPixels[r, c] = field.Elevations[r, c] + fixedDepth;
                        continue;
                    }

                    // Lifted comparison, so it is false when either bound is null. E.g. a minimum
                    // of 0.3 and a maximum of 0.1 throws, carrying both rules that set them.
                    if (fixedDepth > fixedFillLevel + EPSILON)
                        throw new ConstraintClashException(
                            String.Format("Overlapping cut/fill bounds at [{0},{1}]", r, c),
                            ctFreeCut | ctFreeFill);

                    // Only need fill
                    if (fixedDepth != null && fixedDepth >= 0)
                    {
                        // A minimum change of 0 or more means the pixel can only be raised, so one
                        // fill column bounded by [fixedDepth, fixedFillLevel] is enough.
                        NoFillCellVars++;
                        usedVars.Add((OmniVarType.Fill, r, c));
                        varNo++;
                        usedVars2D[r, c].Item2 = varNo;
                        lowerBounds.Add(fixedDepth);
                        upperBounds.Add(fixedFillLevel);
                        continue;
                    }

                    // Only need cut
                    if (fixedFillLevel != null && fixedFillLevel <= 0)
                    {
                        // A maximum change of 0 or less means the pixel can only be lowered, so
                        // one cut column with negated bounds is used. E.g. a change between -0.5
                        // and -0.2 gives cut in [0.2, 0.5].
                        NoCutCellVars++;
                        usedVars.Add((OmniVarType.Cut, r, c));
                        varNo++;
                        usedVars2D[r, c].Item1 = varNo;
                        lowerBounds.Add(-fixedFillLevel);
                        upperBounds.Add(-fixedDepth);
                        continue;
                    }

                    // Could need either, ie 2 vars for this pixel
                    NoCutCellVars++;
                    // Otherwise the pixel gets both columns. Their lower bounds stay at 0, and
                    // negating a null leaves the upper bound unset. E.g. a change between -0.4 and
                    // 0.6 gives cut ≤ 0.4 and fill ≤ 0.6.
                    NoFillCellVars++;
                    usedVars.Add((OmniVarType.Cut, r, c));
                    usedVars.Add((OmniVarType.Fill, r, c));
                    // The cut column is numbered first, matching the order of the two usedVars
                    // entries just added.
                    varNo++;
                    usedVars2D[r, c].Item1 = varNo;
                    varNo++;
                    usedVars2D[r, c].Item2 = varNo;
                    lowerBounds.Add(null);
                    lowerBounds.Add(null);
                    upperBounds.Add(-fixedDepth);
                    upperBounds.Add(fixedFillLevel);
                }
            }

            // No of constraints....
            int noCon = 1;
            // Row count for make_lp: the volume balance row, plus one row each for the total cut
            // and total fill caps. Each counting pass below must give exactly the number of rows
            // its matching build pass writes.
            noCon += (limits.CutTotalP ? 1 : 0);
            noCon += (limits.FillTotalP ? 1 : 0);

            // Counting pass for vertical neighbour pairs (r, r+1). It uses the same test as the
            // build pass, so the two totals agree.
            int noSC = 0;
            if (limits.AnyDirSlopeLims)
            {
                for (int r = 0; r < field.Rows - 1; r++)
                {
                    setProgress(0.05 + 0.025 * r / field.Rows);

                    for (int c = 0; c < field.Cols; c++)
                    {
                        double? v0 = field[r, c];
                        double? v1 = field[r + 1, c];
                        double? fixedV0 = limits.FixedPixels?[r, c];
                        double? fixedV1 = limits.FixedPixels?[r + 1, c];

                        bool notFixedv0 = fixedV0 == null;
                        bool notFixedv1 = fixedV1 == null;

                        foreach (var regionLimits in limits.RegionLims)
                        {
                            // A pair gets one row, from the first matching region, when both cells
                            // have data and at least one is free to change. A lower slope limit is
                            // ignored in gilgai-busting regions.
                            if ((regionLimits.DirSlopeLowerP && !regionLimits.GilgaiBusterP ||
                                 regionLimits.DirSlopeUpperP) &&
                                (regionLimits.Region == null || regionLimits.Region(r, c)) &&
                                v0 != null && v1 != null && (notFixedv0 || notFixedv1))
                            {
                                noSC++;
                                break;
                            }
                        }
                    }
                }

                noCon += noSC;
            }

            // Same count for horizontal pairs (c, c+1).
            int noSD = 0;
            if (limits.AnyCrossSlopeLims)
            {
                for (int r = 0; r < field.Rows; r++)
                {
                    setProgress(0.075 + 0.025 * r / field.Rows);

                    for (int c = 0; c < field.Cols - 1; c++)
                    {
                        double? v0 = field[r, c];
                        double? v1 = field[r, c + 1];
                        double? fixedV0 = limits.FixedPixels?[r, c];
                        double? fixedV1 = limits.FixedPixels?[r, c + 1];

                        bool notFixedv0 = fixedV0 == null;
                        bool notFixedv1 = fixedV1 == null;

                        foreach (var regionLimits in limits.RegionLims)
                        {
                            if ((regionLimits.CrossSlopeLowerP && !regionLimits.GilgaiBusterP ||
                                 regionLimits.CrossSlopeUpperP) &&
                                (regionLimits.Region == null || regionLimits.Region(r, c)) &&
                                v0 != null && v1 != null && (notFixedv0 || notFixedv1))
                            {
                                noSD++;
                                break;
                            }
                        }
                    }
                }

                noCon += noSD;
            }

            // Curvature rows for each vertical triple centred on r, so the first and last rows of
            // the grid are skipped.
            int noDRCC = 0;
            if (limits.DirRateUpperP)
            {
                for (int r = 1; r < field.Rows - 1; r++)
                {
                    setProgress(0.1 + 0.025 * r / field.Rows);

                    for (int c = 0; c < field.Cols; c++)
                    {
                        double? left = field[r - 1, c];
                        double? centre = field[r, c];
                        double? right = field[r + 1, c];
                        double? fixedLeft = limits.FixedPixels?[r - 1, c];
                        double? fixedCentre = limits.FixedPixels?[r, c];
                        double? fixedRight = limits.FixedPixels?[r + 1, c];

                        bool notFixedLeft = fixedLeft == null;
                        bool notFixedCentre = fixedCentre == null;
                        bool notFixedRight = fixedRight == null;

                        // True when at least two of the three cells are unpinned.
                        bool someChangeable = notFixedLeft && notFixedCentre ||
                                              notFixedLeft && notFixedRight ||
                                              notFixedCentre && notFixedRight;

                        if (left != null && centre != null && right != null && someChangeable)
                            noDRCC++;
                    }
                }

                noCon += noDRCC;
            }

            // Same count for horizontal triples centred on c.
            int noCRCC = 0;
            if (limits.CrossRateUpperP)
            {
                for (int r = 0; r < field.Rows; r++)
                {
                    setProgress(0.125 + 0.025 * r / field.Rows);

                    for (int c = 1; c < field.Cols - 1; c++)
                    {
                        double? left = field[r, c - 1];
                        double? centre = field[r, c];
                        double? right = field[r, c + 1];
                        double? fixedLeft = limits.FixedPixels?[r, c - 1];
                        double? fixedCentre = limits.FixedPixels?[r, c];
                        double? fixedRight = limits.FixedPixels?[r, c + 1];

                        bool notFixedLeft = fixedLeft == null;
                        bool notFixedCentre = fixedCentre == null;
                        bool notFixedRight = fixedRight == null;

                        bool someChangeable = notFixedLeft && notFixedCentre ||
                                              notFixedLeft && notFixedRight ||
                                              notFixedCentre && notFixedRight;

                        if (left != null && centre != null && right != null && someChangeable)
                            noCRCC++;
                    }
                }

                noCon += noCRCC;
            }

            // Gilgai cells must be interior, unpinned and have all four neighbours present. Each
            // one needs five rows and four new switch columns.
            int noBP = 0;
            if (limits.AnyBusting)
            {
                for (int r = 1; r < field.Rows - 1; r++)
                {
                    setProgress(0.15 + 0.025 * r / field.Rows);

                    for (int c = 1; c < field.Cols - 1; c++)
                    {
                        double? v0 = field[r, c - 1];
                        double? v1 = field[r - 1, c];
                        double? v2 = field[r, c];
                        double? v3 = field[r + 1, c];
                        double? v4 = field[r, c + 1];
                        double? fixedV0 = limits.FixedPixels?[r, c];


                        // Unlike the slope passes, only the centre cell must be unpinned; its
                        // neighbours may be pinned.
                        if (v0 == null || v1 == null || v2 == null || v4 == null || v3 == null || fixedV0 != null)
                            continue;

                        foreach (var regionLimits in limits.RegionLims)
                        {
                            if (regionLimits.GilgaiBusterP &&
                                (regionLimits.Region == null || regionLimits.Region(r, c)))
                            {
                                // The five rows are one that makes the switches sum to 1, plus one
                                // per neighbour.
                                noBP += 5;
                                // Tuple elements are evaluated left to right, so d1Vu, d1Vo, d2Vu
                                // and d2Vo get consecutive column numbers in the same order as the
                                // four usedVars entries.
                                busterVars[r, c] = (++varNo, ++varNo, ++varNo, ++varNo);

                                usedVars.Add((OmniVarType.Max, r, c));
                                usedVars.Add((OmniVarType.DirChangeUp, r, c));
                                usedVars.Add((OmniVarType.DirChangeDown, r, c));
                                usedVars.Add((OmniVarType.Fixed, r, c));

                                // Switch columns keep the default bounds of 0 to infinity.
                                lowerBounds.Add(null);
                                upperBounds.Add(null);
                                lowerBounds.Add(null);
                                upperBounds.Add(null);
                                lowerBounds.Add(null);
                                upperBounds.Add(null);
                                lowerBounds.Add(null);
                                upperBounds.Add(null);

                                break;
                            }
                        }
                    }
                }

                noCon += noBP;
            }

            // Assigns colNoLim in passing; a zero handle means lp_solve could not allocate the
            // model.
            lp = make_lp(noCon, colNoLim = varNo);
            if (lp == IntPtr.Zero)
                throw new OutOfMemoryException("Cannot create LPSolve model");
            minim = lp;

            // Math.Max of two constants always gives 1e-5, which becomes the integer tolerance.
            set_epsint(lp, Math.Max(1e-5, 1e-10));
            // The remaining solver settings come from the limits and are cast straight to
            // lp_solve's enums, so their numeric values must follow lp_solve's numbering.
            set_bb_depthlimit(lp, limits.DepthLimit);
            set_bb_floorfirst(lp, (lpsolve_branch) limits.LPSolveBranchChoice);
            set_bb_rule(lp, (lpsolve_BBstrategies) limits.LPSolveBranchBoundRule);
            set_pivoting(lp, (lpsolve_piv_rules) limits.LPSolvePivot);
            set_simplextype(lp, (lpsolve_simplextypes) limits.LPSolveSimplex);
            set_anti_degen(lp, (lpsolve_anti_degen) limits.LPSolveAntiDegen);
            set_scaling(lp, (lpsolve_scales) limits.LPSolveScaling);
            // The 1 selects lp_solve's absolute MIP gap.
            set_mip_gap(lp, 1, limits.LPMIPGap);

            // N cell variables and their volumes
            double[] row = new double[colNoLim + 1];
            for (int c = 0; c < colNoLim; c++)
            {
                // Bound and column setup covers 17.5% to 22.5% of progress.
                setProgress(0.175 + 0.05 * c / colNoLim);

                if (lowerBounds[c] != null)
                    set_lowbo(lp, c + 1, lowerBounds[c].Value);
                if (upperBounds[c] != null)
                    set_upbo(lp, c + 1, upperBounds[c].Value);

                // In the balance row each cut column gets +1 and each fill column gets
                // -CutFillRatio. Switch columns get 0 but are named from their type initial, row
                // and column.
                if (usedVars[c].Item1 == OmniVarType.Cut)
                    row[c + 1] = 1;
                else if (usedVars[c].Item1 == OmniVarType.Fill)
                    row[c + 1] = -limits.CutFillRatio;
                else
                    set_col_name(lp, c + 1,
                        $"{OptimisationHub.VarInitial(usedVars[c].Item1)}{usedVars[c].Item2}{usedVars[c].Item3}");
            }

            // The bound lists are not needed after this point.
            lowerBounds = null;
            upperBounds = null;

            // 1st constraint
            set_add_rowmode(lp, 1);

            // objective function
            double[] objFn = new double[colNoLim + 1];
            // The objective is the sum of the cut columns, which lp_solve minimises by default.
            for (int c = 0; c < colNoLim; c++)
                if (usedVars[c].Item1 == OmniVarType.Cut)
                    objFn[c + 1] = 1;

            set_obj_fn(lp, objFn);

            objFn = null; // don't need it anymore

            // Row 1 is the balance: cut - CutFillRatio·fill = CutFillRatio·(ExportCutM -
            // ImportFillM). E.g. ratio 1.2, export 50 and import 0 require cut - 1.2·fill = 60.
            rowNo = 0;
            set_row(lp, ++rowNo, row);
            set_constr_type(lp, rowNo, lpsolve_constr_types.EQ);
            set_rh(lp, rowNo, limits.CutFillRatio * (limits.ExportCutM - limits.ImportFillM));

            // Caps the sum of the cut columns at CutTotalUpperM.
            if (limits.CutTotalP)
            {
                row = new double[colNoLim + 1];
                for (int c = 1; c <= colNoLim; c++)
                    if (usedVars[c - 1].Item1 == OmniVarType.Cut)
                        row[c] = 1;

                set_row(lp, ++rowNo, row);
                set_constr_type(lp, rowNo, lpsolve_constr_types.LE);
                set_rh(lp, rowNo, limits.CutTotalUpperM);
            }

            // Caps the sum of the fill columns at FillTotalUpperM.
            if (limits.FillTotalP)
            {
                row = new double[colNoLim + 1];
                for (int c = 1; c <= colNoLim; c++)
                    if (usedVars[c - 1].Item1 == OmniVarType.Fill)
                        row[c] = 1;

                set_row(lp, ++rowNo, row);
                set_constr_type(lp, rowNo, lpsolve_constr_types.LE);
                set_rh(lp, rowNo, limits.FillTotalUpperM);
            }

            // Direction slope constraints
            count = 0;
            // Six slots, the most terms any row here needs (the curvature rows).
            coeffs = new double[6];
            cols = new int[6];
            // A pixel's height change is fill minus cut, so cut0 - fill0 - cut1 + fill1 equals
            // hdiff plus (new height at r+1 minus new height at r); every slope row below relies
            // on this identity.
            if (limits.AnyDirSlopeLims)
            {
                for (int r = 0; r < field.Rows - 1; r++)
                {
                    setProgress(0.225 + 0.125 * r / field.Rows);

                    for (int c = 0; c < field.Cols; c++)
                    {
                        double? v0 = field[r, c];
                        double? v1 = field[r + 1, c];
                        double? fixedV0 = limits.FixedPixels?[r, c];
                        double? fixedV1 = limits.FixedPixels?[r + 1, c];

                        foreach (var regionLimits in limits.RegionLims)
                        {
                            if ((regionLimits.DirSlopeLowerP && !regionLimits.GilgaiBusterP ||
                                 regionLimits.DirSlopeUpperP) &&
                                (regionLimits.Region == null || regionLimits.Region(r, c)) &&
                                v0 != null && v1 != null && (fixedV0 == null || fixedV1 == null))
                            {
                                (int cut0, int fill0) = usedVars2D[r, c];
                                (int cut1, int fill1) = usedVars2D[r + 1, c];

                                // Difference of the current heights, using the pinned elevation
                                // where a cell is pinned; that cell's columns are 0, so its terms
                                // are dropped.
                                double hdiff = (fixedV0 ?? v0).Value - (fixedV1 ?? v1).Value;

                                count = 0;
                                addCoeff(cut0, 1);
                                addCoeff(fill0, -1);
                                addCoeff(cut1, -1);
                                addCoeff(fill1, 1);

                                // Lower limit: the new height at r+1 minus the new height at r
                                // must be at least DirSlopeLowerM, and an upper band is added when
                                // both limits are set. E.g. hdiff 0.2 with lower 0.01 gives a row
                                // ≥ 0.21.
                                if (regionLimits.DirSlopeLowerP && !regionLimits.GilgaiBusterP)
                                {
                                    addRow(lpsolve_constr_types.GE, hdiff + regionLimits.DirSlopeLowerM);
                                    // With no upper limit the row is complete, so the loop over
                                    // regions ends here.
                                    if (!regionLimits.DirSlopeUpperP)
                                        break;

                                    addRange(regionLimits.DirSlopeUpperM - regionLimits.DirSlopeLowerM);
                                }
                                else if (regionLimits.DirSlopeUpperP)
                                {
                                    // In a gilgai-busting region the upper limit is two-sided,
                                    // keeping the new height difference within ±DirSlopeUpperM; in
                                    // other regions only the new height at r+1 minus the new
                                    // height at r ≤ DirSlopeUpperM is imposed.
                                    if (regionLimits.GilgaiBusterP)
                                    {
                                        addRow(lpsolve_constr_types.GE, hdiff - regionLimits.DirSlopeUpperM);
                                        addRange(regionLimits.DirSlopeUpperM + regionLimits.DirSlopeUpperM);
                                    }
                                    else
                                        addRow(lpsolve_constr_types.LE, hdiff + regionLimits.DirSlopeUpperM);
                                }

                                // Only the first matching region writes a row for this pair, as in
                                // the counting pass.
                                break;
                            }
                        }
                    }
                }
            }

            // Cross slope constraints
            if (limits.AnyCrossSlopeLims)
            {
                // Same rows for horizontal pairs (new height at c+1 minus new height at c), using
                // the cross-slope limits.
                for (int r = 0; r < field.Rows; r++)
                {
                    setProgress(0.35 + 0.125 * r / field.Rows);

                    for (int c = 0; c < field.Cols - 1; c++)
                    {
                        double? v0 = field[r, c];
                        double? v1 = field[r, c + 1];
                        double? fixedV0 = limits.FixedPixels?[r, c];
                        double? fixedV1 = limits.FixedPixels?[r, c + 1];

                        foreach (var regionLimits in limits.RegionLims)
                        {
                            if ((regionLimits.CrossSlopeLowerP && !regionLimits.GilgaiBusterP ||
                                 regionLimits.CrossSlopeUpperP) &&
                                (regionLimits.Region == null || regionLimits.Region(r, c)) &&
                                v0 != null && v1 != null && (fixedV0 == null || fixedV1 == null))
                            {
                                (int cut0, int fill0) = usedVars2D[r, c];
                                (int cut1, int fill1) = usedVars2D[r, c + 1];

                                double hdiff = (fixedV0 ?? v0).Value - (fixedV1 ?? v1).Value;

                                count = 0;
                                addCoeff(cut0, 1);
                                addCoeff(fill0, -1);
                                addCoeff(cut1, -1);
                                addCoeff(fill1, 1);

                                if (regionLimits.CrossSlopeLowerP && !regionLimits.GilgaiBusterP)
                                {
                                    addRow(lpsolve_constr_types.GE, hdiff + regionLimits.CrossSlopeLowerM);
                                    if (!regionLimits.CrossSlopeUpperP)
                                        break;

                                    addRange(regionLimits.CrossSlopeUpperM - regionLimits.CrossSlopeLowerM);
                                }
                                else if (regionLimits.CrossSlopeUpperP)
                                {
                                    if (regionLimits.GilgaiBusterP)
                                    {
                                        addRow(lpsolve_constr_types.GE, hdiff - regionLimits.CrossSlopeUpperM);
                                        addRange(regionLimits.CrossSlopeUpperM + regionLimits.CrossSlopeUpperM);
                                    }
                                    else
                                    {
                                        addRow(lpsolve_constr_types.LE, hdiff + regionLimits.CrossSlopeUpperM);
                                    }
                                }

                                break;
                            }
                        }
                    }
                }
            }


            // Direction change rate constraints
            if (limits.DirRateUpperP)
            {
                for (int r = 1; r < field.Rows - 1; r++)
                {
                    setProgress(0.475 + 0.125 * r / field.Rows);

                    for (int c = 0; c < field.Cols; c++)
                    {
                        double? left = field[r - 1, c];
                        double? centre = field[r, c];
                        double? right = field[r + 1, c];
                        double? fixedLeft = limits.FixedPixels?[r - 1, c];
                        double? fixedCentre = limits.FixedPixels?[r, c];
                        double? fixedRight = limits.FixedPixels?[r + 1, c];

                        // The build passes apply the same tests as the counting passes, so rowNo
                        // ends exactly at noCon.
                        bool someChangeable = fixedLeft == null && fixedCentre == null ||
                                              fixedLeft == null && fixedRight == null ||
                                              fixedCentre == null && fixedRight == null;

                        if (left != null && centre != null && right != null && someChangeable)
                        {
                            (int cut0, int fill0) = usedVars2D[r - 1, c];
                            (int cut1, int fill1) = usedVars2D[r, c];
                            (int cut2, int fill2) = usedVars2D[r + 1, c];

                            count = 0;
                            // The terms give change(r-1) - 2·change(r) + change(r+1). With grad =
                            // -L + 2C - R from the current heights, the row keeps the new second
                            // difference L' - 2C' + R' within ±DirRateUpperM. E.g. heights 10,
                            // 10.5 and 10.8 give grad 0.2, and a limit of 0.1 confines the new
                            // second difference to [-0.1, 0.1].
                            addCoeff(cut0, -1);
                            addCoeff(fill0, 1);
                            addCoeff(cut1, 2);
                            addCoeff(fill1, -2);
                            addCoeff(cut2, -1);
                            addCoeff(fill2, 1);
                            double grad = (-(fixedLeft ?? left).Value + 2 * (fixedCentre ?? centre).Value -
                                           (fixedRight ?? right).Value);
                            // A pinned cell contributes its pinned elevation to grad and no
                            // column.
                            addRow(lpsolve_constr_types.GE, grad - limits.DirRateUpperM);
                            addRange(limits.DirRateUpperM + limits.DirRateUpperM);
                        }
                    }
                }
            }

            // crosswise direction change rate constraints
            if (limits.CrossRateUpperP)
            {
                // Horizontal-triple version, bounded by CrossRateUpperM.
                for (int r = 0; r < field.Rows; r++)
                {
                    setProgress(0.60 + 0.125 * r / field.Rows);

                    for (int c = 1; c < field.Cols - 1; c++)
                    {
                        double? left = field[r, c - 1];
                        double? centre = field[r, c];
                        double? right = field[r, c + 1];
                        double? fixedLeft = limits.FixedPixels?[r, c - 1];
                        double? fixedCentre = limits.FixedPixels?[r, c];
                        double? fixedRight = limits.FixedPixels?[r, c + 1];

                        bool someChangeable = fixedLeft == null && fixedCentre == null ||
                                              fixedLeft == null && fixedRight == null ||
                                              fixedCentre == null && fixedRight == null;

                        if (left != null && centre != null && right != null && someChangeable)
                        {
                            (int cut0, int fill0) = usedVars2D[r, c - 1];
                            (int cut1, int fill1) = usedVars2D[r, c];
                            (int cut2, int fill2) = usedVars2D[r, c + 1];

                            count = 0;
                            addCoeff(cut0, -1);
                            addCoeff(fill0, 1);
                            addCoeff(cut1, 2);
                            addCoeff(fill1, -2);
                            addCoeff(cut2, -1);
                            addCoeff(fill2, 1);
                            double grad = (-(fixedLeft ?? left).Value + 2 * (fixedCentre ?? centre).Value -
                                           (fixedRight ?? right).Value);
                            addRow(lpsolve_constr_types.GE, grad - limits.CrossRateUpperM);
                            addRange(limits.CrossRateUpperM + limits.CrossRateUpperM);
                        }
                    }
                }
            }

            // Points that don't bust gilgai banks
            cols4 = new int[4];
            // Each unpinned interior cell in a busting region gets four 0-to-1 switches, one per
            // neighbour. Exactly one switch ends up at 1, and that neighbour's row then requires
            // the cell to stand at least the region's lower slope limit above it.
            if (limits.AnyBusting)
            {
                for (int r = 1; r < field.Rows - 1; r++)
                {
                    setProgress(0.725 + 0.275 * r / field.Rows);

                    for (int c = 1; c < field.Cols - 1; c++)
                    {
                        double? left = field[r, c - 1];
                        double? above = field[r - 1, c];
                        double? here = field[r, c];
                        double? below = field[r + 1, c];
                        double? right = field[r, c + 1];
                        double? fixedLeft = limits.FixedPixels?[r, c - 1];
                        double? fixedAbove = limits.FixedPixels?[r - 1, c];
                        double? fixedBelow = limits.FixedPixels?[r + 1, c];
                        double? fixedRight = limits.FixedPixels?[r, c + 1];
                        // Pinned centre cells were not counted and have no switches, so they are
                        // skipped here as well.
                        bool isUnchangable = limits.FixedPixels?[r, c] != null;


                        if (left == null || above == null || here == null || right == null || below == null ||
                            isUnchangable)
                            continue;

                        foreach (var regionLimits in limits.RegionLims)
                        {
                            if (regionLimits.GilgaiBusterP &&
                                (regionLimits.Region == null || regionLimits.Region(r, c)))
                            {
                                (int cut0, int fill0) = usedVars2D[r, c - 1];
                                (int cut1, int fill1) = usedVars2D[r - 1, c];
                                (int cut2, int fill2) = usedVars2D[r, c];
                                (int cut3, int fill3) = usedVars2D[r + 1, c];
                                (int cut4, int fill4) = usedVars2D[r, c + 1];

                                (int d1Vu, int d1Vo, int d2Vu, int d2Vo) = busterVars[r, c];

                                // Switch row: d1Vu + d1Vo + d2Vu + d2Vo = 1, with the coefficients
                                // in coeffs[0..3] and the columns in cols4.
                                count = 0;
                                additionalCoeff(d1Vu, 1);
                                additionalCoeff(d1Vo, 1);
                                additionalCoeff(d2Vu, 1);
                                additionalCoeff(d2Vo, 1);

                                string SOSvname = "";
                                // Array.Sort(keys, items) reorders cols4 by the keys. Without
                                // hints the keys are the cell's column and row and the grid sizes:
                                // e.g. c=5, r=2 on 10 rows by 8 columns gives keys {5,2,8,10}, so
                                // the order is above, left, right, below.
                                if (drainageHints == null)
                                {
                                    Array.Sort(new[] {c, r, field.Cols, field.Rows}, cols4);
                                }
                                else
                                {
                                    Array.Sort(prioritiseDirsFrom(drainageHints[r, c]), cols4);
                                }

                                // An SOS of type 1 over the four switches allows at most one
                                // non-zero value, and with the sum-to-1 row that value is 1. The
                                // priority is 1 plus the distance to the farthest grid edge: e.g.
                                // r=2, c=5 on 10 by 8 gives 1+7 = 8.
                                add_SOS(lp, SOSvname, 1,
                                    1 + Math.Max(r, Math.Max(c, Math.Max(field.Rows - r - 1, field.Cols - c - 1))),
                                    4, cols4, null);
                                addRow4(lpsolve_constr_types.EQ, 1);

                                // Left-neighbour row: change(left) - change(here) + 10·d1Vu ≤ 10 +
                                // here - left - CrossSlopeLowerM, i.e. here' - left' ≥
                                // CrossSlopeLowerM - 10·(1 - d1Vu). When d1Vu is 1 the bound holds
                                // in full; when it is 0 the bound is loosened by 10.
                                count = 0;
                                addCoeff(cut2, 1);
                                addCoeff(fill2, -1);
                                addCoeff(cut0, -1);
                                addCoeff(fill0, 1);
                                addCoeff(d1Vu, 10); // Note - there's no *real* reason for this being 10
                                // here.Value is the cell's ground height, since pinned centres
                                // were skipped; neighbours use their pinned elevation when they
                                // have one.
                                addRow(lpsolve_constr_types.LE,
                                    10 + here.Value - (fixedLeft ?? left).Value - regionLimits.CrossSlopeLowerM);
                                // Above-neighbour row, using DirSlopeLowerM and d1Vo.
                                count = 0;
                                addCoeff(cut2, 1);
                                addCoeff(fill2, -1);
                                addCoeff(cut1, -1);
                                addCoeff(fill1, 1);
                                addCoeff(d1Vo, 10);
                                addRow(lpsolve_constr_types.LE,
                                    10 + here.Value - (fixedAbove ?? above).Value - regionLimits.DirSlopeLowerM);
                                // Right-neighbour row, using CrossSlopeLowerM and d2Vu.
                                count = 0;
                                addCoeff(cut2, 1);
                                addCoeff(fill2, -1);
                                addCoeff(cut4, -1);
                                addCoeff(fill4, 1);
                                addCoeff(d2Vu, 10);
                                addRow(lpsolve_constr_types.LE,
                                    10 + here.Value - (fixedRight ?? right).Value - regionLimits.CrossSlopeLowerM);
                                // Below-neighbour row, using DirSlopeLowerM and d2Vo.
                                count = 0;
                                addCoeff(cut2, 1);
                                addCoeff(fill2, -1);
                                addCoeff(cut3, -1);
                                addCoeff(fill3, 1);
                                addCoeff(d2Vo, 10);
                                addRow(lpsolve_constr_types.LE,
                                    10 + here.Value - (fixedBelow ?? below).Value - regionLimits.DirSlopeLowerM);
                                break;
                            }
                        }
                    }
                }
            }

            // Leaves add-row mode once every row has been written.
            set_add_rowmode(lp, 0);

            // Reports 100 so the setup bar completes before solving starts.
            setProgress(1.0);
            // The caller owns lp and must free it with delete_lp.
            return (lp, usedVars);
        }


        /// <summary>
        /// Lays out which pixels have a cut (C) and/or fill (F) variable,
        /// tab separated, one line per row.
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="cols"></param>
        /// <param name="vars"></param>
        /// <returns></returns>
        private static string layoutVariables(int rows, int cols, (int cutVar, int fillVar)[,] vars)
        {
            // Each cell prints C if it has a cut column, F if it has a fill column, then a tab:
            // e.g. (3,4) gives "CF\t", (0,7) gives "F\t" and (0,0) gives a bare tab.
            var result = new StringBuilder();
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    (int i1, int i2) = vars[r, c];
                    if (i1 > 0)
                        result.Append('C');
                    if (i2 > 0)
                        result.Append('F');
                    result.Append('\t');
                }

                result.AppendLine();
            }

            return result.ToString();
        }

        /// <summary>
        /// Creates an LPSolve model balancing cut and fill along a drain.
        /// </summary>
        /// <param name="elevations"></param>
        /// <param name="limits"></param>
        /// <param name="progressUpdater"></param>
        /// <returns></returns>
        public static IntPtr SetupDrainModel(double[] elevations, ref DrainBalanceLimits limits,
            Func<int, string, bool> progressUpdater)
        {
            // Local to allow the progress updater to cancel
            bool? cancelling = false;
            int prevProgress = -1;
            double[] coeffs = null;
            int count = 0;
            int[] cols = null;
            IntPtr lp;
            int rowNo;

            // Reports progress and handles cancellation the same way as setupModel's helper.
            void setProgress(double progress)
            {
                int intProgress = (int) (progress * 100);
                cancelling =
                    progressUpdater?.Invoke(intProgress != prevProgress ? intProgress : PROGRESS_MODEL * PROGRESS_MODEL - 1,
                        null);
                prevProgress = intProgress;
                if (cancelling == true)
                    throw new OperationCanceledException();
            }

            // Unlike setupModel's version, index 0 is not skipped; every call here passes a real
            // column.
            void addCoeff(int index, double coeff)
            {
                coeffs[count] = coeff;
                cols[count++] = index;
            }

            // Resets count after writing, so successive rows need no manual reset.
            void addRow(lpsolve_constr_types constrType, double rhsValue)
            {
                set_rowex(lp, ++rowNo, count, coeffs, cols);
                set_constr_type(lp, rowNo, constrType);
                set_rh(lp, rowNo, rhsValue);
                count = 0;
            }

            void addRange(double range)
            {
                set_rh_range(lp, rowNo, range);
            }

            // Two columns per point: the new height of point i is taken as elevations[i] + x(2i+1)
            // - x(2i+2), as the start and end rows show.
            int numVars = 2 * elevations.Length;

            // Rows are the balance row, optional start and end rows, and one row per consecutive
            // pair when slope is limited. E.g. 5 points with every limit set give 1+1+1+4 = 7.
            int noCon = 1;
            noCon += (limits.HasAStartLimit ? 1 : 0);
            noCon += (limits.HasAnEndLimit ? 1 : 0);
            noCon += (limits.HasASlopeLimit ? elevations.Length - 1 : 0);

            // A zero handle means the model could not be allocated.
            lp = make_lp(noCon, numVars);
            if (lp == IntPtr.Zero)
                throw new OutOfMemoryException("Cannot create LPSolve model");

            setProgress(0.01);

            minim = lp;

            // 1st constraint
            set_add_rowmode(lp, 1);

            // objective function
            double[] objFn = new double[numVars + 1];
            double[] row = new double[numVars + 1];
            // The objective minimises the lowering columns. The balance row makes the lowered
            // amount equal to CutFillRatio times the raised amount: e.g. with ratio 1.25, raising
            // by 4 across the points must be matched by lowering by 5.
            for (int i = 0; i < elevations.Length; i++)
            {
                objFn[2 * i + 2] = 1;
                row[2 * i + 1] = -limits.CutFillRatio;
                row[2 * i + 2] = 1;
            }

            set_obj_fn(lp, objFn);
            objFn = null; // don't need it anymore

            setProgress(0.02);

            rowNo = 0;
            set_row(lp, ++rowNo, row);
            set_constr_type(lp, rowNo, lpsolve_constr_types.EQ);
            set_rh(lp, rowNo, 0); // i.e. have to move the volume of earth there was originally
            row = null; // don't need anymore

            setProgress(0.03);


            // start constraints
            count = 0;
            // Six-slot buffers, although drain rows use at most four terms.
            coeffs = new double[6];
            cols = new int[6];
            if (limits.HasAStartLimit)
            {
                // Start row: x1 - x2 is the change at the first point.
                addCoeff(1, 1);
                addCoeff(2, -1);
                // Exact height needed
                if (limits.HasBothStartLimits &&
                    limits.MinStartElevationM.Value == limits.MaxStartElevationM.Value)
                {
                    // Equal minimum and maximum become an equality row. Otherwise the row is ≥ the
                    // minimum, ranged up to the maximum when one is set, or ≤ the maximum alone.
                    // E.g. a minimum of 9.8 on ground at 10.0 requires a change ≥ -0.2.
                    double rhs = limits.MinStartElevationM.Value - elevations[0];
                    addRow(lpsolve_constr_types.EQ, rhs);
                }
                else if (limits.MinStartElevationM != null)
                {
                    double rhs = limits.MinStartElevationM.Value - elevations[0];
                    addRow(lpsolve_constr_types.GE, rhs);
                    if (limits.MaxStartElevationM != null)
                        addRange(limits.MaxStartElevationM.Value - limits.MinStartElevationM.Value);
                }
                else
                {
                    double rhs = limits.MaxStartElevationM.Value - elevations[0];
                    addRow(lpsolve_constr_types.LE, rhs);
                }
            }

            setProgress(0.04);

            // end height constraints
            if (limits.HasAnEndLimit)
            {
                // The end row uses the last point's columns, 2n-1 and 2n.
                addCoeff(2 * elevations.Length - 1, 1);
                addCoeff(2 * elevations.Length, -1);
                if (limits.HasBothEndLimits &&
                    limits.MinEndElevationM.Value == limits.MaxEndElevationM.Value)
                {
                    double rhs = limits.MinEndElevationM.Value - elevations[elevations.Length - 1];
                    addRow(lpsolve_constr_types.EQ, rhs);
                }
                else if (limits.MinEndElevationM != null)
                {
                    double rhs = limits.MinEndElevationM.Value - elevations[elevations.Length - 1];
                    addRow(lpsolve_constr_types.GE, rhs);
                    if (limits.MaxEndElevationM != null)
                        addRange(limits.MaxEndElevationM.Value - limits.MinEndElevationM.Value);
                }
                else
                {
                    double rhs = limits.MaxEndElevationM.Value - elevations[elevations.Length - 1];
                    addRow(lpsolve_constr_types.LE, rhs);
                }
            }

            setProgress(0.05);


            // slope constraints
            if (limits.HasASlopeLimit)
            {
                // Row i compares points i-1 and i: change(i-1) - change(i) ≥ elev(i) - elev(i-1) +
                // spacing·MinSlopeFraction, so the new drop from i-1 to i is at least
                // spacing·MinSlopeFraction. E.g. spacing 10 and a minimum of 0.001 require a drop
                // of 0.01; a maximum adds the range spacing·(max - min).
                for (int i = 1; i < elevations.Length; i++)
                {
                    addCoeff(2 * i - 1, 1);
                    addCoeff(2 * i, -1);
                    addCoeff(2 * i + 1, -1);
                    addCoeff(2 * i + 2, 1);
                    double rhs = elevations[i] - elevations[i - 1];
                    if (limits.MinSlopeFraction.HasValue)
                    {
                        rhs += limits.PointSpacingM * limits.MinSlopeFraction.Value;
                        addRow(lpsolve_constr_types.GE, rhs);
                        if (limits.MaxSlopeFraction.HasValue)
                            addRange(limits.PointSpacingM *
                                     (limits.MaxSlopeFraction.Value - limits.MinSlopeFraction.Value));
                    }
                    else
                    {
                        // With only a maximum set, the new drop from i-1 to i is at most
                        // spacing·MaxSlopeFraction.
                        rhs += limits.PointSpacingM * limits.MaxSlopeFraction.Value;
                        addRow(lpsolve_constr_types.LE, rhs);
                    }

                    // The slope rows cover the remaining 95% of progress.
                    setProgress(0.05 + 0.95 * i / elevations.Length);
                }
            }

            set_add_rowmode(lp, 0);
            setProgress(1.0);

            // The caller frees lp with delete_lp.
            return lp;
        }

        /// <summary>
        /// As SetupDrainModel, but creates another model, suitable for optimising
        /// a drain profile.
        /// </summary>
        /// <param name="elevationProfile"></param>
        /// <param name="limits"></param>
        /// <param name="progressUpdater"></param>
        /// <returns></returns>
        public static IntPtr SetupDrainModel2(IEnumerable<Point> elevationProfile,
            ref DrainOptimizerLimits limits, Func<int, string, bool> progressUpdater)
        {
            // Local to allow the progress updater to cancel
            bool? cancelling = false;
            int prevProgress = -1;
            double[] coeffs = null;
            int count = 0;
            int[] cols = null;
            IntPtr lp;
            int rowNo;

            // Same as the other builders' helper, scaled by PROGRESS_MODEL instead of a literal
            // 100.
            void setProgress(double progress)
            {
                int intProgress = (int) (progress * PROGRESS_MODEL);
                cancelling =
                    progressUpdater?.Invoke(
                        intProgress != prevProgress ? intProgress : PROGRESS_MODEL * PROGRESS_MODEL - 1,
                        null);
                prevProgress = intProgress;
                if (cancelling == true)
                    throw new OperationCanceledException();
            }

            void addCoeff(int index, double coeff)
            {
                coeffs[count] = coeff;
                cols[count++] = index;
            }

            void addRow(lpsolve_constr_types constrType, double rhsValue)
            {
                set_rowex(lp, ++rowNo, count, coeffs, cols);
                set_constr_type(lp, rowNo, constrType);
                set_rh(lp, rowNo, rhsValue);
                count = 0;
            }

            void addRange(double range)
            {
                set_rh_range(lp, rowNo, range);
            }

            // Profiles with fewer than two points are refused up front; later steps read
            // upDowns[1].
            if (elevationProfile == null || !elevationProfile.CountIsGreaterOrEqualTo(2))
                throw new ArgumentOutOfRangeException(nameof(elevationProfile));

            // Materialised once so that points can be indexed and the sequence is not enumerated
            // again.
            var upDowns = elevationProfile.ToList();

            // Each point k (counting from 1) gets two columns, a at 2k-1 and b at 2k. The rows
            // below use only u = a - b, and both a and b count in the objective.
            int numVars = 2 * upDowns.Count;

            // One row per consecutive pair when slope is limited and one per interior point when
            // curvature is limited; there is no balance row. E.g. 6 points with both limits give 5
            // + 4 = 9.
            int noCon = (limits.HasASlopeLimit ? upDowns.Count - 1 : 0) +
                        (limits.MaxSlopeChangeRate != null ? upDowns.Count - 2 : 0);

            lp = make_lp(noCon, numVars);
            if (lp == IntPtr.Zero)
                throw new OutOfMemoryException("Cannot create LPSolve model");

            setProgress(0.01);

            minim = lp;

            // Chainages must strictly increase; an equal chainage is refused too, which keeps
            // every spacing positive.
            for (int i = 1; i < upDowns.Count; i++)
                if (upDowns[i].X <= upDowns[i - 1].X)
                    throw new ArgumentOutOfRangeException(nameof(elevationProfile),
                        "The elevation profile's chainages must not decrease.");

            // First constraint
            set_add_rowmode(lp, 1);

            // Objective function
            double minDev = 0;
            // Upper bound for each b column: OptimumDepthM - MinDepthM, clamped at 0. E.g. optimum
            // 1.2 and minimum 0.9 give 0.3. Without MinDepthM the value is not applied.
            double maxDev = limits.OptimumDepthM - (limits.MinDepthM ?? -9999999);
            maxDev = Math.Max(minDev, maxDev);

            double[] objFn = new double[numVars + 1];
            // Every column costs 1, so the objective is the sum of all a and b columns; all
            // columns keep lp_solve's default lower bound of 0.
            for (int iPt = 1; iPt <= upDowns.Count; iPt++)
            {
                objFn[2 * iPt - 1] = 1;
                objFn[2 * iPt] = 1;
                if (limits.MinDepthM != null)
                    set_upbo(lp, 2 * iPt, maxDev);
            }

            set_obj_fn(lp, objFn);


            setProgress(0.02);


            rowNo = 0;

            // slope constraints
            count = 0;
            coeffs = new double[6];
            cols = new int[6];
            if (limits.HasASlopeLimit)
            {
                // Writing w for Y - u, each pair row bounds w[i+1] - w[i]. With a maximum fraction
                // the row is w[i+1] - w[i] ≥ -spacing·MaxSlopeFraction: e.g. spacing 20 and a
                // maximum of 0.01 give ≥ -0.2.
                for (int i = 0; i < upDowns.Count - 1; i++)
                {
                    double spacing = upDowns[i + 1].X - upDowns[i].X;

                    // The variables are the up and down, respectively, at each pt.
                    addCoeff(2 * i + 1, +1);
                    addCoeff(2 * i + 2, -1);
                    addCoeff(2 * i + 3, -1);
                    addCoeff(2 * i + 4, +1);
                    double diff = upDowns[i + 1].Y - upDowns[i].Y;
                    // Both fractions are negated before use; a missing one becomes 0, but it only
                    // enters a row when it is set.
                    double minSlope = -(limits.MinSlopeFraction ?? 0);
                    double maxSlope = -(limits.MaxSlopeFraction ?? 0);

                    if (limits.MaxSlopeFraction != null)
                    {
                        // When a minimum is also set, the row is ranged by spacing times (maxSlope
                        // - minSlope), the gap between the two negated fractions.
                        addRow(lpsolve_constr_types.GE, spacing * maxSlope - diff);
                        if (limits.MinSlopeFraction != null)
                        {
                            addRange(spacing * (maxSlope - minSlope));
                        }
                    }
                    else if (limits.MinSlopeFraction != null)
                    {
                        // With only a minimum set, the row is w[i+1] - w[i] ≤
                        // -spacing·MinSlopeFraction.
                        addRow(lpsolve_constr_types.LE, spacing * minSlope - diff);
                    }

                    setProgress(0.03 + 0.47 * i / upDowns.Count);
                }
            }

            // Slope change rates - not listed in the objective function, but part of the constraint set
            if (limits.MaxSlopeChangeRate is double maxChangeRate)
            {
                // p is the spacing before point i and q the spacing after it. Each row keeps
                // |q·w[i-1] - (p+q)·w[i] + p·w[i+1]| within mult, which bounds the uneven-spacing
                // second derivative of w, 2(p·w[i+1] - (p+q)·w[i] + q·w[i-1])/(p·q·(p+q)), within
                // ±maxChangeRate.
                double previousSpacing = upDowns[1].X - upDowns[0].X;
                for (int i = 1; i < upDowns.Count - 1; i++)
                {
                    double currentSpacing = upDowns[i + 1].X - upDowns[i].X;
                    double dAD = previousSpacing + currentSpacing;
                    double dPC = dAD * upDowns[i].Y;
                    double dBC = currentSpacing * upDowns[i - 1].Y;
                    double dDC = previousSpacing * upDowns[i + 1].Y;

                    // E.g. spacings of 10 and 10 with rate 0.001 give mult 10·10·20·0.001/2 = 1,
                    // so |w[i-1] - 2w[i] + w[i+1]| ≤ 0.1.
                    double mult = previousSpacing * currentSpacing * (dAD) * maxChangeRate /
                                  2.0;

                    addCoeff(2 * i - 1, -currentSpacing);
                    addCoeff(2 * i + 0, currentSpacing);
                    addCoeff(2 * i + 1, +dAD);
                    addCoeff(2 * i + 2, -dAD);
                    addCoeff(2 * i + 3, -previousSpacing);
                    addCoeff(2 * i + 4, +previousSpacing);
                    // The right-hand side moves the Y terms across so the columns carry only u,
                    // and the range of 2·mult makes the row two-sided around it.
                    addRow(lpsolve_constr_types.GE, dPC - dBC - dDC - mult);
                    addRange(mult + mult);

                    setProgress(0.50 + 0.50 * i / upDowns.Count);
                    // Carries this spacing forward as the next point's p.
                    previousSpacing = currentSpacing;
                }
            }

            set_add_rowmode(lp, 0);


            setProgress(1.0);

            // The caller frees lp with delete_lp.
            return lp;
        }


        /// <summary>
        /// Balances cut and fill along a drain: validates the limits, builds the model with
        /// SetupDrainModel, solves with the same callback scheme as Optimise, and returns
        /// ConstructDrainCutFill's result, or null when lp_solve holds no solution.
        /// </summary>
        public double[] BalanceDrain(double[] elevations, DrainBalanceLimits limits, out bool optimal,
            Func<int, string, bool> progressUpdater)
        {
            _cancelling = false;
            // Status text goes through Translation._ so it appears in the current UI language.
            progressUpdater?.Invoke(0, $"{Translation._("Constructing model...")}");

            // Get out early if we know we can't work
            var limitStatus = limits.Validate();

            if (limitStatus.Count > 0)
                throw new AggregateException($"{Translation._("Limits are not valid")}", limitStatus);


            IntPtr lp = SetupDrainModel(elevations, ref limits, progressUpdater);

            // message callback to allow branch & bound message
            lpsolve_msgmask msgmsk = lpsolve_msgmask.MSG_LPFEASIBLE;
            // Only LP-feasible events are requested here, unlike Optimise, which also asks for MIP
            // messages.
            _messageCallback = new msgfunc((lps, userhandle, message) =>
            {
                if ((message & lpsolve_msgmask.MSG_LPFEASIBLE) > 0)
                {
                    double info = get_working_objective(lps);
                    progressUpdater?.Invoke(PROGRESS_MODEL * PROGRESS_MODEL - 1,
                        $"{Translation._("Refining... ({0:0.00})", info)}");
                }
            });
            put_msgfunc(lp, _messageCallback, 0, (int) msgmsk);

            // progress callback  to allow user to cancel
            _progressCallback = new ctrlcfunc((lps, userhandle) =>
            {
                // There is no shared iteration offset here; progress comes from this solve's count
                // alone, on the same logarithmic scale.
                long sunkenAndFresh = get_total_iter(lps);
                int progress = (int) (PROGRESS_MODEL * Math.Log(1 + sunkenAndFresh, 1000 * 1000)) %
                               PROGRESS_MODEL;

                bool? cont = progressUpdater?.Invoke(progress, null);
                if (!_cancelling && cont != true)
                    return 0;
                return 1;
            });
            put_abortfunc(lp, _progressCallback, 0);

            // final solution
            lpsolve_return solveResult = lpsolve_return.OPTIMAL;
            // Drain solves leave _sunkIterations untouched.
            solveResult = solve(lp);

            // Detect and throw all errors
            optimal = checkLpSolveResult(solveResult, lp);

            double[] result = null;
            // As in Optimise, an aborted or suboptimal run still returns values if lp_solve kept a
            // solution.
            if (get_solutioncount(lp) > 0)
            {
                double[] allVars = new double[get_Ncolumns(lp)];
                get_variables(lp, allVars);

                result = Field.ConstructDrainCutFill(allVars);
            }

            // Frees the native model before returning.
            delete_lp(lp);
            return result;
        }

        /// <summary>
        /// Optimises a drain by minimising the vertical distance from existingProfile
        /// for a given optimum depth.
        /// </summary>
        /// <param name="existingProfile">The x=chainage, y=elev points in increasing chainage order.</param>
        /// <param name="limits"></param>
        /// <param name="progressUpdater"></param>
        /// <returns></returns>
        public double[] OptimizeDrain(IEnumerable<Point> existingProfile, DrainOptimizerLimits limits,
            out bool isOptimal, Func<int, string, bool> progressUpdater = null)
        {
            // Same flow as BalanceDrain, but with SetupDrainModel2 for the model and
            // ConstructDrainUpLow, which also receives OptimumDepthM, for the result.
            _cancelling = false;
            progressUpdater?.Invoke(0, $"{Translation._("Constructing model...")}");

            // Get out early if we know we can't work
            var limitStatus = limits.Validate();

            if (limitStatus.Count > 0)
                throw new AggregateException($"{Translation._("Limits are not valid")}", limitStatus);


            // limits goes into the builder by ref, but the builder only reads it.
            IntPtr lp = SetupDrainModel2(existingProfile, ref limits, progressUpdater);

            // message callback to allow branch & bound message
            lpsolve_msgmask msgmsk = lpsolve_msgmask.MSG_LPFEASIBLE;
            _messageCallback = new msgfunc((lps, userhandle, message) =>
            {
                if ((message & lpsolve_msgmask.MSG_LPFEASIBLE) > 0)
                {
                    double info = get_working_objective(lps);
                    progressUpdater?.Invoke(PROGRESS_MODEL * PROGRESS_MODEL - 1,
                        $"{Translation._("Refining... ({0:0.00})", info)}");
                }
            });
            put_msgfunc(lp, _messageCallback, 0, (int) msgmsk);

            // progress callback  to allow user to cancel
            _progressCallback = new ctrlcfunc((lps, userhandle) =>
            {
                long sunkenAndFresh = get_total_iter(lps);
                int progress = (int) (PROGRESS_MODEL * Math.Log(1 + sunkenAndFresh, 1000 * 1000)) %
                               PROGRESS_MODEL;

                bool? cont = progressUpdater?.Invoke(progress, null);
                if (!_cancelling && cont != true)
                    return 0;
                return 1;
            });
            put_abortfunc(lp, _progressCallback, 0);

            // final solution
            lpsolve_return solveResult = lpsolve_return.OPTIMAL;
            solveResult = solve(lp);

            // Detect and throw all errors
            isOptimal = checkLpSolveResult(solveResult, lp);

            double[] result = null;
            if (get_solutioncount(lp) > 0)
            {
                double[] allVars = new double[get_Ncolumns(lp)];
                get_variables(lp, allVars);
                // get_variables writes the columns in the order a1, b1, a2, b2 and so on.
                result = Field.ConstructDrainUpLow(allVars, limits.OptimumDepthM);
            }

            delete_lp(lp);
            return result;
        }

        /// <summary>
        /// As below, but frees the model <paramref name="lp"/> before a failed result's exception leaves.
        /// </summary>
        private static bool checkLpSolveResult(lpsolve_return result, IntPtr lp)
        {
            // Frees the native model only on the throwing path; when it returns normally the
            // caller still owns lp and reads the solution from it.
            try
            {
                return checkLpSolveResult(result);
            }
            catch
            {
                delete_lp(lp);
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
        }

        /// <summary>
        /// Throw an exception or return a result correspoding to 'you didn't get an optimal result'
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private static bool checkLpSolveResult(lpsolve_return result)
        {
            // Returns true for OPTIMAL and false for SUBOPTIMAL or USERABORT, so a cancelled run
            // reports a non-optimal result instead of failing; every other status throws.
            switch (result)
            {
                case lpsolve_return.NOBFP:
                    throw new EntryPointNotFoundException($"{Translation._("Model does not have BFP")}");

                case lpsolve_return.NOMEMORY:
                    throw new InsufficientMemoryException($"{Translation._("Couldn't run LP solver.")}");

                case lpsolve_return.NOTRUN:
                    throw new NotImplementedException($"{Translation._("Model was not run.")}");

                case lpsolve_return.OPTIMAL:
                    return true;

                case lpsolve_return.SUBOPTIMAL:
                    return false;

                // Infeasibility is the case the user can resolve by relaxing limits, and the
                // message says so.
                case lpsolve_return.INFEASIBLE:
                    throw new NoValidSolutionException(
                        $"{Translation._("Model is too constrained.")}{Environment.NewLine}{Translation._("Try again with more relaxed limits.")}");

                case lpsolve_return.UNBOUNDED:
                    throw new InvalidModelException(
                        $"{Translation._("Model was unbounded")}{Environment.NewLine}{Translation._("Please send save and details to support.")}");

                case lpsolve_return.DEGENERATE:
                    throw new InvalidModelException(
                        $"{Translation._("Model was degenerate")}{Environment.NewLine}{Translation._("Please send save and details to support.")}");

                case lpsolve_return.NUMFAILURE:
                    throw new InvalidModelException(
                        $"{Translation._("Solver encountered numerical failure")}{Environment.NewLine}{Translation._("Please send save and details to support.")}");

                // Abort requested by the callback, after Cancel or an updater returning true.
                case lpsolve_return.USERABORT:
                    return false;

                // A timeout throws instead of returning whatever solution was found so far.
                case lpsolve_return.TIMEOUT:
                    throw new NotImplementedException(
                        $"{Translation._("Retrieving model after timeout not implemented")}{Environment.NewLine}{Translation._("Please send save and details to support.")}");

                case lpsolve_return.RUNNING:
                    throw new InvalidModelException(
                        $"{Translation._("Model still running.")}{Environment.NewLine}{Translation._("Please send save and details to support.")}");

                case lpsolve_return.PRESOLVED:
                    throw new InvalidModelException(
                        $"{Translation._("Model was only presolved.")}{Environment.NewLine}{Translation._("Please send save and details to support.")}");

                case lpsolve_return.PROCFAIL:
                    throw new InvalidModelException(
                        $"{Translation._("Model procedure fail.")}{Environment.NewLine}{Translation._("Please send save and details to support.")}");

                case lpsolve_return.PROCBREAK:
                    throw new InvalidModelException(
                        $"{Translation._("Model procedure break encountered.")}{Environment.NewLine}{Translation._("Please send save and details to support.")}");

                case lpsolve_return.FEASFOUND:
                    throw new NotImplementedException(
                        $"{Translation._("Internal value returned.")}{Environment.NewLine}{Translation._("Please send save and details to support.")}");

                case lpsolve_return.NOFEASFOUND:
                    throw new NotImplementedException(
                        $"{Translation._("Internal value returned.")}{Environment.NewLine}{Translation._("Please send save and details to support.")}");

                // Any other value of the enum, including an undefined one, ends here.
                default:
                    throw new NotImplementedException(
                        $"{Translation._("Internal value returned.")}{Environment.NewLine}{Translation._("Please send save and details to support.")}");
            }
        }
    }
}
