using System;
using System.Reflection;

namespace CommonLib.HelperCode
{
    /// <summary> Version and product name of the running program's assemblies. </summary>
    public static class AssemblyInfoHelper
    {
        /// <summary> The version of the program that started the process (or of this library when there is none, as under a test host). </summary>
        public static Version EntryAssemblyVersion => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;

        /// <summary> The version of the given assembly. </summary>
        public static Version AssemblyVersionRemote(Assembly assembly) => assembly.GetName().Version;

        /// <summary> The product name of the given assembly (its AssemblyProduct attribute), or its name when it has none. </summary>
        public static string AssemblyProductRemote(Assembly assembly)
        {
            return assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name;
        }
    }
}
