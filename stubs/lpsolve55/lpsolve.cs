// Stand-in for lp_solve 5.5's C# binding (not served): the functions, callbacks and constants the optimiser
// calls, declared from lp_lib.h and handed on by P/Invoke to the native lp_solve 5.5 library ("lpsolve55":
// lpsolve55.dll on Windows, Debian's liblpsolve55.so on Linux; lpsolver loads it and resolves the name).
using System;
using System.Runtime.InteropServices;

namespace LpSolver.lpsolve55
{
    public static class lpsolve
    {
        public enum lpsolve_return
        {
            NOBFP = -3, NOMEMORY = -2, NOTRUN = -1, OPTIMAL = 0, SUBOPTIMAL = 1, INFEASIBLE = 2, UNBOUNDED = 3,
            DEGENERATE = 4, NUMFAILURE = 5, USERABORT = 6, TIMEOUT = 7, RUNNING = 8, PRESOLVED = 9, PROCFAIL = 10,
            PROCBREAK = 11, FEASFOUND = 12, NOFEASFOUND = 13
        }

        public enum lpsolve_constr_types { LE = 1, GE = 2, EQ = 3 }

        [Flags]
        public enum lpsolve_msgmask { MSG_LPFEASIBLE = 8, MSG_MILPFEASIBLE = 128, MSG_MILPBETTER = 512 }

        // The option values below are passed through as the numbers lp_lib.h defines.
        public enum lpsolve_branch { }
        public enum lpsolve_BBstrategies { }
        public enum lpsolve_piv_rules { }
        public enum lpsolve_simplextypes { }
        public enum lpsolve_anti_degen { }
        public enum lpsolve_scales { }

        /// <summary>Abort callback: returns non-zero to stop the solver.</summary>
        public delegate int ctrlcfunc(IntPtr lp, IntPtr userhandle);
        public delegate void msgfunc(IntPtr lp, IntPtr userhandle, lpsolve_msgmask message);

        private const string LpSolveLib = "lpsolve55";

        /// <summary>Setting it makes the model minimise its objective.</summary>
        public static IntPtr minim { set => minimise(value); }

        [DllImport(LpSolveLib)] public static extern IntPtr make_lp(int rows, int columns);
        [DllImport(LpSolveLib)] public static extern void delete_lp(IntPtr lp);
        [DllImport(LpSolveLib)] public static extern lpsolve_return solve(IntPtr lp);
        [DllImport(LpSolveLib, EntryPoint = "set_minim")] private static extern void minimise(IntPtr lp);
        [DllImport(LpSolveLib)] public static extern byte set_obj_fn(IntPtr lp, double[] row);
        [DllImport(LpSolveLib)] public static extern byte set_row(IntPtr lp, int rownr, double[] row);
        [DllImport(LpSolveLib)] public static extern byte set_rowex(IntPtr lp, int rownr, int count, double[] row, int[] colno);
        [DllImport(LpSolveLib)] public static extern byte set_rh(IntPtr lp, int rownr, double value);
        [DllImport(LpSolveLib)] public static extern byte set_rh_range(IntPtr lp, int rownr, double deltavalue);
        [DllImport(LpSolveLib)] public static extern byte set_constr_type(IntPtr lp, int rownr, lpsolve_constr_types con_type);
        [DllImport(LpSolveLib)] public static extern byte set_add_rowmode(IntPtr lp, byte turnon);
        [DllImport(LpSolveLib)] public static extern byte set_lowbo(IntPtr lp, int colnr, double value);
        [DllImport(LpSolveLib)] public static extern byte set_upbo(IntPtr lp, int colnr, double value);
        [DllImport(LpSolveLib)] public static extern byte set_col_name(IntPtr lp, int colnr, string new_name);
        [DllImport(LpSolveLib)] public static extern int add_SOS(IntPtr lp, string name, int sostype, int priority, int count, int[] sosvars, double[] weights);
        [DllImport(LpSolveLib)] public static extern void set_epsint(IntPtr lp, double epsint);
        [DllImport(LpSolveLib)] public static extern void set_bb_depthlimit(IntPtr lp, int bb_maxlevel);
        [DllImport(LpSolveLib)] public static extern void set_bb_floorfirst(IntPtr lp, lpsolve_branch bb_floorfirst);
        [DllImport(LpSolveLib)] public static extern void set_bb_rule(IntPtr lp, lpsolve_BBstrategies bb_rule);
        [DllImport(LpSolveLib)] public static extern void set_pivoting(IntPtr lp, lpsolve_piv_rules piv_rule);
        [DllImport(LpSolveLib)] public static extern void set_simplextype(IntPtr lp, lpsolve_simplextypes simplextype);
        [DllImport(LpSolveLib)] public static extern void set_anti_degen(IntPtr lp, lpsolve_anti_degen anti_degen);
        [DllImport(LpSolveLib)] public static extern void set_scaling(IntPtr lp, lpsolve_scales scalemode);
        [DllImport(LpSolveLib)] public static extern void set_mip_gap(IntPtr lp, byte absolute, double mip_gap);
        [DllImport(LpSolveLib)] public static extern double get_mip_gap(IntPtr lp, byte absolute);
        [DllImport(LpSolveLib)] public static extern int get_Ncolumns(IntPtr lp);
        [DllImport(LpSolveLib)] public static extern byte get_variables(IntPtr lp, [Out] double[] var);
        [DllImport(LpSolveLib)] public static extern int get_solutioncount(IntPtr lp);
        [DllImport(LpSolveLib)] public static extern long get_total_iter(IntPtr lp);
        [DllImport(LpSolveLib)] public static extern double get_working_objective(IntPtr lp);
        [DllImport(LpSolveLib)] public static extern void put_msgfunc(IntPtr lp, msgfunc newmsg, IntPtr msghandle, int mask);
        [DllImport(LpSolveLib)] public static extern void put_abortfunc(IntPtr lp, ctrlcfunc newctrlc, IntPtr ctrlchandle);
    }
}
