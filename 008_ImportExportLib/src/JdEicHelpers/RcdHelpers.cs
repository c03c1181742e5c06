/*
 * Helpers for reading and writing RCD cards of John Deere displays (in-house JdEicHelpers): the
 * card's factory, setup, data-dictionary values and bounding rectangles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonLib.HelperCode;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.Representations;
using JohnDeere.EIC.ModelsImpl.Factories;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;
using Newtonsoft.Json;

namespace JdEicHelpers
{
    public static class RcdHelpers
    {
        /// <summary>Identifies this program as the writer of an RCD card.</summary>
        public static Guid HostID { get; } = new Guid("6d1f6f2c-5b0e-4a8c-9a51-2f1f4b1e7c31");

        /// <summary>The factory of the card in the given RCD folder.</summary>
        public static RcdModelFactory GetModelForPath(string rcdPath)
        {
            return GS3ModelFactory.Create(Path.GetDirectoryName(Path.GetFullPath(rcdPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), HostID, false, false);
        }

        public static ISetupStream GetSetupStream(RcdModelFactory factory, string client, string farm, string field, string profile)
        {
            return factory.CreateSetupStream(client, farm, field, profile);
        }

        public static VariableNumber CreateVariableNum(int representationId, string unit, double value)
        {
            return new VariableNumber(new Representation(representationId.ToString()), UnitSystemManager.Instance.UnitOfMeasures[unit], value);
        }

        public static DefinedTypeValue CreateDefinedTypeVal(int representationId, int memberTag)
        {
            return new DefinedTypeValue(new Representation(representationId.ToString()), new EnumerationMember(memberTag.ToString(), memberTag));
        }

        /// <summary>A defined type's member by name, so the name reads back as it was written.</summary>
        public static DefinedTypeValue CreateDefinedTypeVal(string representation, string memberName)
        {
            return new DefinedTypeValue(new Representation(representation), new EnumerationMember(memberName, 0));
        }

        public static IMBR GetMinimumBoundingRectangle(RcdModelFactory factory, List<XYZPoint> curve)
        {
            return GetMinimumBoundingRectangle(factory, new List<List<XYZPoint>> { curve });
        }

        public static IMBR GetMinimumBoundingRectangle(RcdModelFactory factory, List<List<XYZPoint>> curves)
        {
            var points = curves.SelectMany(c => c).ToList();
            return factory.CreateMBR("arcdeg", "arcdeg", points.Min(p => p.Y), points.Max(p => p.Y), points.Min(p => p.X), points.Max(p => p.X));
        }

        /// <summary>The curve type of the given paths, or NONE when it isn't one of the valid types.</summary>
        public static CurveTypes CalcCurrentCurveType(List<IGuidancePath> paths, IEnumerable<CurveTypes> validCurveTypes)
        {
            CurveTypes curveType;
            switch (paths?.FirstOrDefault())
            {
                case ABLine _:
                    curveType = CurveTypes.ABLine;
                    break;
                case ABCurveSet _:
                    curveType = CurveTypes.ABCurve;
                    break;
                case AdaptiveCurveSet _:
                    curveType = CurveTypes.CurvedTrackLine;
                    break;
                case SwmCurveSet swmCurveSet:
                    curveType = Enum.GetValues(typeof(CurveTypes)).Cast<CurveTypes>().FirstOrDefault(t => t.Description() == swmCurveSet.EicObjectType);
                    break;
                default:
                    curveType = CurveTypes.NONE;
                    break;
            }
            return validCurveTypes == null || validCurveTypes.Contains(curveType) ? curveType : CurveTypes.NONE;
        }

        /// <summary>
        /// Writes the "-Deere-Metadata.json" that goes beside a shapefile uploaded to the Operations
        /// Center, naming the client and farm it belongs to.
        /// </summary>
        public static void CreateMetadataForJdocUpload(string shapeFile, string client, string farm)
        {
            var metadataFile = Path.Combine(Path.GetDirectoryName(shapeFile), Path.GetFileNameWithoutExtension(shapeFile) + "-Deere-Metadata.json");
            File.WriteAllText(metadataFile, JsonConvert.SerializeObject(new { ClientName = client, FarmName = farm, DataAttributes = new object[0] }));
        }
    }
}
