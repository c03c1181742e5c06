using System.Linq;
using ImportExportLib;

namespace GeoImageLib.GeoImages
{
    // 1. Define the JsonGridGeoImage, which use the JSON Import class
    public class JsonGridGeoImage : IImportBasedGeoImage
    {        
        // 2. Create a static method to instantiate JsonGridGeoImage
        public static JsonGridGeoImage Create(string filename) => Create<JsonGridGeoImage>(new JSONGrid_Import(), filename).Single();

        // 3. Define the Clone method
        public override GeoImage Clone() => new JsonGridGeoImage
        {
            Bitmap = Bitmap, Extent = Extent, UtmNS = UtmNS, UtmZone = UtmZone
        };
    }
}
