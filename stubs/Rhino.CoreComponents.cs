// More of the plain stand-in for the CAD host (see Rhino.cs): what the components on the geometry core call (cells,
// sections, mesh attributes, mesh loops, mesh building, polyline meshes, machine selection) that Rhino.cs lacks.
// Only the members they call; it draws nothing and shows no window.
using System;

namespace Rhino.Runtime
{
    /// <summary>Holds the namespace the plug-in imports (CellComponent.cs); the plug-in calls none of its members.</summary>
    public static class HostUtils { }
}

namespace Rhino.Display
{
    public enum PointStyle { ActivePoint, RoundActivePoint }
}

namespace Grasshopper.Kernel
{
    /// <summary>A component's parameters, as the component looks them up by name.</summary>
    public class GH_ComponentParamServer
    {
        private readonly GH_Component component;

        public GH_ComponentParamServer(GH_Component component) => this.component = component;

        public int IndexOfOutputParam(string name) => component.OutputParams.FindIndex(p => p.Name == name);
    }
}

namespace System.Windows.Forms
{
    public enum DialogResult { OK = 1, Cancel = 2 }

    /// <summary>
    /// The save dialog: shows no window. It answers as the user would have: OK with the file name the run chose for the user
    /// (<see cref="ChosenFileName"/>), Cancel where none was chosen.
    /// </summary>
    public class SaveFileDialog
    {
        /// <summary>The file name the user picks when a save dialog is shown; null when the user cancels.</summary>
        public static string ChosenFileName { get; set; }

        public string Filter { get; set; }
        public string Title { get; set; }
        public string DefaultExt { get; set; }
        public string FileName { get; set; }

        public DialogResult ShowDialog()
        {
            if (string.IsNullOrEmpty(ChosenFileName))
                return DialogResult.Cancel;
            FileName = ChosenFileName;
            return DialogResult.OK;
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public class GH_Point : GH_Goo<Rhino.Geometry.Point3d>
    {
        public GH_Point(Rhino.Geometry.Point3d point) => Value = point;

        public override bool IsValid => true;
        public override string TypeName => nameof(GH_Point);
        public override string TypeDescription => nameof(GH_Point);
        public override IGH_Goo Duplicate() => new GH_Point(Value);
    }

    public class GH_Vector : GH_Goo<Rhino.Geometry.Vector3d>
    {
        public GH_Vector(Rhino.Geometry.Vector3d vector) => Value = vector;

        public override bool IsValid => true;
        public override string TypeName => nameof(GH_Vector);
        public override string TypeDescription => nameof(GH_Vector);
        public override IGH_Goo Duplicate() => new GH_Vector(Value);
    }

    public class GH_Mesh : GH_Goo<Rhino.Geometry.Mesh>
    {
        public GH_Mesh(Rhino.Geometry.Mesh mesh) => Value = mesh;

        public override bool IsValid => Value != null;
        public override string TypeName => nameof(GH_Mesh);
        public override string TypeDescription => nameof(GH_Mesh);
        public override IGH_Goo Duplicate() => new GH_Mesh(Value);
    }
}
