using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommonLib.HelperCode;
using Xunit;

namespace WelveRix.Tests.CommonLibTests
{
    public class DataTests
    {
        [Fact]
        public void StatisticsOfAGridLeaveOutNullCells()
        {
            const double NULL = -9999;
            double[,] grid = { { 1, 2, NULL }, { 3, double.NaN, 4 } };

            var stats = new DataStatistics(grid, NULL);

            Assert.Equal((4, 2, 1.0, 4.0, 3.0), (stats.Count, stats.NullCount, stats.Minimum, stats.Maximum, stats.Range));
            Assert.Equal(2.5, stats.Mean, 9);
            Assert.Equal(Math.Sqrt(1.25), stats.StandardDeviation, 9);

            // one cell changing, as a raster store reports it
            stats.UpdateSingleValue(0, 2, NULL, NULL, 10);
            Assert.Equal((5, 1, 10.0), (stats.Count, stats.NullCount, stats.Maximum));
            Assert.Equal(4, stats.Mean, 9);

            // the slope settings take their significant height difference from the spread
            var settings = new SlopeAndAspectSettings(new DataStatistics(new[] { 0.0, 10.0 }));
            Assert.Equal(0.4, settings.MinimumSignificantHeightDifference, 9);
        }

        [Fact]
        public void CutFillStatisticsAlwaysReachZero()
        {
            var allFill = DataStatistics.ZStatsForCutFill(new DataStatistics(new[] { 0.2, 0.5 }), 0.02);
            Assert.Equal((0.0, 0.5), (allFill.Minimum, allFill.Maximum));

            var both = DataStatistics.ZStatsForCutFill(new DataStatistics(new[] { -0.3, 0.5 }), 0.02);
            Assert.Equal((-0.3, 0.5), (both.Minimum, both.Maximum));
        }

        [Fact]
        public void UndoRedoKeepsEarlierDictionaryStates()
        {
            var history = new UndoRedoHistory<ObservableDictionaryCloneable<string, int>>(3);
            history.Push(new ObservableDictionaryCloneable<string, int> { { "a", 1 } });
            history.CloneAddCurrent();
            history.Current["a"] = 2;
            history.Current.Add("b", 3);

            Assert.True(history.CanUndo);
            var previous = history.Undo();
            Assert.Equal(1, previous["a"]);
            Assert.False(previous.ContainsKey("b"));

            var redone = history.Redo();
            Assert.Equal(3, redone.GetValueIfExist("b"));
            Assert.Equal(0, redone.GetValueIfExist("c"));
            Assert.Throws<ArgumentOutOfRangeException>(() => history.Redo());
        }

        [Fact]
        public void PushAfterUndoDropsOnlyTheRedoSteps()
        {
            var history = new UndoRedoHistory<ObservableDictionaryCloneable<string, int>>(5);
            foreach (var value in new[] { 1, 2, 3 })
                history.Push(new ObservableDictionaryCloneable<string, int> { { "a", value } });
            history.Undo();

            history.Push(new ObservableDictionaryCloneable<string, int> { { "a", 4 } });

            Assert.Equal(3, history.Count);
            Assert.Equal(2, history.Undo()["a"]);
            Assert.Equal(1, history.Undo()["a"]);
        }

        [Fact]
        public void DictionaryTransactionAnnouncesItsChangesOnceAtTheEnd()
        {
            var history = new UndoRedoHistory<ObservableDictionaryCloneable<string, int>>(2);
            history.Push(new ObservableDictionaryCloneable<string, int>());
            var events = new List<UndoRedoHistoryEventArg>();
            history.OnChanged += (current, arg) => events.Add(arg);

            history.Current.BeginTransaction();
            history.Current.Add("a", 1);
            history.Current["a"] = 2;
            history.Current.Remove("a");
            Assert.Empty(events);
            history.Current.EndTransaction();

            Assert.Equal(new[] { UndoRedoHistoryEventArg.CurrentPropertyChanged }, events.Distinct());
            Assert.Throws<InvalidOperationException>(() => history.Current.EndTransaction());
            Assert.Equal(0, history.Current["a"]); // a missing layer reads as empty, as callers test for null
        }

        [Fact]
        public void AnEnumValueWithAliasesIsDescribedByItsOwnName()
        {
            Assert.Equal("Enabled", Permission.Enabled.Description());
            Assert.Equal("Hidden", Permission.Hidden.Description());
            var flags = (global::OptimisationHelpers.ConstraintType.MaxCut | global::OptimisationHelpers.ConstraintType.HeightLB).Description().Split(", ");
            Assert.Equal(flags.Distinct(), flags); // a flag with aliases is named once
        }

        [Fact]
        public void NaturalSortPutsNumbersInOrder()
        {
            var names = new List<string> { "Field 10", "Field 2", "Field", "Field 1", "Area 3" };

            names.Sort(new NaturalSortComparer<string>());
            Assert.Equal(new[] { "Area 3", "Field", "Field 1", "Field 2", "Field 10" }, names);

            names.Sort(new NaturalSortComparer<string>(false));
            Assert.Equal("Field 10", names.First());
        }

        [Fact]
        public void AReleaseIsStableUnlessItIsAPatchOrAPreview()
        {
            Assert.True(InstalledProgramsHelper.isStableVersion(new Version(25, 0, 0), SolroraSoftwareNames.SOLRORADesign1));
            Assert.False(InstalledProgramsHelper.isStableVersion(new Version(25, 1, 0), SolroraSoftwareNames.SOLRORADesign1));
            Assert.False(InstalledProgramsHelper.isStableVersion(new Version(25, 0, 3), SolroraSoftwareNames.SOLRORADesign1));
        }

        [Fact]
        public void ThrottledActionThatFailsLeavesTheThrottleIdle()
        {
            var runs = 0;
            var throttle = new Throttle(1, _ => { runs++; throw new InvalidOperationException(); });
            throttle.Kick();
            for (var i = 0; i < 200 && (runs == 0 || throttle.Active); i++)
                System.Threading.Thread.Sleep(10);
            Assert.Equal(1, runs);
            Assert.False(throttle.Active);
        }

        [Fact]
        public void RecentValuesAreRememberedUpToTheSize()
        {
            var queue = new DictionaryQueue<Point<int>, double?>(2);
            queue.AddKeyAndValue(new Point<int>(1, 1), 5);
            queue.AddKeyAndValue(new Point<int>(1, 1), 7); // the first value of a key stays
            queue.AddKeyAndValue(new Point<int>(2, 1), 6);
            queue.AddKeyAndValue(new Point<int>(3, 1), 8);

            Assert.Null(queue.ReturnValue(new Point<int>(1, 1)));
            Assert.Equal(6, queue.ReturnValue(new Point<int>(2, 1)));
            queue.UpdateSize(1);
            Assert.Null(queue.ReturnValue(new Point<int>(2, 1)));
            Assert.Equal(8, queue.ReturnValue(new Point<int>(3, 1)));
        }
    }
}
