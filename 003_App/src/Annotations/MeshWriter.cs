/*
 * Writes meshes as text through a MeshDocument. The BinaryWriter overload only reports the format
 * as unsupported. The TextWriter overload gathers each mesh's positions, optional colors and
 * normals, and remapped triangles into one document. It then saves the document into memory and
 * copies that text to the writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using g4;
using App.Text;

namespace Annotations
{
public class MeshWriter : IMeshWriter
{

    public IOWriteResult Write(BinaryWriter binaryWriter, List<WriteMesh> meshes, WriteOptions options)
    {
        return new IOWriteResult(IOCode.FormatNotSupportedError, "MeshWriter.Write: BinaryWriter version not supported");
    }


    public IOWriteResult Write(TextWriter writer, List<WriteMesh> meshes, WriteOptions options)
    {
        // v_offset is shared across meshes, so the vertex numbers of each mesh continue after
        // those of earlier meshes.
        int v_offset = 0;
        MeshDocument plyWriter = new MeshDocument();
        plyWriter.Comments().Add(StringTable.CachedText33());

        for (int ei = 0; ei < meshes.Count; ++ei)
        {
            IMesh mesh = meshes[ei].Mesh;
            if (options.ProgressFunc != null)
                options.ProgressFunc(ei, meshes.Count);

            // An attribute is written only when the options request it and the mesh has it.
            bool bColors = options.bPerVertexColors && mesh.HasVertexColors;
            bool bNormals = options.bPerVertexNormals && mesh.HasVertexNormals;
            bool bUVs = options.bPerVertexUVs && mesh.HasVertexUVs;

            // if a separate UVs array is passed, don't write vertex UVs
            if (meshes[ei].UVs != null)
                bUVs = false;

            // mapV turns possibly sparse vertex ids into consecutive output numbers. For example,
            // ids 0, 2 and 5 in the first mesh become 0, 1 and 2.
            int[] mapV = new int[mesh.MaxVertexID];

            // set up vertex elements
            List<(double x, double y, double z)> vertices = new List<(double, double, double)>();
            List<(byte red, byte green, byte blue)> colors = new List<(byte, byte, byte)>();
            List<(float nx, float ny, float nz)> normals = new List<(float, float, float)>();
            List<(float s, float t)> uvs = new List<(float, float)>();
            foreach (int vid in mesh.VertexIndices()) {
                mapV[vid] = v_offset++;
                Vector3d pos = mesh.GetVertex(vid);
                vertices.Add((pos[0], pos[1], pos[2]));

                if (bColors)
                {
                    Vector3d c_rgb = (Vector3d)mesh.GetVertexColor(vid);
                    // Color components are scaled by 255 and truncated by the byte cast, so 0.5
                    // becomes 127.
                    colors.Add(((byte)(c_rgb[0]*255.0), (byte)(c_rgb[1] * 255.0), (byte)(c_rgb[2] * 255.0)));
                }

                if (bNormals)
                {
                    Vector3f norm = (Vector3f)mesh.GetVertexNormal(vid);
                    normals.Add((norm.x, norm.y, norm.z));
                }

                if (bUVs)
                {
                    Vector2f uv = mesh.GetVertexUV(vid);
                    uvs.Add((uv.x, uv.y));
                }


            }

            // write vertices
            plyWriter.SetPositions(vertices);
            if (bColors) {
                plyWriter.SetColors(colors);
            }
            if (bNormals) {
                plyWriter.SetNormals(normals);
            }

            List<List<int>> triangles = new List<List<int>>();
            foreach (int tid in mesh.TriangleIndices()) {
                Index3i vt = mesh.GetTriangle(tid);
                // Triangle corners are rewritten through mapV so they match the order in which
                // vertices were added.
                triangles.Add(new List<int> { mapV[vt[0]], mapV[vt[1]], mapV[vt[2]] });
            }
            plyWriter.SetIndices<int>(triangles);


            // Progress is reported as ei before each mesh and ei + 1 after it, so the last call
            // reports meshes.Count of meshes.Count.
            if (options.ProgressFunc != null)
                options.ProgressFunc(ei + 1, meshes.Count);
        }

        // output to memory so we can copy to stream
        MemoryStream mem_stream = new MemoryStream();
        // The document is saved into a memory stream and rewound so it can be read back as text.
        // Disposing the StreamReader also closes that memory stream.
        plyWriter.Save(mem_stream, Mode.Zero);
        mem_stream.Position = 0;
        using (StreamReader read_s = new StreamReader(mem_stream))
        {
            writer.Write(read_s.ReadToEnd());
        }
        return new IOWriteResult(IOCode.Ok, StringTable.CachedText13());
    }


}
}
