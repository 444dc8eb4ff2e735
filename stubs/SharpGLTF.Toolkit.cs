// Small working replacement for the part of SharpGLTF.Toolkit that the project calls (no registry here serves the
// Toolkit): the With* helpers that fill a mesh primitive and a node, and GetVertices, written on SharpGLTF.Core, which is served.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace SharpGLTF.Schema2
{
    public static class Toolkit
    {
        private static Accessor CreateVertexAccessor(MeshPrimitive primitive, byte[] bytes, int count, DimensionType dimensions)
        {
            var root = primitive.LogicalParent.LogicalParent;
            var view = root.UseBufferView(bytes, 0, null, 0, BufferMode.ARRAY_BUFFER);
            var accessor = root.CreateAccessor();
            accessor.SetVertexData(view, 0, count, dimensions, EncodingType.FLOAT, false);
            return accessor;
        }

        public static MeshPrimitive WithVertexAccessor(this MeshPrimitive primitive, string attribute, IReadOnlyList<Vector3> values)
        {
            var bytes = new byte[values.Count * 12];
            for (int i = 0; i < values.Count; i++)
            {
                BitConverter.TryWriteBytes(bytes.AsSpan(i * 12), values[i].X);
                BitConverter.TryWriteBytes(bytes.AsSpan(i * 12 + 4), values[i].Y);
                BitConverter.TryWriteBytes(bytes.AsSpan(i * 12 + 8), values[i].Z);
            }
            primitive.SetVertexAccessor(attribute, CreateVertexAccessor(primitive, bytes, values.Count, DimensionType.VEC3));
            return primitive;
        }

        public static MeshPrimitive WithVertexAccessor(this MeshPrimitive primitive, string attribute, IReadOnlyList<float> values)
        {
            var bytes = new byte[values.Count * 4];
            for (int i = 0; i < values.Count; i++)
                BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), values[i]);
            primitive.SetVertexAccessor(attribute, CreateVertexAccessor(primitive, bytes, values.Count, DimensionType.SCALAR));
            return primitive;
        }

        public static MeshPrimitive WithIndicesAccessor(this MeshPrimitive primitive, PrimitiveType type, IReadOnlyList<int> indices)
        {
            var root = primitive.LogicalParent.LogicalParent;
            var bytes = new byte[indices.Count * 4];
            for (int i = 0; i < indices.Count; i++)
                BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), (uint)indices[i]);
            var view = root.UseBufferView(bytes, 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER);
            var accessor = root.CreateAccessor();
            accessor.SetIndexData(view, 0, indices.Count, IndexEncodingType.UNSIGNED_INT);
            primitive.SetIndexAccessor(accessor);
            primitive.DrawPrimitiveType = type;
            return primitive;
        }

        public static MeshPrimitive WithMaterial(this MeshPrimitive primitive, Material material)
        {
            primitive.Material = material;
            return primitive;
        }

        public static Accessor GetVertices(this MeshPrimitive primitive, string attribute) => primitive.GetVertexAccessor(attribute);

        public static Node WithMesh(this Node node, Mesh mesh)
        {
            node.Mesh = mesh;
            return node;
        }
    }
}

// The Toolkit's namespace that GeometryFileIO.cs imports; the project calls none of its builders.
namespace SharpGLTF.Scenes { public class SceneBuilder { } }
