using System;
using System.Runtime.InteropServices;

namespace App.Meshing;

/// <summary>
/// The result structures of the native core (<see cref="CoreNative"/>), as <see cref="MeshSolver"/> reads them with
/// <see cref="Marshal.PtrToStructure{T}(IntPtr)"/>: each array a pointer with its count, in the native order.
/// </summary>
public static partial class TraceData
{
	/// <summary>Scalar gradient: per triangle the gradient, and the direction along the level line.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Window
	{
		public IntPtr Start;
		public int StartIndex;
		public IntPtr End;
		public int EndIndex;
	}

	/// <summary>Initial vector field map: field, normals and three index lists.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Batch
	{
		public IntPtr First;
		public int FirstCount;
		public IntPtr Second;
		public int SecondCount;
		public IntPtr Third;
		public int ThirdCount;
		public IntPtr Fourth;
		public int FourthCount;
		public IntPtr Fifth;
		public int FifthCount;
	}

	/// <summary>Combed vector field map: two fields and two values.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Pairing
	{
		public IntPtr First;
		public int FirstCount;
		public IntPtr Second;
		public int SecondCount;
		public double Scale;
		public double Offset;
	}

	/// <summary>Initial vector field map with ambiguous boundaries: field, normals and an index list.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Triple
	{
		public IntPtr Alpha;
		public int AlphaCount;
		public IntPtr Beta;
		public int BetaCount;
		public IntPtr Gamma;
		public int GammaCount;
	}

	/// <summary>Divergence: per vertex a value (<see cref="Handle"/>) and an index (<see cref="Pointer"/>).</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Buffer
	{
		public IntPtr Handle;
		public int Length;
		public IntPtr Pointer;
		public int Capacity;
	}

	/// <summary>Scalar optimisation: two value arrays.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Region
	{
		public IntPtr Low;
		public int LowCount;
		public IntPtr High;
		public int HighCount;
	}

	/// <summary>Closest point: the point, its triangle and the triangle's normal.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Vertex
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
		public double[] Position;
		public int Index;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
		public double[] Normal;
	}

	/// <summary>Initial scalar guess: values and labels.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Link
	{
		public IntPtr Left;
		public int LeftCount;
		public IntPtr Right;
		public int RightCount;
	}

	/// <summary>Morse points: values, vertices and kinds, <see cref="Depth"/> of each.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Span3
	{
		public IntPtr Start;
		public IntPtr Middle;
		public IntPtr End;
		public int Depth;
	}

	/// <summary>Alignment field: one array.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Cursor
	{
		public IntPtr Head;
		public int HeadCount;
	}

	/// <summary>Mesh adjacency: vertex neighbours (<see cref="Head"/>, counts in <see cref="Tail"/>), vertex triangles
	/// (<see cref="Mid"/>, <see cref="Aux"/>, counts in <see cref="Aux2"/>) and triangle neighbours (<see cref="Extra"/>,
	/// <see cref="Extra2"/>).</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Chain
	{
		public IntPtr Head;
		public IntPtr Tail;
		public int Count1;
		public IntPtr Mid;
		public IntPtr Aux;
		public IntPtr Aux2;
		public int Count2;
		public IntPtr Extra;
		public IntPtr Extra2;
		public int Count3;
	}
}
