using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib.HelperCode;
using MapLib;

namespace WelveRix.Models
{
    /// <summary>
    /// The project's auto drains: the drain tree traced from the watersheds, and the drain lines made from it.
    /// </summary>
    public class AutoDrains : NotifyPropertyChanged
    {
        private AutoDrainTree _tree;
        private double _minDrainDistance;

        /// <summary>Raised with the new auto drain lines whenever the tree changes.</summary>
        public event Action<IEnumerable<DrainLine>> DrainsUpdated;

        public AutoDrainTree Tree
        {
            get => _tree;
            set
            {
                if (setValue(ref _tree, value))
                {
                    DrainsUpdated?.Invoke(GetDrainLines(Enumerable.Empty<DrainLine>()).ToList());
                }
            }
        }

        /// <summary>Auto drains shorter than this (metres) are left out.</summary>
        public double MinDrainDistance
        {
            get => _minDrainDistance;
            set => setValue(ref _minDrainDistance, Math.Max(0, value));
        }

        /// <summary>The given (non-auto) drains followed by the auto drains of the tree.</summary>
        public IEnumerable<DrainLine> GetDrainLines(IEnumerable<DrainLine> otherDrains)
        {
            var autoDrains = Tree?.ToSmoothedDrainLines(0).Where(d => d.DrainLength >= MinDrainDistance) ?? Enumerable.Empty<DrainLine>();
            return (otherDrains ?? Enumerable.Empty<DrainLine>()).Concat(autoDrains);
        }

        public string ToStringForActivityLog()
        {
            var count = Tree?.GetLeafNodes().Count() ?? 0;
            return $"Auto drains: {count} branches, minimum drain length {MinDrainDistance.FormatAsChosenLengthUnits()}";
        }
    }
}
