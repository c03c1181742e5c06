// Stand-in for the John Deere display-file SDK (not served): the objects the factory makes and the
// card's files. Each stream is one JSON file in the card folder (RCD): Setup.json, and
// "<kind> - <client>-<farm>-<field>.json" for a field's flags, lines, AB curves and SWM tracks;
// Export writes the stream's object model there and Import reads it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JohnDeere.Common.Models;
using JohnDeere.EIC.Models.FileImport;
using JohnDeere.EIC.Models.Products;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Sequences;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.Models.SetupTree.ISOTree;
using JohnDeere.EIC.SpatialTools.Common;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using Newtonsoft.Json;

namespace JohnDeere.EIC.ModelsImpl.DataModels.RCD
{
    /// <summary>Reads and writes the card's JSON files.</summary>
    internal static class RcdJson
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        public static void Write(string file, object model)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(model, settings));
        }

        public static void Read(string file, object model)
        {
            JsonConvert.PopulateObject(File.ReadAllText(file), model, settings);
        }
    }

    internal abstract class RcdStream : IRcdStream
    {
        [JsonIgnore] internal string FilePath { get; set; }

        [JsonIgnore] internal bool AllowOverwrite { get; set; } = true;

        [JsonIgnore] public string Alias => Path.GetFileNameWithoutExtension(FilePath);

        public virtual void Import()
        {
            if (!File.Exists(FilePath))
                throw new FileNotFoundException("The RCD file is missing.", FilePath);
            RcdJson.Read(FilePath, this);
        }

        public virtual void Export()
        {
            if (!AllowOverwrite && File.Exists(FilePath))
                throw new IOException("The RCD file already exists: " + FilePath);
            RcdJson.Write(FilePath, this);
        }

        /// <summary>Nothing is held open between Import and Release.</summary>
        public void Release() { }

        public void Dispose() { }
    }

    internal class ClientModel : IClient
    {
        public string Name { get; set; }
    }

    internal class FarmModel : IFarm
    {
        public string Name { get; set; }
        public IClient Client { get; set; }
    }

    internal class FieldModel : IField
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public IFarm Farm { get; set; }

        /// <summary>A field made for the same client, farm and field names always has the same ID.</summary>
        internal static FieldModel Create(string client, string farm, string field)
        {
            using (var md5 = MD5.Create())
            {
                var id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(client + "\n" + farm + "\n" + field)));
                return new FieldModel { ID = id, Name = field, Farm = new FarmModel { Name = farm, Client = new ClientModel { Name = client } } };
            }
        }
    }

    internal class SetupModel : ISetup
    {
        public IList<IClient> Clients { get; set; } = new List<IClient>();
        public IList<IFarm> Farms { get; set; } = new List<IFarm>();
        public IList<IField> Fields { get; set; } = new List<IField>();
        public IList<ICrop> Crops { get; set; } = new List<ICrop>();
        public IList<ISetupItem> Brands { get; set; } = new List<ISetupItem>();
        public IList<ISetupItem> MachineModels { get; set; } = new List<ISetupItem>();
        public IList<ISetupItem> Machines { get; set; } = new List<ISetupItem>();
        public IList<ISetupItem> MachineTypes { get; set; } = new List<ISetupItem>();
        public IList<ISetupItem> ImplementModels { get; set; } = new List<ISetupItem>();
        public IList<ISetupItem> Implements { get; set; } = new List<ISetupItem>();
        public IList<ISetupItem> ImplementTypes { get; set; } = new List<ISetupItem>();
        public IList<ISetupItem> Tasks { get; set; } = new List<ISetupItem>();
        /// <summary>The display profile the card was written for (a Gen 4 display's), or null.</summary>
        public string Profile { get; set; }

        internal static SetupModel For(IField field, string profile = null)
        {
            var setup = new SetupModel { Profile = profile };
            setup.Clients.Add(field.Farm.Client);
            setup.Farms.Add(field.Farm);
            setup.Fields.Add(field);
            return setup;
        }

        /// <summary>Adds the clients, farms and fields of another setup that this one lacks, and takes its profile.</summary>
        internal void Merge(SetupModel other)
        {
            Profile = other.Profile ?? Profile;
            foreach (var client in other.Clients.Where(c => !Clients.Any(k => k.Name == c.Name)))
                Clients.Add(client);
            foreach (var farm in other.Farms.Where(f => !Farms.Any(k => k.Name == f.Name && k.Client?.Name == f.Client?.Name)))
                Farms.Add(farm);
            foreach (var field in other.Fields.Where(f => !Fields.Any(k => k.ID == f.ID)))
                Fields.Add(field);
        }
    }

    internal class SetupStream : RcdStream, ISetupStream
    {
        public ISetup Setup { get; set; } = new SetupModel();

        public override void Import()
        {
            if (!File.Exists(FilePath))
                throw new FileNotFoundException("The RCD file is missing.", FilePath);
            var setup = new SetupModel();
            RcdJson.Read(FilePath, setup);
            Setup = setup;
        }

        /// <summary>Adds this setup's clients, farms and fields to those the card has already.</summary>
        public override void Export()
        {
            var card = new SetupModel();
            if (File.Exists(FilePath))
                RcdJson.Read(FilePath, card);
            card.Merge((SetupModel)Setup);
            RcdJson.Write(FilePath, card);
        }
    }

    internal class MbrModel : IMBR
    {
        public double South { get; set; }
        public double North { get; set; }
        public double West { get; set; }
        public double East { get; set; }
    }

    internal class SpatialPointModel : ISpatialPoint
    {
        public VariableNumber Latitude { get; set; }
        public VariableNumber Longitude { get; set; }
    }

    internal class ABPointModel : IAPoint, IBPoint
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    internal class TramLineAttributeModel : ITramLineAttribute
    {
        public double TramOffset { get; set; }
        public double TramSpacing { get; set; }
    }

    internal class ABLineSpatialProjectionModel : IABLineSpatialProjection
    {
        public ProjectionType ProjectionType { get; set; }
    }

    internal class FlagModel : IFlag
    {
        public string Name { get; set; }
    }

    internal class FlagSessionLayerModel : IFlagSessionLayer
    {
        public IFlag NamedFlag { get; set; }
        public IMBR MBR { get; set; }
        public ISpatialShapeLayer ShapeLayer { get; set; }
    }

    internal class ABLineModel : IABLine
    {
        public string Name { get; set; }
        public bool Active { get; set; } = true;
        public ABLineSaveMethod SaveMethod { get; set; }
        public IAPoint APoint { get; set; }
        public IBPoint BPoint { get; set; }
        public DefinedTypeValue SignalType { get; set; }
        public VariableNumber Heading { get; set; }
        public VariableNumber EastShiftComponent { get; set; }
        public VariableNumber NorthShiftComponent { get; set; }
        public DateTime LastModified { get; set; } = DateTime.Now;
        public ITramLineAttribute TramLineAttribute { get; set; }
        public IABLineSpatialProjection SpatialProjection { get; set; }
    }

    internal class ABCurveModel : IABCurve
    {
        public string Name { get; set; }
        public ISpatialPoint APoint { get; set; }
        public ISpatialPoint BPoint { get; set; }
        public IMBR MBR { get; set; }
        public VariableNumber Heading { get; set; }
        public VariableNumber EastShiftComponent { get; set; }
        public VariableNumber NorthShiftComponent { get; set; }
        public DateTime LastModified { get; set; } = DateTime.Now;
        public DefinedTypeValue SignalType { get; set; }
        public GeometryType GeometryType { get; set; }
        public int NumberOfSegments { get; set; }
        public ISpatialShapeLayer ShapeLayer { get; set; }
        public SpatialValue<double> Slope { get; set; }
        public ITramLineAttribute TramLineAttribute { get; set; }
    }

    internal class CurvedTrackLineModel : ICurvedTrackLine
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public IMBR MBR { get; set; }
        public ISpatialPoint RefPoint { get; set; }
        public VariableNumber EastShiftComponent { get; set; }
        public VariableNumber NorthShiftComponent { get; set; }
        public DateTime LastModified { get; set; } = DateTime.Now;
        public DefinedTypeValue SignalType { get; set; }
        public GeometryType GeometryType { get; set; }
        public ISpatialShapeLayer ShapeLayer { get; set; }
        public SpatialValue<double> Slope { get; set; }
    }

    internal class TrackDataModel : ITrackData
    {
        public Guid ID { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public int NumberOfSegments { get; set; }
        public ISpatialPoint APoint { get; set; }
        public ISpatialPoint BPoint { get; set; }
        public VariableNumber Heading { get; set; }
        public VariableNumber EastShiftComponent { get; set; }
        public VariableNumber NorthShiftComponent { get; set; }
    }

    /// <summary>A levee or ditch track set; only a ditch track set has slopes.</summary>
    internal class TrackSetModel : IDitchTrack
    {
        public string FileName { get; set; }
        public DateTime LastModified { get; set; } = DateTime.Now;
        public ISpatialPoint RefPoint { get; set; }
        public GeometryType GeometryType { get; set; }
        public DefinedTypeValue SignalType { get; set; }
        public ISpatialShapeLayer ShapeLayer { get; set; }
        public IList<ITrackData> TrackData { get; set; } = new List<ITrackData>();
        public SpatialValue<byte[]> Slope { get; set; }
    }

    /// <summary>A stream that belongs to one field; its file is named after the kind and the field.</summary>
    internal abstract class FieldStream : RcdStream
    {
        internal const string NameSeparator = " - ";

        public IField Field { get; set; }

        internal void PlaceIn(string cardPath, string kind, IField field)
        {
            Field = field;
            var name = kind + NameSeparator + field.Farm?.Client?.Name + "-" + field.Farm?.Name + "-" + field.Name;
            FilePath = Path.Combine(cardPath, string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".json");
        }
    }

    internal class FieldFlagStream : FieldStream, IFieldFlagStream
    {
        internal const string Kind = "FieldFlags";
        public IList<IFlagSessionLayer> FlagSessionLayers { get; set; } = new List<IFlagSessionLayer>();
    }

    internal class FieldImportExportStream : FieldStream, IFieldImportExportStream
    {
        internal const string Kind = "FieldLines";
        public IList<IABLine> ABLines { get; set; } = new List<IABLine>();
        public IList<ICircleTrack> CircleTracks { get; set; } = new List<ICircleTrack>();
        public IList<ICurvedTrackLine> CurvedTrackLines { get; set; } = new List<ICurvedTrackLine>();
    }

    internal class FieldABCurveStream : FieldStream, IFieldABCurveStream
    {
        internal const string Kind = "FieldABCurves";
        public IList<IABCurve> ABCurves { get; set; } = new List<IABCurve>();
    }

    internal class SurfaceWaterManagementStream : FieldStream, ISurfaceWaterManagementStream
    {
        internal const string Kind = "SurfaceWaterManagement";
        public ISetup Setup { get; set; }
        public ISurveyData SurveyData { get; set; }
        public IDitchTrack DitchTrack { get; set; }
        public ILeveeTrack LeveeTrack { get; set; }
        public IList<IDitchData> DitchData { get; set; }
        public IList<IDrainDesign> DrainDesign { get; set; }
    }
}
