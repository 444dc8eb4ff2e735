/*
 * Grasshopper component that takes a MeshSession, works on a clone of it, and turns optional point
 * and curve inputs into toolpaths on that mesh. SolveCore reads the inputs and derives default
 * lengths from the mesh size. When extra geometry is given, it projects that geometry onto the
 * mesh and adds strips and region filters. It then builds toolpaths and a colored preview in every
 * run that gets that far. The preview fields are shared state: PreSolve empties them, SolveCore
 * fills them only when a colored mesh is produced, and the two draw overrides render whatever they
 * hold. The session is output in both the success path and the warning path.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using System.Drawing;
using Text;
using g4;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System.Linq;

using A;
using Core;

namespace Components
{
    public class MeshBuilder : LicensedComponent
    {
        /// <summary>
        /// Shaded preview mesh; while it is null, DrawViewportMeshes draws nothing.
        /// </summary>
        private Mesh _isosphericalMesh;
        /// <summary>
        /// Colors keyed by the integers 0 to 4, handed to DataTreeConverter.BuildColoredMesh when
        /// the preview is built; no other keys are present.
        /// </summary>
        Dictionary<int, Color> colorDict = new Dictionary<int, Color>()
                {
                    { 0, Color.FromArgb(6, 105,156) },
                    { 1, Color.FromArgb(249, 150,99) },
                    { 2, Color.FromArgb(115, 29, 216) },
                    { 3, Color.FromArgb(140, 226, 39) },
                    { 4, Color.FromArgb(28, 12, 224) }
                };
        /// <summary>
        /// Preview points and their colors are drawn pairwise by index, so both lists are replaced
        /// together from the same BuildColoredMesh result.
        /// </summary>
        private List<Point3d> _pointList = new List<Point3d>();
        private List<Color> _pointColorList = new List<Color>();
        /// <summary>
        /// Preview polylines, each a list of points, paired by index with _polyLineColorList.
        /// </summary>
        private List<List<Point3d>> _polylineLists = new List<List<Point3d>>();
        private List<Color> _polyLineColorList = new List<Color>();

        
        public MeshBuilder() : base(StringTable.GetString684(), StringTable.GetString684(), StringTable.GetString685(), SettingKeys.SettingKeyOne, new Guid(StringTable.GetString686()), StringTable.GetString687(), null, LicensedComponent.RegistrationMode.Named)
        {
            // Places the component in the tertiary exposure group of its panel.
            defaultExposure = GH_Exposure.tertiary;
        }

        protected override void PreSolve()
        {
            // Resets all preview state, so stale geometry from an earlier run is not drawn if
            // SolveCore returns early or throws.
            _isosphericalMesh = null;
            _pointList.Clear();
            _pointColorList.Clear();
            _polylineLists.Clear();
            _polyLineColorList.Clear();
        }
        
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (_isosphericalMesh == null) 
            { return; }  
            
            // The shaded mesh is skipped when the component is hidden or locked.
            if (Hidden || this.Locked == true)
            { return; }
            var material = new Rhino.Display.DisplayMaterial();
            args.Display.DrawMeshShaded(_isosphericalMesh, material);
        }
        
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            // Relies on _polyLineColorList having an entry for every polyline; both lists come
            // from the same BuildColoredMesh result. Polylines are drawn two pixels thick.
            for (int i = 0; i < _polylineLists.Count; i++) {
                args.Display.DrawPolyline(_polylineLists[i], _polyLineColorList[i], 2);
            }

            for (int i = 0; i < _pointList.Count; i++)
            {
                // Points use the round active style at size 6, each in its own color.
                args.Display.DrawPoint(_pointList[i],Rhino.Display.PointStyle.RoundActivePoint, 6,_pointColorList[i]);
            }
        }


        protected override void DefineInputs(GH_InputParamManager pManager)
        {
            // SolveCore looks inputs up by these StringTable names rather than by index, so a
            // renamed input must change in both places. This first input, the session, is the only
            // required one.
            pManager.AddGenericParameter(StringTable.GetString003(), StringTable.GetString003(), StringTable.GetString334(), GH_ParamAccess.item);

            int p0 = pManager.AddGeometryParameter(StringTable.GetString513(), StringTable.GetString513(), StringTable.GetString688(), GH_ParamAccess.list);
            int p1 = pManager.AddGeometryParameter(StringTable.GetString515(), StringTable.GetString515(), StringTable.GetString689(), GH_ParamAccess.list);
            int p2 = pManager.AddCurveParameter(StringTable.GetString517(), StringTable.GetString517(), StringTable.GetString690(), GH_ParamAccess.list);
            int p3 = pManager.AddCurveParameter(StringTable.GetString519(), StringTable.GetString519(), StringTable.GetString691(), GH_ParamAccess.list);
            pManager.AddBooleanParameter(StringTable.GetString692(),StringTable.GetString692(), StringTable.GetString693(),GH_ParamAccess.item,false);
            int p4 = pManager.AddNumberParameter(StringTable.GetString694(),StringTable.GetString694(), StringTable.GetString695(),GH_ParamAccess.item,45.0);
            int p5 = pManager.AddNumberParameter(StringTable.GetString105(),StringTable.GetString105(), StringTable.GetString696(),GH_ParamAccess.list);
            int p6 = pManager.AddNumberParameter(StringTable.GetString697(), StringTable.GetString697(), StringTable.GetString698(), GH_ParamAccess.item);
            // All inputs except the session and the boolean are optional; the boolean and the
            // angle also carry defaults of false and 45.
            pManager[p0].Optional = true;
            pManager[p2].Optional = true;
            pManager[p3].Optional = true;
            pManager[p1].Optional = true;
            pManager[p5].Optional = true;
            pManager[p6].Optional = true;
            pManager[p4].Optional = true;
        }


        protected override void DefineOutputs(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(StringTable.GetString337(), StringTable.GetString337(), StringTable.GetString699(), GH_ParamAccess.item);
        }

        protected override void SolveCore(IGH_DataAccess DA)
        {
            App.Meshing.MeshModel.MeshSession _filedData = null;
            bool isvalid = DA.GetData(StringTable.GetString003(), ref _filedData);
            // Without a session nothing is output, and the preview stays empty after PreSolve.
            if (!isvalid || _filedData == null) { return; }
            // Later steps write into the object returned by Clone, not into the input. The result
            // lists below are reset so that each solve starts from empty collections.
            App.Meshing.MeshModel.MeshSession liveData = _filedData.Clone();
            DMesh3 baseMesh = liveData.Mesh;
            liveData.DisjointSetData = new List<int>();
            liveData.TileAreas = new List<double>();  
            liveData.TileFaceVertices = new List<List<int>>();
            liveData.DisjointSetPolylines = new List<List<int>>();
            liveData.Tiles = new List<List<g4.Vector3d>>();
            liveData.TileVertexVertices = new List<List<int>>();  
            liveData.TileEdgeVertices = new List<List<int>>();
            liveData.TileEdgesPlanar = new List<bool>();
            liveData.TileVerticesPlanar = new List<bool>();
            liveData.CardOriginalIndices = new List<int>();
            liveData.Distances = new List<double>();

            List<object> _PointList = new List<object>();
            DA.GetDataList(StringTable.GetString513(), _PointList);
            List<object> _pointList_ =new List<object>();
            DA.GetDataList(StringTable.GetString515(), _pointList_);
            List<Curve> _SuppointList = new List<Curve>();
            DA.GetDataList(StringTable.GetString517(), _SuppointList);
            List<Curve> _Sup_pointList_ = new List<Curve>();
            DA.GetDataList(StringTable.GetString519(), _Sup_pointList_);
            // pointcount is the combined length of the four optional lists and sets how many
            // influence lengths and angle flags are expected. Example: 2 + 0 + 3 + 1 = 6.
            int pointcount = _PointList.Count + _pointList_.Count + _SuppointList.Count + _Sup_pointList_.Count;
            
            // add interest points
            bool ontherIn = false;
            // ontherIn becomes true once any of the four lists has an item. It decides whether
            // projection, strips and filters run, and it is passed on to BuildToolpaths.
            if (_PointList.Count == 0 &&_pointList_.Count==0&&_SuppointList.Count==0&&_Sup_pointList_.Count==0)
            { ontherIn = false; }
            else
            { ontherIn = true; }

            // add interest influence
            bool _supOrNot = false;
            DA.GetData(StringTable.GetString692(), ref _supOrNot);
            bool _supClosed = _supOrNot;
            
            // 45 is kept when the angle input yields nothing.
            double degreeLink = 45;
            DA.GetData(StringTable.GetString694(), ref degreeLink);
            double _pinchLength = 0.0;
            List<double> _influenceWholeLength = new List<double>();

            AxisAlignedBox3d meshBoundingBox = baseMesh.CachedBounds;
            // Estimates a typical edge length as the bounding box diagonal over the square root of
            // the triangle count. Example: a diagonal of 100 and 400 triangles give 100 / 20 = 5,
            // so the default interest length is 10 and the default influence length is 0.5.
            double _averegeEdgeLength = meshBoundingBox.DiagonalLength / Math.Sqrt(baseMesh.TriangleCount);

            double _defaultInterestLength = _averegeEdgeLength * 2;
            double _defaultinfluenceLength = _averegeEdgeLength * 0.1;
            // Factor always takes the derived default, never a user value.
            liveData.Factor = _defaultInterestLength;

            
            // A single value is repeated for every point, and a list of exactly pointcount values
            // is used as given. Any other count stops the solve with an error. Example: with 3
            // points, [2.0] becomes [2.0, 2.0, 2.0], while [1.0, 2.0] is rejected. With no input,
            // every point gets the default interest length.
            bool isUpdateNeed = DA.GetDataList(StringTable.GetString105(), _influenceWholeLength);
            if (isUpdateNeed)
            {
                if (_influenceWholeLength.Count == 1)
                {
                    _influenceWholeLength = Enumerable.Repeat(_influenceWholeLength[0], pointcount).ToList();
                }
                else if (_influenceWholeLength.Count != pointcount)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,$"{StringTable.GetString701()}{pointcount}{StringTable.GetString702()}{_influenceWholeLength.Count}{StringTable.GetString054()}");
                    return;
                }
            }
            else
            {
                _influenceWholeLength = Enumerable.Repeat(_defaultInterestLength, pointcount).ToList();
            }
            // TileAreas receives the per-point lengths, replacing the empty list assigned above.
            liveData.TileAreas = _influenceWholeLength;

            _pinchLength = _defaultinfluenceLength;
            // When the spacing input gives no value, the derived default influence length is kept
            // as the spacing.
            bool isInputValid= DA.GetData(StringTable.GetString697(), ref  _pinchLength);
            if (!isInputValid)
            {
                _pinchLength = _defaultinfluenceLength;
            }
            liveData.Spacing = _pinchLength;
            
            // empty extra parameter model
            List<bool> islimitsAngle=new List<bool>();
            // One false flag per point, handed to ApplyRegionFilters.
            islimitsAngle = Enumerable.Repeat(false, pointcount).ToList();
            
            if (ontherIn)
            {
                List<List<g4.Vector3d>> _special1, _special2, _special3, _specail4;
                // Projection uses the session spacing, so Spacing must be set before this call.
                // The four outputs feed AddAllStrips in the same order as the four input lists.
                DataTreeConverter.ProjectGeometryToMesh(_PointList, _pointList_, _SuppointList, _Sup_pointList_, baseMesh, liveData.Spacing, out _special1, out _special2, out _special3, out _specail4);
                App.Meshing.PathPlanner.AddAllStrips(liveData, _special1, _special2, _special3, _specail4);
                App.Meshing.PathPlanner.ApplyRegionFilters(liveData, islimitsAngle);
            }
            
            // Runs whether or not extra geometry was given, with the closed flag and angle as
            // read.
            App.Meshing.ToolpathBuilder2.BuildToolpaths(liveData,ontherIn,_supClosed,degreeLink);
            
            // Throws when every vent normal is close to zero length. Because All is true for an
            // empty sequence, an empty VentNormals also throws.
            if (new List<g4.Vector3d>(liveData.VentNormals).All(v=>v.LengthSquared < 1e-12))
            { throw new InvalidOperationException(StringTable.GetString213()); }

            
            var mr = DataTreeConverter.BuildColoredMesh(liveData, colorDict);
            
            // With no colored mesh the session is still output, but the preview fields keep the
            // empty state left by PreSolve.
            if (mr.Mesh==null)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, StringTable.GetString703());
                DA.SetData(StringTable.GetString337(), new MeshGoo(liveData));
                return;
            }
            // The preview fields are replaced only here, after a colored mesh exists.
            _isosphericalMesh = mr.Mesh;
            _pointList = mr.Points;
            _pointColorList = mr.PointColors; 
            _polylineLists = mr.CurvePointLists;
            _polyLineColorList = mr.CurveColors;
            DA.SetData(StringTable.GetString337(), new MeshGoo(liveData));
        }
        }
}
