/*
 * Converts a list of g4 meshes into a binary glTF (GLB) model. Each mesh is made into a compact
 * DMesh3, and its flat buffers are regrouped three values at a time into float Vector3 lists.
 * Those lists become vertex and index accessors on one triangle primitive per mesh. Normals,
 * colors and smoothing-group metadata are attached only when present. Each mesh gets its own node
 * in a single "Default" scene, all primitives share one material, and the whole model is written
 * once after the loop.
 */
using g4;
using System.IO;
using System.Numerics;
using SharpGLTF;
using SharpGLTF.Schema2;
using System.Collections.Generic;

namespace Annotations
{
 public class GltfMeshWriter : IMeshWriter
 {
        /// <summary>
        /// Text output is not supported; glTF meshes are only written as binary GLB.
        /// </summary>
        public IOWriteResult Write(TextWriter Out, List<WriteMesh> vMeshes, WriteOptions options) => new IOWriteResult(IOCode.FormatNotSupportedError, "GltfWriter can only output binary files; use a BinaryWriter.");

        /// <summary>
        /// Writes the meshes as a GLB model: positions, triangle indices, and normals, colors and
        /// smoothing groups where present, one scene node per mesh sharing a single material.
        /// </summary>
        public IOWriteResult Write(BinaryWriter Out, List<WriteMesh> vMeshes, WriteOptions options)
        {
            var root = ModelRoot.CreateModel();
            var armatureScene = root.UseScene("Default");
          
            // Created once before the loop, so every mesh's primitive points at this same
            // material.
            var material = root.CreateMaterial();

            foreach (var p in vMeshes)
            {
                var conmeshs = root.CreateMesh();

                List<Vector3> vertices = new();
                List<Vector3> normals = new();
                List<Vector3> colors = new();
                List<int> indices = new();
                List<float> smoothingGroups = new() ;

                // A compact copy is used so the raw buffers have no unused slots, and triangle
                // indices line up with the positions read below. A mesh that is already a compact
                // DMesh3 is used as is.
                DMesh3 mesh = p.Mesh is not DMesh3 ? new DMesh3(p.Mesh, MeshHints.IsCompact) : !(p.Mesh as DMesh3).IsCompact ? new DMesh3(p.Mesh as DMesh3, true) : p.Mesh as DMesh3;

                // The buffer holds x,y,z triples, so a VerticesBuffer of length 9 yields three
                // vertices.
                for (int i = 0; i < mesh.VerticesBuffer.Length; i += 3)
                { vertices.Add(new Vector3((float)mesh.VerticesBuffer[i], (float)mesh.VerticesBuffer[i + 1], (float)mesh.VerticesBuffer[i + 2])); }
                // A mesh without normals gives an empty buffer, which leaves the list empty and
                // skips the NORMAL accessor.
                var normBuffer = mesh.NormalsBuffer ?? new DVector<float>();
                for (int i = 0; i < normBuffer.Length; i += 3)
                { normals.Add(new Vector3((float)normBuffer[i], (float)normBuffer[i + 1], (float)normBuffer[i + 2])); }

                var color_buffer = mesh.ColorsBuffer ?? new DVector<float>();
                for (int i = 0; i < color_buffer.Length; i += 3)
                { colors.Add(new Vector3((float)color_buffer[i], (float)color_buffer[i + 1], (float)color_buffer[i + 2])); }

                for (int i = 0; i < mesh.TrianglesBuffer.Length; i++) { indices.Add(mesh.TrianglesBuffer[i]); }
                
                // Metadata under this key is used only if it is a List<float>; any other type
                // leaves the list empty.
                if( mesh.FindMetadata("smoothing_groups") is List<float> sg) { smoothingGroups = sg as List<float>; }

                var meshPrimitive = conmeshs.CreatePrimitive();

                meshPrimitive = meshPrimitive.WithVertexAccessor("POSITION", vertices);

                if (normals.Count > 0) { meshPrimitive = meshPrimitive.WithVertexAccessor("NORMAL", normals); }

                if (colors.Count > 0) { meshPrimitive = meshPrimitive.WithVertexAccessor("COLOR_0", colors); }

                meshPrimitive = meshPrimitive.WithIndicesAccessor(PrimitiveType.TRIANGLES, indices);

                if( smoothingGroups.Count > 0) { meshPrimitive = meshPrimitive.WithVertexAccessor("smoothing_groups", smoothingGroups); }

                meshPrimitive = meshPrimitive.WithIndicesAccessor(PrimitiveType.TRIANGLES, indices);
                meshPrimitive = meshPrimitive.WithMaterial(material);

                // The node takes the WriteMesh's name.
                armatureScene.CreateNode(p.Name).WithMesh(conmeshs);
            }

            var writeSettings = new WriteSettings();
            writeSettings.Validation = SharpGLTF.Validation.ValidationMode.TryFix;

            // The result reports Ok whenever the write returns; exceptions from it propagate to
            // the caller.
            root.WriteGLB(Out.BaseStream, writeSettings);
            return new IOWriteResult(IOCode.Ok, "");
        }
    }
}
