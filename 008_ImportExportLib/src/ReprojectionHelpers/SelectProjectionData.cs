namespace ImportExportLib.ReprojectionHelpers {
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.CompilerServices;

    using CommonLib.HelperCode;

    using global::DotSpatial.Projections;

    using NGettext.Wpf;

    public class SelectProjectionData : INotifyPropertyChanged, ICacheable {
        private GenericCoordinateSystemTypes _coordinateSystemType;

        private LocalProjectionTypes _localProjectionType = LocalProjectionTypes.TranverseMercator;

        private List<CoordinateSystemTypeEnum> _coordinateSystemTypes = new List<CoordinateSystemTypeEnum>() {
                                                                               CoordinateSystemTypeEnum.Geographic,
                                                                               CoordinateSystemTypeEnum.Projected
                                                                           };

        private List<InteropLengthUnits>
            _planarUnitsOptions = new List<InteropLengthUnits>() {
                                      InteropLengthUnits.METER,
                                      InteropLengthUnits.DECIMALFOOT,
                                      InteropLengthUnits.USSURVEYFOOT,
                                      InteropLengthUnits.MILLIMETER,
                                      InteropLengthUnits.CENTIMETER,
                                      InteropLengthUnits.DECIMETER,
                                      InteropLengthUnits.KILOMETER,
                                      InteropLengthUnits.INTL_FOOT_WHIST
                                  };

        private InteropLengthUnits _planarUnits = InteropLengthUnits.METER;

        private List<InteropLengthUnits> _elevationUnitsOptions = new List<InteropLengthUnits>() {
                                                                      InteropLengthUnits.METER,
                                                                      InteropLengthUnits.INTL_FOOT,
                                                                      InteropLengthUnits.MILLIMETER,
                                                                      InteropLengthUnits.CENTIMETER,
                                                                      InteropLengthUnits.DECIMETER,
                                                                      InteropLengthUnits.KILOMETER
                                                                  };

        private InteropLengthUnits _elevatonUnits;

        private List<string> _coordinateSystemCategories = new List<string>();

        private CoordinateSystemTypeEnum _selectedCoordinateSystemType = CoordinateSystemTypeEnum.Geographic;

        private string _selectedCoordinateSystemCategory;

        private List<ProjectionInfo> _projections = new List<ProjectionInfo>();

        private ProjectionInfo _selectedProjection;

        private string _selectedProj4 = string.Empty;

        private double _localBenchmarkLatitude;

        private double _localBenchmarkLongitude;

        private double _localBenchmarkNorthing;

        private double _localBenchmarkEasting;

        private string helperString;

        public SelectProjectionData() {
            CacheUtil.RestoreFromCache(this);

            this.onSelectedCoordinateSystemCategoryChanged();
            this.onSelectedCoordinateSystemTypeChanged();
        }

        public SelectProjectionData(ProjectionInfo selectedProjection)
            : this() {
            this.SelectedProjection = selectedProjection;
        }

        [Cache(GenericCoordinateSystemTypes.NamedSystem, 100000)]
        public GenericCoordinateSystemTypes CoordinateSystemType {
            get {
                return this._coordinateSystemType;
            }

            set {
                if (this._coordinateSystemType == value) {
                    return;
                }

                this._coordinateSystemType = value;
                this.OnCoordinateSystemTypeChanged();
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.CoordinateSystemType)));
            }
        }

        public void OnCoordinateSystemTypeChanged() {
            if (this.CoordinateSystemType == GenericCoordinateSystemTypes.UTM) {
                this.SetProjectionToUtm(-1, "");
            }

            if (this.CoordinateSystemType == GenericCoordinateSystemTypes.LatLon) {
                this.SelectedCoordinateSystemType = CoordinateSystemTypeEnum.Geographic;
                this.SelectedCoordinateSystemCategory =
                    this.CoordinateSystemCategories.FirstOrDefault(c => c == "World");
                this.SelectedProjection = this.Projections.FirstOrDefault(c => c.Name.Contains("WGS 1984"));
            }
        }

        [Cache(LocalProjectionTypes.TranverseMercator)]
        public LocalProjectionTypes LocalProjectionType {
            get {
                return this._localProjectionType;
            }

            set {
                if (this._localProjectionType == value) {
                    return;
                }

                this._localProjectionType = value;

                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.LocalProjectionType)));
            }
        }

        public List<CoordinateSystemTypeEnum> CoordinateSystemTypes {
            get {
                return this._coordinateSystemTypes;
            }

            set {
                if (Equals(this.CoordinateSystemTypes, value)) {
                    return;
                }

                this._coordinateSystemTypes = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.CoordinateSystemTypes)));
            }
        }

        public List<InteropLengthUnits> PlanarUnitsOptions {
            // Projection Unit System
            get {
                return this._planarUnitsOptions;
            }

            set {
                if (Equals(this.PlanarUnitsOptions, value)) {
                    return;
                }

                this._planarUnitsOptions = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.PlanarUnitsOptions)));
            }
        }

        [Cache(InteropLengthUnits.METER)]
        public InteropLengthUnits PlanarUnits {
            // Projection Unit System
            get {
                return this._planarUnits;
            }

            set {
                if (this._planarUnits == value) {
                    return;
                }

                this._planarUnits = value;

                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.PlanarUnits)));
            }
        }

        public List<InteropLengthUnits> ElevationUnitsOptions {
            // Projection Unit System
            get {
                return this._elevationUnitsOptions;
            }

            set {
                if (Equals(this.ElevationUnitsOptions, value)) {
                    return;
                }

                this._elevationUnitsOptions = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.ElevationUnitsOptions)));
            }
        }

        [Cache(InteropLengthUnits.METER)]
        public InteropLengthUnits ElevationUnits {
            // Elevation Unit system
            get {
                return this._elevatonUnits;
            }

            set {
                if (this._elevatonUnits == value) {
                    return;
                }

                this._elevatonUnits = value;

                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.ElevationUnits)));
            }
        }

        // List of categories
        public List<string> CoordinateSystemCategories {
            get {
                return this._coordinateSystemCategories;
            }

            set {
                if (Equals(this.CoordinateSystemCategories, value)) {
                    return;
                }

                this._coordinateSystemCategories = value;

                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.CoordinateSystemCategories)));
            }
        }

        [Cache(CoordinateSystemTypeEnum.Geographic, 150000)]
        public CoordinateSystemTypeEnum SelectedCoordinateSystemType {
            get {
                return this._selectedCoordinateSystemType;
            }

            set {
                if (this._selectedCoordinateSystemType == value) {
                    return;
                }

                this._selectedCoordinateSystemType = value;
                this.onSelectedCoordinateSystemTypeChanged();
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.SelectedCoordinateSystemType)));
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.PickedCoordinateSystemType)));
            }
        }

        [Cache("World", 200000)]
        public string SelectedCoordinateSystemCategory {
            get {
                return this._selectedCoordinateSystemCategory;
            }

            set {
                if (string.Equals(this._selectedCoordinateSystemCategory, value, StringComparison.Ordinal)) {
                    return;
                }

                this._selectedCoordinateSystemCategory = value;

                this.onSelectedCoordinateSystemCategoryChanged();
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.SelectedCoordinateSystemCategory)));
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.PickedCoordinateSystemCategory)));
            }
        }

        public List<ProjectionInfo> Projections {
            get {
                return this._projections;
            }

            set {
                if (Equals(this.Projections, value)) {
                    return;
                }

                this._projections = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.Projections)));
            }
        }

        [Cache("GCS_WGS_1984", 300000)]
        public string SelectedProjectionName {
            get {
                return this.SelectedProjection?.NiceName() ?? string.Empty;
            }

            set {
                if (string.Equals(this.SelectedProjectionName, value, StringComparison.Ordinal)) {
                    return;
                }

                ProjectionInfo projectionInfo = this.Projections.FirstOrDefault(
                    c => c.NiceName().Equals(value, StringComparison.InvariantCultureIgnoreCase));
                if (projectionInfo != null) {
                    this.SelectedProjection = projectionInfo;
                }

                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.SelectedProjectionName)));
            }
        }

        public ProjectionInfo SelectedProjection {
            get {
                return this._selectedProjection;
            }

            set {
                if (Equals(this._selectedProjection, value)) {
                    return;
                }

                this._selectedProjection = value;

                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.SelectedProjectionName)));
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.SelectedProjection)));
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.PickedProjection)));
            }
        }

        // The panel's lists set these: a type, category or projection picked there is read as a named system,
        // whatever mode a file's scan (LandXML's UTM) or the cache left. A list emptied as its items change picks nothing.
        public CoordinateSystemTypeEnum PickedCoordinateSystemType {
            get {
                return this.SelectedCoordinateSystemType;
            }

            set {
                this.CoordinateSystemType = GenericCoordinateSystemTypes.NamedSystem;
                this.SelectedCoordinateSystemType = value;
            }
        }

        public string PickedCoordinateSystemCategory {
            get {
                return this.SelectedCoordinateSystemCategory;
            }

            set {
                if (value == null) {
                    return;
                }

                this.CoordinateSystemType = GenericCoordinateSystemTypes.NamedSystem;
                this.SelectedCoordinateSystemCategory = value;
            }
        }

        public ProjectionInfo PickedProjection {
            get {
                return this.SelectedProjection;
            }

            set {
                if (value == null) {
                    return;
                }

                this.CoordinateSystemType = GenericCoordinateSystemTypes.NamedSystem;
                this.SelectedProjection = value;
            }
        }

        [Cache("", int.MaxValue)]
        public string SelectedProj4 {
            get {
                return this._selectedProj4;
            }

            set {
                if (string.Equals(this._selectedProj4, value, StringComparison.Ordinal)) {
                    return;
                }

                this._selectedProj4 = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.SelectedProj4)));
            }
        }

        [Cache]
        public virtual double LocalBenchmarkLatitude {
            get {
                return this._localBenchmarkLatitude;
            }

            set {
                if (this._localBenchmarkLatitude == value) {
                    return;
                }

                this._localBenchmarkLatitude = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.LocalBenchmarkLatitude)));
            }
        }

        [Cache]
        public virtual double LocalBenchmarkLongitude {
            get {
                return this._localBenchmarkLongitude;
            }

            set {
                if (this._localBenchmarkLongitude == value) {
                    return;
                }

                this._localBenchmarkLongitude = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.LocalBenchmarkLongitude)));
            }
        }

        [Cache(0)]
        public double LocalBenchmarkNorthing {
            get {
                return this._localBenchmarkNorthing;
            }

            set {
                if (this._localBenchmarkNorthing == value) {
                    return;
                }

                this._localBenchmarkNorthing = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.LocalBenchmarkNorthing)));
            }
        }

        [Cache(0)]
        public double LocalBenchmarkEasting {
            get {
                return this._localBenchmarkEasting;
            }

            set {
                if (this._localBenchmarkEasting == value) {
                    return;
                }

                this._localBenchmarkEasting = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.LocalBenchmarkEasting)));
            }
        }

        public string HelperString {
            get {
                return this.helperString;
            }

            set {
                if (string.Equals(this.helperString, value, StringComparison.Ordinal)) {
                    return;
                }

                this.helperString = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.HelperString)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void onSelectedCoordinateSystemTypeChanged() {
            List<string> allCategories = new List<string>();
            switch (this.SelectedCoordinateSystemType) {
                case CoordinateSystemTypeEnum.Geographic:
                    allCategories.AddAll(KnownCoordinateSystems.Geographic.Names);
                    break;
                case CoordinateSystemTypeEnum.Projected:
                    allCategories.AddAll(KnownCoordinateSystems.Projected.Names);
                    break;
                default:
                    throw new Exception(
                        $"The coordinate system '{this.SelectedCoordinateSystemType}' could not be grokked?");
            }

            string resetCoordinateCategoryTo = this.SelectedCoordinateSystemCategory;
            this.SelectedCoordinateSystemCategory = null;

            this.CoordinateSystemCategories = allCategories;

            if (this.CoordinateSystemCategories.Contains(resetCoordinateCategoryTo)) {
                this.SelectedCoordinateSystemCategory = resetCoordinateCategoryTo;
            }
            else {
                this.SelectedCoordinateSystemCategory = this.CoordinateSystemCategories[0];
            }
        }

        private void onSelectedCoordinateSystemCategoryChanged() {
            if (string.IsNullOrEmpty(this.SelectedCoordinateSystemCategory) ||
                this.SelectedCoordinateSystemType == CoordinateSystemTypeEnum.Unknown) {
                return;
            }

            List<ProjectionInfo> projections = new List<ProjectionInfo>();
            CoordinateSystemCategory category;
            switch (this.SelectedCoordinateSystemType) {
                case CoordinateSystemTypeEnum.Geographic:
                    category = KnownCoordinateSystems.Geographic.GetCategory(this.SelectedCoordinateSystemCategory);

                    break;
                case CoordinateSystemTypeEnum.Projected:
                    category = KnownCoordinateSystems.Projected.GetCategory(this.SelectedCoordinateSystemCategory);

                    break;

                default:
                    throw new Exception("The coordinate system '" + this.SelectedCoordinateSystemType + "' could not be grokked?");
            }

            if (category == null) {
                return;
            }

            foreach (string listedCoordinatesSystem in category.Names) {
                ProjectionInfo listedProjection = projections.AddR(category.GetProjection(listedCoordinatesSystem));
                listedProjection.Name = listedProjection.NiceName();
            }

            this.Projections = projections
                .OrderBy(n => n.Name, new NaturalSortComparer<string>(true)).ToList();

            if (this.SelectedCoordinateSystemCategory == "UtmWgs1984") {

                // ReSharper disable once PossibleMultipleEnumeration
                IEnumerable<ProjectionInfo> complex = this.Projections.Where(p => p.Name.Contains("Complex"));

                // ReSharper disable once PossibleMultipleEnumeration
                this.Projections = this.Projections.Except(complex).Concat(complex).ToList();
            }

            if (!this.Projections.Contains(this.SelectedProjection)) {
                this.SelectedProjection = this.Projections[0];
            }
        }

        public bool SetProjectionToUtm(int utmZone, string utmNs) {
            bool rtn = false;

            this.SelectedCoordinateSystemType = CoordinateSystemTypeEnum.Projected;
            this.SelectedCoordinateSystemCategory =
                this.CoordinateSystemCategories.FirstOrDefault(c => c == "UtmWgs1984");

            if (CoordsConvert.IsUtmZone(utmZone)) {
                ProjectionInfo projectionInfo = this.Projections.FirstOrDefault(
                    p => p.Zone == utmZone && p.GeographicInfo.Datum.Spheroid.KnownEllipsoid == Proj4Ellipsoid.WGS_1984
                         && p.Transform.Name == "Transverse_Mercator" && p.IsSouth == (utmNs == "S"));
                if (projectionInfo != null) {
                    this.SelectedProjection = projectionInfo;
                    rtn = true;
                }
            }

            return rtn;
        }

        public void SetProjectionToWgs84() {
            this.CoordinateSystemType = GenericCoordinateSystemTypes.LatLon;
        }

        public void SetProjectionTo(CoordinateSystemTypeEnum selectedCoordinateSystemType,
            string selectedCoordinateSystemCategory, ProjectionInfo selectedProjection) {
            this.SelectedCoordinateSystemType = selectedCoordinateSystemType;
            this.SelectedCoordinateSystemCategory =
                this.CoordinateSystemCategories.FirstOrDefault(c => c == selectedCoordinateSystemCategory);
            this.SelectedProjection =
                this.Projections.FirstOrDefault(c => c.Name == selectedProjection.Name);
        }

        public void SetProjectionTo(ProjectionInfo selectedProjection) {
            this.CoordinateSystemType = GenericCoordinateSystemTypes.NamedSystem;

            if (selectedProjection == null) {
                this.SelectedProjection = null;
            }
            else {
                string prj = selectedProjection.ToProj4String();
                this.SelectedProjection = this.Projections.FirstOrDefault(c => c.ToProj4String() == prj);
                if (this.SelectedProjection == null) {
                    this.SelectedProjection = selectedProjection;
                    this.Projections.Add(selectedProjection);
                }
            }
        }

        public void Validate() {
            switch (this.CoordinateSystemType) {
                case GenericCoordinateSystemTypes.LocalSystem:
                    double longitude = this.LocalBenchmarkLongitude;
                    double latitude = this.LocalBenchmarkLatitude;

                    if (latitude < -90 || latitude > 90) {
                        throw new ArgumentOutOfRangeException(nameof(latitude),
                            NGettext.Wpf.Translation._("Sorry, I could not handle your benchmark latitude."));
                    }

                    if (longitude > 180.0) {
                        longitude -= 360.0;
                    }

                    if (longitude < -180 || longitude > 180) {
                        throw new ArgumentOutOfRangeException(nameof(longitude),
                            NGettext.Wpf.Translation._("Sorry, I could not handle your benchmark longitude."));
                    }

                    break;
                case GenericCoordinateSystemTypes.UTM:
                    break;
                case GenericCoordinateSystemTypes.LatLon:
                    break;
                case GenericCoordinateSystemTypes.NamedSystem:
                    if (this.SelectedProjection == null) {
                        throw new ArgumentOutOfRangeException(nameof(this.SelectedProjection),
                            NGettext.Wpf.Translation._("Please select a projection or cancel."));
                    }

                    break;
                case GenericCoordinateSystemTypes.Proj4System:
                    if (string.IsNullOrWhiteSpace(this.SelectedProj4)) {
                        break;
                    }

                    ProjectionInfo info = ProjectionInfo.FromProj4String(this.SelectedProj4);
                    this.SelectedProjection = info;

                    break;
                default:
                    throw new KeyNotFoundException(NGettext.Wpf.Translation._("Unknown projection"));
            }
        }

        public ProjectionInfo GetSelectedProjectionInfo(int utmZone, string utmNs, bool useLocalUnits = false) {
            ProjectionInfo projection;

            try {
                this.Validate();
            }
            catch {
                return null;
            }

            switch (this.CoordinateSystemType) {
                case GenericCoordinateSystemTypes.NamedSystem:
                    projection = ProjectionInfo.FromProj4String(this.SelectedProjection.ToProj4String());
                    projection.Name = this.SelectedProjection.Name;

                    break;

                case GenericCoordinateSystemTypes.UTM:
                    this.SetProjectionToUtm(utmZone, utmNs);
                    projection = ProjectionInfo.FromProj4String(this.SelectedProjection.ToProj4String());
                    projection.Name = this.SelectedProjection.Name;

                    break;
                case GenericCoordinateSystemTypes.LatLon:
                    this.SetProjectionToWgs84();
                    projection = ProjectionInfo.FromProj4String(this.SelectedProjection.ToProj4String());
                    projection.Name = this.SelectedProjection.Name;

                    break;
                case GenericCoordinateSystemTypes.Proj4System:
                    projection = ProjectionInfo.FromProj4String(this.SelectedProj4);

                    break;
                case GenericCoordinateSystemTypes.LocalSystem:
                    double lon = this.LocalBenchmarkLongitude;
                    double lat = this.LocalBenchmarkLatitude;
                    double x = Units.AnyLengthUnits2Meters(this.PlanarUnits, this.LocalBenchmarkEasting);
                    double y = Units.AnyLengthUnits2Meters(this.PlanarUnits, this.LocalBenchmarkNorthing);
                    string lengthUnits = useLocalUnits
                        ? Units.LengthUnitAbbreviation(this.PlanarUnits)
                        : "m";

                    // choose a projection
                    string proj = null;
                    switch (this.LocalProjectionType) {
                        case LocalProjectionTypes.Orthographic:

                            proj = "+proj=ortho +datum=WGS84 +lat_0=" + lat.ToStringInvariant() + " +lon_0=" + lon.ToStringInvariant() + " +x_0=" + x.ToStringInvariant() +
                                   " +y_0=" + y.ToStringInvariant() + " +units=" + lengthUnits + " +no_defs";

                            break;
                        case LocalProjectionTypes.LambertAzimuthalEqualArea:

                            proj = "+proj=laea +datum=WGS84 +lat_0=" + lat.ToStringInvariant() + " +lon_0=" + lon.ToStringInvariant() + " +x_0=" + x.ToStringInvariant() +
                                   " +y_0=" + y.ToStringInvariant() + " +units=" + lengthUnits + " +no_defs";

                            break;

                        default:

                            // LocalProjectionType.TranverseMercator
                            proj = "+proj=tmerc +datum=WGS84 +lat_0=" + lat.ToStringInvariant() + " +lon_0=" + lon.ToStringInvariant() + " +x_0=" + x.ToStringInvariant() +
                                   " +y_0=" + y.ToStringInvariant() + " +units=" + lengthUnits + " +no_defs";

                            break;
                    }

                    projection = ProjectionInfo.FromProj4String(proj);

                    break;
                default:
                    throw new KeyNotFoundException("Unknown projection");
            }

            return projection;
        }

        public ProjectionInfo GetSelectedProjectionInfoCsv() {
            ProjectionInfo projection;

            switch (this.CoordinateSystemType) {
                case GenericCoordinateSystemTypes.NamedSystem:
                    projection = this.SelectedProjection;

                    break;
                case GenericCoordinateSystemTypes.LocalSystem:
                default:
                    double lon = this.LocalBenchmarkLongitude;
                    double lat = this.LocalBenchmarkLatitude;

                    // define the units:
                    double elev_factor;
                    string legacyUnits;
                    if (this.ElevationUnits == InteropLengthUnits.METER) {
                        elev_factor = 1.0;
                        legacyUnits = "m";
                    }
                    else if (this.ElevationUnits == InteropLengthUnits.INTL_FOOT ||
                             this.ElevationUnits == InteropLengthUnits.DECIMALFOOT) {
                        elev_factor = CommonLib.HelperCode.Units.FEET_TO_METERS_MULTIPLIER; // 1foot = 0.3048 meters
                        legacyUnits = "ft";
                    }
                    else if (this.ElevationUnits == InteropLengthUnits.USSURVEYFOOT) {
                        elev_factor = 0.3048006096012192; // 1 US Survey foot = 0.30480060960121920 meters, exactly
                        legacyUnits = "us-ft";
                    }
                    else if (this.ElevationUnits is InteropLengthUnits.MILLIMETER or InteropLengthUnits.CENTIMETER
                             or InteropLengthUnits.DECIMETER or InteropLengthUnits.KILOMETER) {
                        elev_factor = Units.LengthScaleMeters(this.ElevationUnits);
                        legacyUnits = Units.LengthUnitAbbreviation(this.ElevationUnits);
                    }
                    else {
                        throw new ArgumentOutOfRangeException(nameof(this.ElevationUnits),
                            "Your units are not recognized?");
                    }

                    double x = Units.AnyLengthUnits2Meters(this.PlanarUnits, this.LocalBenchmarkEasting);
                    double y = Units.AnyLengthUnits2Meters(this.PlanarUnits, this.LocalBenchmarkNorthing);

                    // choose a projection
                    string proj = null;
                    switch (this.LocalProjectionType) {
                        case LocalProjectionTypes.Orthographic:

                            proj = "+proj=ortho +datum=WGS84 +lat_0=" + lat.ToStringInvariant() + " +lon_0=" + lon.ToStringInvariant() + " +x_0=" + x.ToStringInvariant() +
                                   " +y_0=" + y.ToStringInvariant() + " +units=" + legacyUnits + " +no_defs";

                            break;
                        case LocalProjectionTypes.LambertAzimuthalEqualArea:

                            proj = "+proj=laea +datum=WGS84 +lat_0=" + lat.ToStringInvariant() + " +lon_0=" + lon.ToStringInvariant() + " +x_0=" + x.ToStringInvariant() +
                                   " +y_0=" + y.ToStringInvariant() + " +units=" + legacyUnits + " +no_defs";

                            break;

                        default:

                            // LocalProjectionType.TranverseMercator
                            proj = "+proj=tmerc +datum=WGS84 +lat_0=" + lat.ToStringInvariant() + " +lon_0=" + lon.ToStringInvariant() + " +x_0=" + x.ToStringInvariant() +
                                   " +y_0=" + y.ToStringInvariant() + " +units=" + legacyUnits + " +no_defs";

                            break;
                    }

                    projection = ProjectionInfo.FromProj4String(proj);

                    break;
                case GenericCoordinateSystemTypes.Proj4System:
                    projection = ProjectionInfo.FromProj4String(this.SelectedProj4);

                    break;
            }

            return projection;
        }

        [GeneratedCode("PropertyChanged.Fody", "3.4.1.0")]
        [DebuggerNonUserCode]
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs) {
            this.PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
