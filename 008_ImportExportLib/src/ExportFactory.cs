/*
 * Discovers exporters by reflection over every non-abstract type implementing an export interface,
 * keeping only public types and creating each one with Activator. Callers either pick one
 * single-file exporter by extension or take all exporters, and internal code can reach one shared
 * projection-data object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImportExportLib
{
    public class ExportFactory
    {
        private static readonly ReprojectionHelpers.SelectProjectionData PROJECTIONDATA = new ReprojectionHelpers.SelectProjectionData();

        /// <summary>
        /// Gets the first public single file exporter whose extension matches the given one, ignoring case.
        /// </summary>
        /// <param name="extension">The file extension.</param>
        /// <returns>The matching exporter, or null if there is none.</returns>
        public static IExportSingleFile GetExportByExtension(string extension)
        {
            // Every public exporter is created through its parameterless constructor before its
            // Extension is compared, so a type without one makes Activator throw. With no match
            // the result is null.
            return ReflectionUtils.NonAbstractTypesImplementingInterface(typeof(IExportSingleFile))
                .Where(t => t.IsPublic)
                .Select(t => (IExportSingleFile)Activator.CreateInstance(t))
                .FirstOrDefault(exporter => string.Equals(exporter.Extension, extension, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Creates an instance of every public exporter.
        /// </summary>
        /// <returns>All exporters.</returns>
        public static IEnumerable<IExport> GetAllExports()
        {
            // The query is lazy, so each enumeration builds a fresh set of instances.
            return ReflectionUtils.NonAbstractTypesImplementingInterface(typeof(IExport))
                .Where(t => t.IsPublic)
                .Select(t => (IExport)Activator.CreateInstance(t));
        }

        /// <summary>
        /// Every caller receives the same static instance, so any change to it is seen by all
        /// exporters.
        /// </summary>
        internal static ReprojectionHelpers.SelectProjectionData GetProjectionSingleton()
        {
            return PROJECTIONDATA;
        }
    }
}
