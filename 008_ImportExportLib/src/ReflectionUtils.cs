using System;
using System.Collections.Generic;
using System.Linq;

namespace ImportExportLib
{
    /// <summary>Finds the import and export classes of this library.</summary>
    public static class ReflectionUtils
    {
        /// <summary>The non-abstract classes of this library that implement the given interface.</summary>
        public static IEnumerable<Type> NonAbstractTypesImplementingInterface(Type interfaceType)
        {
            return typeof(ReflectionUtils).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && interfaceType.IsAssignableFrom(t));
        }
    }
}
