// Stand-in for the John Deere display-file SDK (not served): the factories that open an RCD card
// (the folder RCD inside the folder given) and make its streams and the objects in them.
// GS2 and GS3 cards are written alike.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JohnDeere.EIC.Models.FileImport;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Sequences;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;

namespace JohnDeere.EIC.ModelsImpl.Factories
{
    public abstract class RcdModelFactory
    {
        private const string SetupFile = "Setup.json";
        private readonly bool allowOverwrite;

        /// <param name="path">The folder that holds (or gets) the card folder RCD.</param>
        /// <param name="hostId">Identifies the program that writes; the stand-in's files don't record it.</param>
        /// <param name="createCard">Makes the card folder when it is missing.</param>
        /// <param name="allowOverwrite">Lets Export replace a file the card has already.</param>
        protected RcdModelFactory(string path, Guid hostId, bool createCard, bool allowOverwrite)
        {
            CardPath = Path.Combine(path, "RCD");
            this.allowOverwrite = allowOverwrite;
            if (createCard)
                Directory.CreateDirectory(CardPath);
        }

        public string CardPath { get; }

        private ISetupStream setupStream;

        /// <summary>The card's setup (clients, farms, fields), or null when it has none.</summary>
        public ISetupStream SetupStream
        {
            get
            {
                if (setupStream == null && File.Exists(Path.Combine(CardPath, SetupFile)))
                    setupStream = new SetupStream { FilePath = Path.Combine(CardPath, SetupFile) };
                return setupStream;
            }
        }

        /// <summary>The card's field files, not yet imported.</summary>
        public IEnumerable<IRcdStream> GetAllImportableStreams()
        {
            if (!Directory.Exists(CardPath))
                yield break;
            foreach (var file in Directory.GetFiles(CardPath, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                var name = Path.GetFileName(file);
                int separator = name.IndexOf(FieldStream.NameSeparator, StringComparison.Ordinal);
                FieldStream stream;
                switch (separator < 0 ? null : name.Substring(0, separator))
                {
                    case FieldFlagStream.Kind: stream = new FieldFlagStream(); break;
                    case FieldImportExportStream.Kind: stream = new FieldImportExportStream(); break;
                    case FieldABCurveStream.Kind: stream = new FieldABCurveStream(); break;
                    case SurfaceWaterManagementStream.Kind: stream = new SurfaceWaterManagementStream(); break;
                    default: continue;
                }
                stream.FilePath = file;
                yield return stream;
            }
        }

        /// <summary>A setup of one client, farm and field, for the display profile given; Export adds them to the card's setup.</summary>
        public ISetupStream CreateSetupStream(string client, string farm, string field, string profile = null)
        {
            return new SetupStream
            {
                FilePath = Path.Combine(CardPath, SetupFile),
                AllowOverwrite = allowOverwrite,
                Setup = SetupModel.For(FieldModel.Create(client, farm, field), profile)
            };
        }

        public IFlag CreateFlag(string name)
        {
            return new FlagModel { Name = name };
        }

        public IFieldFlagStream CreateFieldFlagStream(IField field, IList<IFlag> flags)
        {
            return placed(new FieldFlagStream(), FieldFlagStream.Kind, field);
        }

        public IMBR CreateMBR(string latitudeUnit, string longitudeUnit, double south, double north, double west, double east)
        {
            return new MbrModel { South = south, North = north, West = west, East = east };
        }

        public IFlagSessionLayer CreateFlagSessionLayer(Guid fieldId, IMBR mbr)
        {
            return new FlagSessionLayerModel { MBR = mbr };
        }

        public IFieldImportExportStream CreateFieldImportExportStream(IField field)
        {
            return placed(new FieldImportExportStream(), FieldImportExportStream.Kind, field);
        }

        public IAPoint CreateAPoint(double longitude, double latitude)
        {
            return new ABPointModel { Longitude = longitude, Latitude = latitude };
        }

        public IBPoint CreateBPoint(double longitude, double latitude)
        {
            return new ABPointModel { Longitude = longitude, Latitude = latitude };
        }

        public IABLine CreateABLine(string name, IAPoint aPoint, IBPoint bPoint, DefinedTypeValue signalType, VariableNumber heading, VariableNumber eastShiftComponent, VariableNumber northShiftComponent)
        {
            return new ABLineModel
            {
                Name = name,
                SaveMethod = ABLineSaveMethod.AB,
                APoint = aPoint,
                BPoint = bPoint,
                SignalType = signalType,
                Heading = heading,
                EastShiftComponent = eastShiftComponent,
                NorthShiftComponent = northShiftComponent
            };
        }

        public IABLineSpatialProjection CreateABLineSpatialProjection(VariableNumber carrierOffset, ProjectionType projectionType)
        {
            return new ABLineSpatialProjectionModel { ProjectionType = projectionType };
        }

        public ITramLineAttribute CreateTramLineAttribute(double tramOffset, double tramSpacing)
        {
            return new TramLineAttributeModel { TramOffset = tramOffset, TramSpacing = tramSpacing };
        }

        public ISpatialPoint CreateSpatialPoint(double longitude, double latitude)
        {
            var degrees = UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];
            return new SpatialPointModel { Longitude = new VariableNumber(null, degrees, longitude), Latitude = new VariableNumber(null, degrees, latitude) };
        }

        public ICurvedTrackLine CreateCurvedTrackLine(IMBR mbr, ISpatialPoint refPoint, VariableNumber eastShiftComponent, VariableNumber northShiftComponent, string name)
        {
            return new CurvedTrackLineModel { MBR = mbr, RefPoint = refPoint, EastShiftComponent = eastShiftComponent, NorthShiftComponent = northShiftComponent, Name = name };
        }

        public IFieldABCurveStream CreateFieldABCurveStream(IField field)
        {
            return placed(new FieldABCurveStream(), FieldABCurveStream.Kind, field);
        }

        public IABCurve CreateABCurve(string name, ISpatialPoint aPoint, ISpatialPoint bPoint, IMBR mbr, VariableNumber heading, VariableNumber eastShiftComponent, VariableNumber northShiftComponent)
        {
            return new ABCurveModel
            {
                Name = name,
                APoint = aPoint,
                BPoint = bPoint,
                MBR = mbr,
                Heading = heading,
                EastShiftComponent = eastShiftComponent,
                NorthShiftComponent = northShiftComponent
            };
        }

        /// <summary>A surface water management file of the field, for its levee and ditch tracks.</summary>
        public ISurfaceWaterManagementStream CreateSurfaceWaterManagementStream(IField field)
        {
            var stream = placed(new SurfaceWaterManagementStream(), SurfaceWaterManagementStream.Kind, field);
            stream.Setup = SetupModel.For(field);
            return stream;
        }

        public ILeveeTrack CreateLeveeTrack(ISpatialPoint refPoint)
        {
            return new TrackSetModel { RefPoint = refPoint };
        }

        public IDitchTrack CreateDitchTrack(ISpatialPoint refPoint)
        {
            return new TrackSetModel { RefPoint = refPoint };
        }

        public ITrackData CreateTrackData(string name, ISpatialPoint aPoint, ISpatialPoint bPoint, VariableNumber heading, VariableNumber eastShiftComponent, VariableNumber northShiftComponent)
        {
            return new TrackDataModel
            {
                Name = name,
                APoint = aPoint,
                BPoint = bPoint,
                Heading = heading,
                EastShiftComponent = eastShiftComponent,
                NorthShiftComponent = northShiftComponent
            };
        }

        private T placed<T>(T stream, string kind, IField field) where T : FieldStream
        {
            stream.PlaceIn(CardPath, kind, field);
            stream.AllowOverwrite = allowOverwrite;
            return stream;
        }
    }

    public class GS2ModelFactory : RcdModelFactory
    {
        private GS2ModelFactory(string path, Guid hostId, bool createCard, bool allowOverwrite) : base(path, hostId, createCard, allowOverwrite) { }

        public static GS2ModelFactory Create(string path, Guid hostId, bool createCard, bool allowOverwrite)
        {
            return new GS2ModelFactory(path, hostId, createCard, allowOverwrite);
        }
    }

    public class GS3ModelFactory : RcdModelFactory
    {
        private GS3ModelFactory(string path, Guid hostId, bool createCard, bool allowOverwrite) : base(path, hostId, createCard, allowOverwrite) { }

        public static GS3ModelFactory Create(string path, Guid hostId, bool createCard, bool allowOverwrite)
        {
            return new GS3ModelFactory(path, hostId, createCard, allowOverwrite);
        }
    }
}
