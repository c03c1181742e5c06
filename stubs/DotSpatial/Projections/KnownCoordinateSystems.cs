// Stand-in for DotSpatial.Projections.KnownCoordinateSystems (not served): the named systems offered
// for picking: geographic "World" (WGS 1984) and projected "UtmWgs1984" (the 120 WGS 84 UTM zones).
// Other systems are given as proj4 strings or EPSG codes (ProjectionInfo); the mathematics is ProjNET's.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DotSpatial.Projections
{
    public static class KnownCoordinateSystems
    {
        public static GeographicSystems Geographic { get; } = new GeographicSystems();

        public static ProjectedSystems Projected { get; } = new ProjectedSystems();
    }

    /// <summary>A set of categories of named coordinate systems.</summary>
    public abstract class CoordinateSystemCategories
    {
        private readonly Dictionary<string, CoordinateSystemCategory> _categories;

        protected CoordinateSystemCategories(params CoordinateSystemCategory[] categories)
        {
            _categories = categories.ToDictionary(c => c.CategoryName);
        }

        public string[] Names => _categories.Keys.ToArray();

        /// <summary>The category of that name, or null.</summary>
        public CoordinateSystemCategory GetCategory(string name)
        {
            return name != null && _categories.TryGetValue(name, out var category) ? category : null;
        }
    }

    public class GeographicSystems : CoordinateSystemCategories
    {
        internal GeographicSystems() : this(new World())
        {
        }

        private GeographicSystems(World world) : base(world)
        {
            World = world;
        }

        public World World { get; }
    }

    public class ProjectedSystems : CoordinateSystemCategories
    {
        internal ProjectedSystems() : this(new CoordinateSystemCategory("UtmWgs1984", utmWgs1984()))
        {
        }

        private ProjectedSystems(CoordinateSystemCategory utmWgs1984) : base(utmWgs1984)
        {
            UtmWgs1984 = utmWgs1984;
        }

        public CoordinateSystemCategory UtmWgs1984 { get; }

        private static IEnumerable<(string, Func<ProjectionInfo>)> utmWgs1984()
        {
            foreach (var hemisphere in new[] { "N", "S" })
            {
                for (var zone = 1; zone <= 60; zone++)
                {
                    var z = zone;
                    var north = hemisphere == "N";
                    yield return ("WGS1984UTMZone" + zone + hemisphere,
                        () => ProjectionInfo.FromEpsgCode((north ? 32600 : 32700) + z));
                }
            }
        }
    }

    /// <summary>A category of named coordinate systems; each call of GetProjection makes a new ProjectionInfo.</summary>
    public class CoordinateSystemCategory
    {
        private readonly List<(string Name, Func<ProjectionInfo> Create)> _systems;

        internal CoordinateSystemCategory(string categoryName, IEnumerable<(string, Func<ProjectionInfo>)> systems)
        {
            CategoryName = categoryName;
            _systems = systems.ToList();
        }

        internal string CategoryName { get; }

        public string[] Names => _systems.Select(s => s.Name).ToArray();

        public ProjectionInfo GetProjection(string name)
        {
            var system = _systems.FirstOrDefault(s => s.Name == name);
            if (system.Create == null)
            {
                throw new ArgumentOutOfRangeException(nameof(name), "There is no coordinate system '" + name + "' in the category '" + CategoryName + "'.");
            }
            return system.Create();
        }
    }

    public class World : CoordinateSystemCategory
    {
        internal World() : base("World", new (string, Func<ProjectionInfo>)[] { ("WGS1984", () => ProjectionInfo.FromEpsgCode(4326)) })
        {
            WGS1984 = GetProjection("WGS1984");
        }

        public ProjectionInfo WGS1984 { get; }
    }
}
