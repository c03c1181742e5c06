// Stand-in for the John Deere Operations Center client library (not served): the items the local
// service stores as JSON in its folder and hands back. Links are filled in by Resources on reading.
using System;
using System.Collections.Generic;
using JohnDeereInterface.Jd.JdStructures;
using JohnDeereInterface.JdStructures;

namespace JohnDeereInterface
{
    public class JdUser
    {
        public JdOrganizationList Organizations { get; set; }
    }

    public class JdOrganizationItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Partnerships { get; set; }
        public List<JdLink> Links { get; set; }
    }

    public enum LayerImageType { All }

    public class LayerImageItem
    {
        public string Name { get; set; }
        public DateTime date { get; set; }
        public List<JdLink> Links { get; set; }
    }

    /// <summary>One attribute of a shapefile, as listed in its "-Deere-Metadata.json".</summary>
    public class DataAttribute
    {
        public string Name { get; set; }
        public string Unit { get; set; }
    }

    public class ShapeFileDescriptor
    {
        public List<DataAttribute> DataAttributes { get; set; }
    }
}

namespace JohnDeereInterface.JdStructures
{
    public class JdOrganizationList
    {
        public List<JdOrganizationItem> Organizations { get; set; }
    }

    public class JdNamedItem
    {
        public string Name { get; set; }
    }

    public class JdClientList
    {
        public List<JdNamedItem> Clients { get; set; }
    }

    public class JdFarmList
    {
        public List<JdNamedItem> Farms { get; set; }
    }

    public class JdProduct
    {
        public string name { get; set; }
    }
}

namespace JohnDeereInterface.JdEnums
{
    // The callers import this namespace; none of its names is in use.
    internal static class NamespaceInUse { }
}

namespace JohnDeereInterface.Jd.JdStructures
{
    public class JdLink
    {
        public string Rel { get; set; }
        public string Uri { get; set; }
        public bool Followable { get; set; }
        public string fieldOperationType { get; set; }
        public string startDateString { get; set; }
    }

    public class Points
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
    }

    public class Extent
    {
        public Points TopLeft { get; set; }
        public Points BottomRight { get; set; }
    }

    public class JdBoundaryItem
    {
        public bool Active { get; set; }
        public Extent Extent { get; set; }
    }

    public class JdFieldItem
    {
        public string Name { get; set; }
        public JdClientList Clients { get; set; }
        public JdFarmList Farms { get; set; }
        public List<JdBoundaryItem> Boundaries { get; set; }
        public List<JdLink> Links { get; set; }
    }

    public class JdFieldOperation
    {
        public string Name { get; set; }
        public string fieldOperationType { get; set; }
        public string cropName { get; set; }
        public JdProduct product { get; set; }
        public DateTime startDate { get; set; }
        public string startDateString => startDate.ToString("yyyy-MM-dd");
        public string descriptionForSearch => string.Join(" ", new[] { fieldOperationType, cropName ?? product?.name, startDateString, Name });
        public List<JdLink> Links { get; set; }
    }

    public class JdMapExtentItem
    {
        public double minimumLatitude { get; set; }
        public double maximumLatitude { get; set; }
        public double minimumLongitude { get; set; }
        public double maximumLongitude { get; set; }
    }

    public class JdMapLayerSummaryItem
    {
        public class Metadata
        {
            public string name { get; set; }
            public string value { get; set; }
        }

        public string title { get; set; }
        public string text { get; set; }
        public DateTime dateCreated { get; set; }
        public List<Metadata> metadata { get; set; }
        public List<JdMapLayerItem> mapLayers { get; set; }
    }

    public class JdMapLayerItem
    {
        public class Legends
        {
            public class Range
            {
                public string label { get; set; }
                public string hexColor { get; set; }
                public double percent { get; set; }
            }

            public string unitId { get; set; }
            public List<Range> ranges { get; set; }
        }

        public class LayerResource
        {
            public class Metadata
            {
                public string name { get; set; }
                public string value { get; set; }
            }

            public List<Metadata> metadata { get; set; }
            public string mimeType { get; set; }
            public string rawDataBase64 { get; set; }
        }

        public string title { get; set; }
        public string filename { get; set; }
        public JdMapExtentItem extent { get; set; }
        public Legends legends { get; set; }
        public LayerResource resource { get; set; }
    }
}
