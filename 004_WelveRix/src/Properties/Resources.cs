using System.IO;

namespace WelveRix.Properties {

    /// <summary>
    /// The program's bundled files: the sample projects in Properties/Samples, embedded in the assembly
    /// (written by build/SampleProjects).
    /// </summary>
    internal static class Resources {

        internal static byte[] Sample_Field => read("Sample_Field.tci");

        internal static byte[] Sample_Drain => read("Sample_Drain.tci");

        private static byte[] read(string name) {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("WelveRix.Samples." + name))
            using (var memory = new MemoryStream()) {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
