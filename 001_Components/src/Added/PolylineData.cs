using System.Collections.Generic;
using System.Linq;
using g4;

namespace Core.am
{
    /// <summary>
    /// A polyline with what the components attach to it: its kind (<see cref="LineMode"/>), further polylines,
    /// twenty lists of values per vertex or segment, one scalar and one more list. Getters and setters keep
    /// the names that the goo type reads and writes them by: a()/A(PolyLine3d) the polyline, B()/A(LineMode) the kind,
    /// A()/A(List&lt;PolyLine3d&gt;) the further polylines, M()/a(double) the scalar, m()/K(list) the last list,
    /// the nineteen stored lists in the order b, C, c, D, d, E, e, F, f, G, g, H, h, J, j, K, k, L, l (getters)
    /// and A, a, B, b, C, c, D, d, E, e, F, f, G, H, h, I, i, J, j (setters), and I(), one more list.
    /// </summary>
    public class PolylineData
    {
        public enum LineMode
        {
            Unspecified,
            Standard,
            Extended,
            Cut,
            area,
            set,
            thickness,
            velocity,
            B,
            f
        }

        private const int ListCount = 20;

        private PolyLine3d polyline = new PolyLine3d();
        private LineMode mode = LineMode.Unspecified;
        private List<PolyLine3d> polylines = new List<PolyLine3d>();
        private readonly List<double>[] lists = Enumerable.Range(0, ListCount).Select(_ => new List<double>()).ToArray();
        private double scalar;
        private List<double> lastList = new List<double>();

        public PolyLine3d a() => polyline;
        public void A(PolyLine3d value) => polyline = value ?? new PolyLine3d();

        public LineMode B() => mode;
        public void A(LineMode value) => mode = value;

        public List<PolyLine3d> A() => polylines;
        public void A(List<PolyLine3d> value) => polylines = value ?? new List<PolyLine3d>();

        public double M() => scalar;
        public void a(double value) => scalar = value;

        public List<double> m() => lastList;
        public void K(List<double> value) => lastList = value ?? new List<double>();

        public List<double> b() => lists[0];
        public List<double> C() => lists[1];
        public List<double> c() => lists[2];
        public List<double> D() => lists[3];
        public List<double> d() => lists[4];
        public List<double> E() => lists[5];
        public List<double> e() => lists[6];
        public List<double> F() => lists[7];
        public List<double> f() => lists[8];
        public List<double> G() => lists[9];
        public List<double> g() => lists[10];
        public List<double> H() => lists[11];
        public List<double> h() => lists[12];
        public List<double> J() => lists[13];
        public List<double> j() => lists[14];
        public List<double> K() => lists[15];
        public List<double> k() => lists[16];
        public List<double> L() => lists[17];
        public List<double> l() => lists[18];

        /// <summary>A list that the decomposer reads; the goo type does not store it and no setter of the first commit fills it.</summary>
        public List<double> I() => lists[19];

        public void A(List<double> value) => Set(0, value);
        public void a(List<double> value) => Set(1, value);
        public void B(List<double> value) => Set(2, value);
        public void b(List<double> value) => Set(3, value);
        public void C(List<double> value) => Set(4, value);
        public void c(List<double> value) => Set(5, value);
        public void D(List<double> value) => Set(6, value);
        public void d(List<double> value) => Set(7, value);
        public void E(List<double> value) => Set(8, value);
        public void e(List<double> value) => Set(9, value);
        public void F(List<double> value) => Set(10, value);
        public void f(List<double> value) => Set(11, value);
        public void G(List<double> value) => Set(12, value);
        public void H(List<double> value) => Set(13, value);
        public void h(List<double> value) => Set(14, value);
        public void I(List<double> value) => Set(15, value);
        public void i(List<double> value) => Set(16, value);
        public void J(List<double> value) => Set(17, value);
        public void j(List<double> value) => Set(18, value);

        private void Set(int index, List<double> value) => lists[index] = value ?? new List<double>();

        // Further parts that PolylineComponent reads (by these names) besides the polyline (a()) and its angles (C()):
        // no data of the plug-in holds them and nothing of the first commit sets them, so each reads as none and the
        // component leaves that output empty.
        public List<Vector3d> GetDirectVertices() => null;
        public List<Vector3d> GetTeleportVertices() => null;
        public List<double> GetTapers() => null;
        public List<System.Drawing.Color> GetColors() => null;
        public List<double> GetSumAngles() => null;
        public object GetModuleFrame() => null;
        public object GetCutPlaneFrame() => null;
        public object GetFabricationDocument() => null;

        /// <summary>Whether the data holds a polyline of at least two vertices.</summary>
        public bool N() => polyline != null && polyline.VertexCount > 1;

        /// <summary>The box around the polyline and the further polylines.</summary>
        public AxisAlignedBox3d n()
        {
            var box = AxisAlignedBox3d.Empty;
            foreach (var v in polylines.Prepend(polyline).Where(p => p != null).SelectMany(p => p.Vertices))
                box.Contain(v);
            return box;
        }

        /// <summary>A deep copy.</summary>
        public PolylineData O()
        {
            var copy = new PolylineData
            {
                polyline = new PolyLine3d(polyline.Vertices),
                mode = mode,
                polylines = polylines.Select(p => new PolyLine3d(p.Vertices)).ToList(),
                scalar = scalar,
                lastList = new List<double>(lastList)
            };
            for (int index = 0; index < ListCount; index++)
                copy.lists[index] = new List<double>(lists[index]);
            return copy;
        }

        /// <summary>
        /// The same data in the geometry core's form (<see cref="App.Meshing.MeshModel.PolyLineSet"/>, whose members these are in
        /// their order): the polyline as its outline, the kind by its number, the further polylines, the nineteen stored lists as
        /// Values1 to Values19, the scalar as Scale and the last list as VertexFactors. The lists are shared, not copied.
        /// </summary>
        public static implicit operator App.Meshing.MeshModel.PolyLineSet(PolylineData data)
        {
            if (data == null)
                return null;
            var set = new App.Meshing.MeshModel.PolyLineSet
            {
                Outline = data.polyline,
                Kind = (App.Meshing.MeshModel.PolyLineSet.ProfileKind)(int)data.mode,
                Polylines = data.polylines,
                Values1 = data.lists[0], Values2 = data.lists[1], Values3 = data.lists[2], Values4 = data.lists[3], Values5 = data.lists[4],
                Values6 = data.lists[5], Values7 = data.lists[6], Values8 = data.lists[7], Values9 = data.lists[8], Values10 = data.lists[9],
                Values11 = data.lists[10], Values12 = data.lists[11], Values13 = data.lists[12], Values14 = data.lists[13], Values15 = data.lists[14],
                Values16 = data.lists[15], Values17 = data.lists[16], Values18 = data.lists[17], Values19 = data.lists[18],
                Scale = data.scalar,
            };
            // the outline's setter has filled the angle scores and the vertex factors; a last list of its own replaces the factors
            if (data.lastList.Count > 0)
                set.VertexFactors = data.lastList;
            return set;
        }

        /// <summary>The geometry core's form read back (see the conversion above); its angle scores become I().</summary>
        public static implicit operator PolylineData(App.Meshing.MeshModel.PolyLineSet set)
        {
            if (set == null)
                return null;
            var data = new PolylineData { mode = (LineMode)(int)set.Kind, scalar = set.Scale };
            data.A(set.Outline);
            data.A(set.Polylines);
            data.K(set.VertexFactors);
            List<double>[] values =
            {
                set.Values1, set.Values2, set.Values3, set.Values4, set.Values5, set.Values6, set.Values7, set.Values8, set.Values9, set.Values10,
                set.Values11, set.Values12, set.Values13, set.Values14, set.Values15, set.Values16, set.Values17, set.Values18, set.Values19, set.AngleScores,
            };
            for (int index = 0; index < ListCount; index++)
                data.Set(index, values[index]);
            return data;
        }
    }
}
