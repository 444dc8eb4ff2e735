/*
 * Implements g4's IMeshReader for glTF data. Both Read overloads pass a stream to ReadStream.
 * ReadStream loads the schema with SharpGLTF and appends one g4 mesh to the builder for each
 * primitive of every logical mesh. Positions, optional normals and optional UVs are copied into
 * Vector3f lists, and indices into ints. An optional per-vertex scalar attribute is attached as
 * metadata. Any exception is caught and becomes a FileParsingError result that carries the message
 * and stack trace.
 */
using SharpGLTF.Schema2;
using System.Numerics;
using App.Text;

using g4;

namespace App.Meshing;

internal class GltfMeshReader : IMeshReader //IMeshReader:g4接口 g4要求按照一定的格式写
{
	public IOReadResult Read(System.IO.BinaryReader reader,
		ReadOptions options,
		IMeshBuilder builder)
	{
		return ReadStream(reader.BaseStream, options, builder);
	}

	/// <summary>
	/// Text input is read to the end and re-encoded as UTF-8 bytes, so it follows the same stream
	/// path.
	/// </summary>
	public IOReadResult Read(System.IO.TextReader reader,
		ReadOptions options, IMeshBuilder builder)
	{ return ReadStream(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(reader.ReadToEnd())), options, builder); }//底层实现是读数据流

	public IOReadResult ReadStream( System.IO.Stream stream, ReadOptions options, IMeshBuilder builder)
	{
		try
		{
			// The URI resolver throws for any external reference, so only data held within the
			// stream can load.
			foreach (var rs in ReadContext.Create(uri => throw new System.NotSupportedException()).ReadSchema2(stream).LogicalMeshes.SelectMany(mesh => mesh.Primitives))
			{
				var positions = rs.GetVertices(StringTable.CachedText10()).AsVector3Array().ToList().ConvertAll(v => new Vector3f(v.X, v.Y, v.Z));
				var normal = rs.VertexAccessors.ContainsKey(StringTable.CachedText11())
					? rs.GetVertices(StringTable.CachedText11()).AsVector3Array().ToList().ConvertAll(v => new Vector3f(v.X, v.Y, v.Z))
					: null;
				var uv = rs.VertexAccessors.ContainsKey(StringTable.CachedText12())
					? rs.GetVertices(StringTable.CachedText12()).AsVector3Array().ToList().ConvertAll(v => new Vector3f(v.X, v.Y, v.Z))
					: null;

				List<float> listvalues = null;
				// If reading the scalar attribute throws, listvalues stays null and the primitive
				// is still added, only without metadata.
				try
				{
					var xxx = rs.GetVertices(StringTable.CachedText121()).AsScalarArray().ToList();
					if(xxx != null) listvalues = xxx;
				}
				catch(System.Exception)
				{
					listvalues = null;
				}

				// With unchecked, indices above int.MaxValue wrap to negative ints instead of
				// throwing.
				var tri = rs.GetIndices().ToList().ConvertAll(index => unchecked((int)index));

				if (listvalues != null)
				{
					builder.AppendNewMesh(GeometryExtensions.BuildMesh<Vector3f, int, Vector3f, Vector3f, Vector3f>(positions, tri, normal, uv, null, null));
					builder.AppendMetaData(StringTable.CachedText9(), listvalues);
				}
				else
				{
					builder.AppendNewMesh(
						GeometryExtensions.BuildMesh<Vector3f, int, Vector3f, Vector3f, Vector3f>(
							positions,
							tri,
							normal,
							uv,
							null,
							null));
				}
			}

			return new IOReadResult(IOCode.Ok, StringTable.CachedText13());
		}
		catch (System.Exception ex)
		{
			System.Console.WriteLine(ex.Message + StringTable.CachedText122() + ex.StackTrace);
			return new IOReadResult(IOCode.FileParsingError, ex.Message + StringTable.CachedText122() + ex.StackTrace);
		}
	}
}
