// Stand-in for geometry3Sharp (not served): writes meshes to a file chosen by its extension. Only STL
// is called for (binary STL: 80-byte header, triangle count, then normal, three corners and a zero
// attribute word per triangle); any other extension is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace g3
{
    public class WriteMesh
    {
        internal readonly DMesh3 Mesh;

        public WriteMesh(DMesh3 mesh)
        {
            Mesh = mesh;
        }
    }

    public class WriteOptions
    {
        public static readonly WriteOptions Defaults = new WriteOptions();
    }

    public class StandardMeshWriter
    {
        public void Write(string sFilename, List<WriteMesh> vMeshes, WriteOptions options)
        {
            if (!string.Equals(Path.GetExtension(sFilename), ".stl", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only STL files can be written: " + sFilename);

            using (var writer = new BinaryWriter(File.Create(sFilename)))
            {
                writer.Write(new byte[80]);
                writer.Write((uint)vMeshes.Sum(m => m.Mesh.TriangleCount));
                foreach (var mesh in vMeshes.Select(m => m.Mesh))
                {
                    foreach (int tid in mesh.TriangleIndices())
                    {
                        var t = mesh.GetTriangle(tid);
                        writeVector(writer, mesh.GetTriNormal(tid));
                        writeVector(writer, mesh.GetVertex(t.a));
                        writeVector(writer, mesh.GetVertex(t.b));
                        writeVector(writer, mesh.GetVertex(t.c));
                        writer.Write((ushort)0);
                    }
                }
            }
        }

        private static void writeVector(BinaryWriter writer, Vector3d v)
        {
            writer.Write((float)v.x);
            writer.Write((float)v.y);
            writer.Write((float)v.z);
        }
    }
}
