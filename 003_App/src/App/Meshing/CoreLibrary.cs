/*
 * Holds a single file name constant in a static, non-instantiable class.
 */
using System;using System.Collections.Concurrent;using System.Collections.Generic;using System.Diagnostics;using System.Drawing;
namespace App.Meshing;
internal static class CoreLibrary{
	/// <summary>
	/// A const is copied into each referencing assembly at compile time.
	/// </summary>
	public const string CoreLibraryFileName = "core.dll";
}
