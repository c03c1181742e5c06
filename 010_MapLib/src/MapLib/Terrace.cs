/*
 * Holds one terrace: its start distance along its set's start line, the side or sides it runs to,
 * the traced 3D paths on the left and right, and why each side stopped. The 2D projection of each
 * path and that projection's length are computed lazily and cached. Assigning a changed path
 * clears the 2D cache, and clearing the 2D cache clears the cached length, so the next read
 * rebuilds both. GetPath joins or reverses the side paths into one ordered polyline, based on
 * Direction and whether the set runs uphill.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace MapLib
{
    public class Terrace : NotifyPropertyChangedRecursive
    {
        /// <summary>
        /// A public parameterless constructor lets XmlSerializer rebuild terraces when
        /// TerraceCollection.Clone round-trips through XML.
        /// </summary>
        public Terrace()
        {
        }
        public Terrace(double startDistance, Handedness handedness)
            :this()
        {
            this.StartDistance = startDistance;
            this.Direction = handedness;
        }

        private double _startDistance;
        private Handedness _direction;
        public double StartDistance { get => _startDistance; 
            set => this.setValue(ref this._startDistance, value); }

        public Handedness Direction { get => _direction; 
            set => this.setValue(ref this._direction, value); }

        private List<XYZPoint> _pathRight;
        private ReadOnlyCollection<Point> _pathRight2D;
        private double? _pathRight2DLength;

        public List<XYZPoint> PathRight { 
            get => _pathRight; 
            set
            {
                // The update is skipped only when both the old and new lists are non-null and hold
                // equal points in the same order, so the cached projection and length survive. A
                // null on either side always counts as a change.
                if (_pathRight == null || value == null || !_pathRight.SequenceEqual<XYZPoint>(value))
                {
                    // HasRightResults is named as well because its value is derived from this
                    // path.
                    this.setValue(ref this._pathRight, value, nameof(PathRight), nameof(HasRightResults));
                    // Going through the private setter also resets the cached length, so a new
                    // path never reports the old path's length.
                    PathRight2D = null;
                }
            }
        }

        [XmlIgnore]
        public ReadOnlyCollection<Point> PathRight2D
        {
            // On the first read after a reset, this projects each XYZPoint with ToPoint and caches
            // the read-only list through the setter. While PathRight is null, the result is null
            // and nothing is cached, so each read tries again.
            get => _pathRight2D ?? (PathRight2D = PathRight?.Select(p => p.ToPoint()).ToList()?.AsReadOnly()); 
            private set
            {
                this.setValue(ref this._pathRight2D, value);
                this.setValue(ref _pathRight2DLength, null, nameof(this.RightUserDistance));
            }
        }

        [XmlIgnore]
        public double PathRight2DLength
        {
            get 
            { 
                // The length is computed once from the cached 2D path and stored through the
                // public setter. It stays valid until PathRight changes and PathRight2D is reset.
                return _pathRight2DLength ?? (PathRight2DLength = PolyLineUtils.Length(PathRight2D));
            }
            set
            {
                this.setValue(ref _pathRight2DLength, value, nameof(PathRight2DLength), nameof(this.RightUserDistance));
            }
        }

        [XmlIgnore]
        public double LeftUserDistance => this.PathLeft2DLength;
        [XmlIgnore]
        public double RightUserDistance => this.PathRight2DLength;

        private List<XYZPoint> _pathLeft;
        private ReadOnlyCollection<Point> _pathLeft2D;
        private double? _pathLeft2DLength;

        public List<XYZPoint> PathLeft
        {
            get => _pathLeft;
            set
            {
                if (_pathLeft == null || value == null || !_pathLeft.SequenceEqual<XYZPoint>(value))
                {
                    this.setValue(ref this._pathLeft, value, nameof(PathLeft), nameof(HasLeftResults));
                    PathLeft2D = null;
                }
            }
        }

        [XmlIgnore]
        public ReadOnlyCollection<Point> PathLeft2D
        {
            get => _pathLeft2D ?? (PathLeft2D = PathLeft?.Select(p => p.ToPoint()).ToList()?.AsReadOnly());
            private set
            {
                this.setValue(ref this._pathLeft2D, value);
                this.setValue(ref _pathLeft2DLength, null, nameof(this.LeftUserDistance));
            }
        }

        [XmlIgnore]
        public double PathLeft2DLength
        {
            get
            {
                return _pathLeft2DLength ?? (PathLeft2DLength = PolyLineUtils.Length(PathLeft2D));
            }
            set
            {
                this.setValue(ref _pathLeft2DLength, value, nameof(PathLeft2DLength), nameof(this.LeftUserDistance));
            }
        }
        /// <summary>
        /// For CENTERED, the two sides are joined into one line through the start point, using
        /// Skip(1) so that junction appears only once. For example, right [A,R1,R2] and left [A,L1]
        /// give [R2,R1,A,L1] uphill and [L1,A,R1,R2] downhill.
        /// </summary>
        public IReadOnlyList<XYZPoint> GetPath(bool isUphill)
        {
            if (this.Direction == Handedness.CENTERED)
            {
                if (isUphill)
                {
                    var path = this.PathRight.ToList();
                    path.Reverse();
                    path.AddRange(PathLeft.Skip(1));
                    return path;
                }
                else
                {
                    var path = this.PathLeft.ToList();
                    path.Reverse();
                    path.AddRange(PathRight.Skip(1));
                    return path;
                }
            }
            else if (this.Direction == Handedness.LEFT)
            {
                // A one-sided path is reversed only when it has at least two points. The left path
                // comes back as stored when uphill, and the right path comes back as stored when
                // downhill.
                if(isUphill == false && this.HasLeftResults)
                {
                    var path = this.PathLeft.ToList();
                    path.Reverse();
                    return path;
                }
                
                return this.PathLeft;
            }
            else if (this.Direction == Handedness.RIGHT)
            {
                if (isUphill && this.HasRightResults)
                {
                    var path = this.PathRight.ToList();
                    path.Reverse();
                    return path;
                }
                return this.PathRight;
            }

            // Any other Handedness value yields an empty path.
            return new XYZPoint[0];
        }

        [XmlIgnore]
        public bool HasRightResults => this.PathRight?.CountIsGreaterOrEqualTo(2) ?? false;
        [XmlIgnore]
        public bool HasLeftResults => this.PathLeft?.CountIsGreaterOrEqualTo(2) ?? false;

        private ContourStopReason _leftStopReason;
        private ContourStopReason _rightStopReason;

        public ContourStopReason LeftStopReason
        {
            get => this._leftStopReason;
            // RightStopReason follows the same pattern. The short label is named in the
            // notification because it is derived from the reason.
            set => this.setValue(ref _leftStopReason, value, nameof(LeftStopReason), nameof(LeftStopReasonShort));
        }

        [XmlIgnore]
        public string LeftStopReasonShort => TerraceCollection.StopReasonToAbbrev(LeftStopReason);

        public ContourStopReason RightStopReason
        {
            get => this._rightStopReason;
            set => this.setValue(ref _rightStopReason, value, nameof(RightStopReason), nameof(RightStopReasonShort));
        }

        [XmlIgnore]
        public string RightStopReasonShort => TerraceCollection.StopReasonToAbbrev(RightStopReason);
    }
}
