using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using CommonLib.HelperCode;

namespace ImportExportLib
{
    public partial class ADAPT_Import
    {
        /// <summary>
        /// Makes one elevation survey layer (longitude, latitude, elevation) of each operation's
        /// logged points.
        /// </summary>
        private static List<ImportPointsLayer> importElevationFromADAPTOperationData(List<(string Name, OperationData data)> operations, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            var layers = new List<ImportPointsLayer>();
            for (int i = 0; i < operations.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progressChanged.Report(i * 100 / operations.Count, operations[i].Name);
                var points = (operations[i].data.GetSpatialRecords?.Invoke()).OrEmptyIfNull()
                    .Select(r => r.Geometry as AgGateway.ADAPT.ApplicationDataModel.Shapes.Point)
                    .Where(p => p?.Z != null)
                    .Select(p => new XYZPoint(p.X, p.Y, p.Z.Value));
                layers.Add(new ImportPointsLayer(ImportPointsType.ElevationSurvey, points, operations[i].Name));
            }

            return layers;
        }
    }
}
