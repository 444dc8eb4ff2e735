/*
 * Maps scalar data from mesh sessions and polyline sets to display colours through Grasshopper
 * gradients. Each public ColourVertices method takes one value series from a MeshData, or computes
 * one from normals or distances. It pairs the series with a gradient and a min–max range and
 * passes them to MapValuesToVertexColours. The ColourFaces methods do the same for a PolylineData
 * through MapValuesToSegmentColours, which returns one colour per outline segment. Both mappers
 * turn each value into a 0..1 position against the range, clamp it, and sample the gradient;
 * missing inputs or mismatched counts give an empty list rather than an exception.
 */
#nullable enable

using Core;
using Core.am;
using PolylineData = App.Meshing.MeshModel.PolyLineSet;
using MeshData = App.Meshing.MeshModel.MeshSession;
using Grasshopper.GUI.Gradient;

namespace Components;

public static class MeshColourizer {
    /// <summary>
    /// These colour fields are public, static and writable. Each Create gradient method reads them
    /// at the moment it runs, so changing one affects gradients built afterwards but not the Cached
    /// gradients already built.
    /// </summary>
    public static System.Drawing.Color LightGrey = System.Drawing.Color.FromArgb(255, 245, 245, 245);
    public static System.Drawing.Color Purple = System.Drawing.Color.FromArgb(255, 115, 29, 216);
    public static System.Drawing.Color SteelBlue = System.Drawing.Color.FromArgb(255, 6, 105, 156);
    public static System.Drawing.Color Yellow = System.Drawing.Color.FromArgb(255, 227, 243, 31);
    public static System.Drawing.Color DarkGrey = System.Drawing.Color.FromArgb(255, 38, 38, 38);
    public static System.Drawing.Color Orange = System.Drawing.Color.FromArgb(255, 255, 87, 51);
    public static System.Drawing.Color Teal = System.Drawing.Color.FromArgb(255, 6, 105, 156);
    public static System.Drawing.Color Magenta = System.Drawing.Color.FromArgb(255, 235, 30, 235);
    
    public static System.Drawing.Color Gold = System.Drawing.Color.FromArgb(255, 255, 239, 13);
    public static System.Drawing.Color Green = System.Drawing.Color.FromArgb(255, 51, 255, 87);
    public static System.Drawing.Color Azure = System.Drawing.Color.FromArgb(255, 0, 184, 255);

    /// <summary>
    /// Static initialisers run in declaration order, so the colour fields above are set before
    /// these gradients are built. Moved above them, the builders would read default (empty) Color
    /// values. Each cached gradient is one shared object, and readonly only fixes the reference.
    /// </summary>
    public static readonly GH_Gradient CachedAlphaFadeGradient = CreateAlphaFadeGradient();
    public static readonly GH_Gradient CachedDarkToLightGradient = CreateDarkToLightGradient();
    public static readonly GH_Gradient CachedPurpleToLightGradient = CreatePurpleToLightGradient();
    public static readonly GH_Gradient CachedPurpleToPaleGradient = CreatePurpleToPaleGradient();
    public static readonly GH_Gradient CachedHeatGradient = CreateHeatGradient();
    public static readonly GH_Gradient CachedLightToDarkGradient = CreateLightToDarkGradient();
    public static readonly GH_Gradient CachedBandedRedGradient = CreateBandedRedGradient();
    public static readonly GH_Gradient CachedPurpleMagentaGradient = CreatePurpleMagentaGradient();
    public static readonly GH_Gradient CachedWhiteBlueGradient = CreateWhiteBlueGradient();
    public static readonly GH_Gradient CachedWhiteRedGradient = CreateWhiteRedGradient();

    /// <summary>
    /// Built once when the type initialises; CreateGradientStrip itself returns a new bitmap on
    /// every call.
    /// </summary>
    public static readonly System.Drawing.Bitmap GradientStripBitmap = CreateGradientStrip();

    /// <summary>
    /// Min–max pairs handed to the mappers: a value at Min samples the gradient at 0, a value at
    /// Max samples it at 1, and values outside the pair are clamped to the nearer end.
    /// </summary>
    private static class ColourRanges {
        public static readonly double RangeAMin = 0.0;
        public static readonly double RangeAMax = 100.0;
        
        public static readonly double RangeBMin = 0.0;
        public static readonly double RangeBMax = 1.0;

        public static readonly double RangeCMin = 0.0;
        public static readonly double RangeCMax = 1.0;
        
        public static readonly double RangeDMin = 0.0;
        public static readonly double RangeDMax = 1.0;

        public static readonly double RangeEMin = 0.5;
        public static readonly double RangeEMax = 15.0;
        
        public static readonly double AngleFMin = -45.0;
        public static readonly double AngleFMax = 80.0;
        
        public static readonly double RangeGMin = 0.0;
        public static readonly double RangeGMax = 10.0;
        
        public static readonly double AngleHMin = -45.0;
        public static readonly double AngleHMax = 80.0;
        
        public static readonly double RangeIMin = 0.0;
        public static readonly double RangeIMax = 5.0;
        
        public static readonly double RangeJMin = 0.5;
        public static readonly double RangeJMax = 15.0;

        public static readonly double RangeKMin = 0.0;
        public static readonly double RangeKMax = 1.0;
    }

    #region Color Generating Functions
    /// <summary>
    /// Returns a 1000 by 1 strip. Pixels 0 to 499 are fully transparent and pixels 500 to 999 are
    /// grey at alpha 75 of 255, so there is a hard step at the midpoint.
    /// </summary>
    public static System.Drawing.Bitmap CreateGradientStrip() {
        System.Drawing.Bitmap bitmap =
            new System.Drawing.Bitmap( 1000, 1 );
        for( int i = 0; i < 1000; i++ ) {
            System.Drawing.Color color = i < 500 ?
                System.Drawing.Color.FromArgb( 0, 0, 0, 0 ) :
                System.Drawing.Color.FromArgb( 75, 115, 115, 115 );
            bitmap.SetPixel( i, 0, color );
        }
        return bitmap;
    }

    private static GH_Gradient CreateAlphaFadeGradient() {
        // FromArgb(alpha, colour) keeps the RGB of the colour and replaces its alpha. Integer
        // division gives 255 / 2 = 127, so both ends of this gradient are about half transparent.
        System.Drawing.Color endColour = System.Drawing.Color.FromArgb( SteelBlue.A / 2, SteelBlue );
        System.Drawing.Color startColour = System.Drawing.Color.FromArgb( LightGrey.A / 2, LightGrey );
        GH_Gradient gradient = new GH_Gradient();
        gradient.AddGrip( 0.0, startColour );
        gradient.AddGrip( 1.0, endColour );

        return gradient;
    }

    /// <summary>
    /// Three grips run from blue at 0 through a mauve at 0.5 to an orange at 1.0 that has the same
    /// RGB as the Orange field.
    /// </summary>
    private static GH_Gradient CreateHeatGradient() {
        GH_Gradient gradient = new GH_Gradient();
        gradient.AddGrip( 0.0, System.Drawing.Color.FromArgb( 255, 12, 106, 237 ) );
        gradient.AddGrip( 0.5, System.Drawing.Color.FromArgb( 255, 193, 97, 146 ) );
        gradient.AddGrip( 1.0, System.Drawing.Color.FromArgb( 255, 255, 87, 51 ) );

        return gradient;
    }

    /// <summary>
    /// Grips placed 0.00001 apart make hard edges between bands. From 0 to 0.25 the colour runs
    /// from pure red to dark red, then jumps to bright purple and blends to grey by 0.42. It stays
    /// grey up to 0.94 and is black from 0.94001 to 1. The three-argument FromArgb gives opaque
    /// colours.
    /// </summary>
    private static GH_Gradient CreateBandedRedGradient() {
        GH_Gradient gradient = new GH_Gradient();
        gradient.AddGrip( 0.0, System.Drawing.Color.FromArgb( 245, 0, 0 ) );
        gradient.AddGrip( 0.00001, System.Drawing.Color.FromArgb( 245, 0, 0 ) ); // Pure Red
        gradient.AddGrip( 0.25, System.Drawing.Color.FromArgb( 12, 0, 0 ) ); // Dark Red
        gradient.AddGrip( 0.25001, System.Drawing.Color.FromArgb( 116, 28, 217 ) ); // Bright Purple
        gradient.AddGrip( 0.42, System.Drawing.Color.FromArgb( 204, 204, 204 ) ); // Gray
        gradient.AddGrip( 0.42001, System.Drawing.Color.FromArgb( 204, 204, 204 ) ); // Gray
        gradient.AddGrip( 0.94, System.Drawing.Color.FromArgb( 204, 204, 204 ) ); // Gray
        gradient.AddGrip( 0.94001, System.Drawing.Color.Black );
        gradient.AddGrip( 0.99999, System.Drawing.Color.Black );
        gradient.AddGrip( 1.0, System.Drawing.Color.Black );

        return gradient;
    }

    /// <summary>
    /// The first two bands match the banded red gradient, but orange replaces purple and grey holds
    /// all the way to 1.0 with no black band. Only ColourFacesByGradientC builds it, and there is
    /// no cached copy.
    /// </summary>
    private static GH_Gradient CreateBandedOrangeGradient() {
        GH_Gradient gradient = new GH_Gradient();
        gradient.AddGrip( 0.0, System.Drawing.Color.FromArgb( 245, 0, 0 ) );
        gradient.AddGrip( 0.00001, System.Drawing.Color.FromArgb( 245, 0, 0 ) ); // Pure Red
        gradient.AddGrip( 0.25, System.Drawing.Color.FromArgb( 12, 0, 0 ) ); // Dark Red
        gradient.AddGrip( 0.25001, System.Drawing.Color.FromArgb( 255, 94, 0 ) ); // Orange
        gradient.AddGrip( 0.42, System.Drawing.Color.FromArgb( 204, 204, 204 ) ); // Gray
        gradient.AddGrip( 0.42001, System.Drawing.Color.FromArgb( 204, 204, 204 ) ); // Gray
        gradient.AddGrip( 1.0, System.Drawing.Color.FromArgb( 204, 204, 204 ) ); // Gray

        return gradient;
    }

    /// <summary>
    /// A t of exactly 0 gives a dark purple, and anything just above jumps to magenta and fades to
    /// grey by 0.33. Grey holds through 0.661, then the colour blends toward a strong blue at
    /// 0.99999 and drops to a near-black blue at exactly 1.0.
    /// </summary>
    private static GH_Gradient CreatePurpleMagentaGradient() {
        GH_Gradient gradient = new GH_Gradient();
        gradient.AddGrip( 0.0, System.Drawing.Color.FromArgb( 40, 0, 40 ) );
        gradient.AddGrip( 0.00001, System.Drawing.Color.Magenta );
        gradient.AddGrip( 0.33, System.Drawing.Color.FromArgb( 204, 204, 204 ) );
        gradient.AddGrip( 0.331, System.Drawing.Color.FromArgb( 204, 204, 204 ) );
        gradient.AddGrip( 0.66, System.Drawing.Color.FromArgb( 204, 204, 204 ) );
        gradient.AddGrip( 0.661, System.Drawing.Color.FromArgb( 204, 204, 204 ) );
        gradient.AddGrip( 0.99999, System.Drawing.Color.FromArgb( 28, 12, 224 ) );
        gradient.AddGrip( 1.0, System.Drawing.Color.FromArgb( 4, 2, 35 ) );

        return gradient;
    }

    private static GH_Gradient CreateDarkToLightGradient() {
        GH_Gradient gradient = new GH_Gradient();
        gradient.AddGrip( 0.0, DarkGrey );
        gradient.AddGrip( 1.0, LightGrey );

        return gradient;
    }

    private static GH_Gradient CreatePurpleToLightGradient() {
        GH_Gradient gradient = new GH_Gradient();
        gradient.AddGrip( 0.0, Purple );
        gradient.AddGrip( 1.0, LightGrey );

        return gradient;
    }

    private static GH_Gradient CreatePurpleToPaleGradient() {
        GH_Gradient gradient = new GH_Gradient();
        gradient.AddGrip( 0.0, Purple );
        gradient.AddGrip( 1.0, LightGrey );

        return gradient;
    }

    private static GH_Gradient CreateLightToDarkGradient() {
        GH_Gradient gradient = new GH_Gradient();
        gradient.AddGrip( 0.0, LightGrey );
        gradient.AddGrip( 1.0, DarkGrey );

        return gradient;
    }

    private static GH_Gradient CreateWhiteBlueGradient() {
        GH_Gradient gradient = new GH_Gradient();
        gradient.AddGrip( 0.0, System.Drawing.Color.White );
        gradient.AddGrip( 1.0, System.Drawing.Color.Blue );
        return gradient;
    }

    private static GH_Gradient CreateWhiteRedGradient() {
        GH_Gradient gradient = new GH_Gradient();
        gradient.AddGrip( 0.0, System.Drawing.Color.White );
        gradient.AddGrip( 1.0, System.Drawing.Color.Red );
        return gradient;
    }
    #endregion

    #region Class Specific Functions

    /// <summary>
    /// Each ColourVertices wrapper builds a new gradient per call. Null-conditional access means a
    /// null session gives null values, and the mapper then returns an empty list. Here rotations
    /// are read against 0..100, so a value of 25 samples the light-to-dark gradient at 0.25.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourVerticesByRange( MeshData? data ) {
        GH_Gradient gradient = CreateLightToDarkGradient();
        var values = data?.Rotations;
        return MapValuesToVertexColours(data, values, gradient, ColourRanges.RangeAMin, ColourRanges.RangeAMax);
    }

    /// <summary>
    /// Weights are read against RangeE, 0.5..15. For example, 7.75 gives (7.75 − 0.5) / 14.5 = 0.5,
    /// which is midway along the half-transparent fade.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourVerticesByValues( MeshData? data ) {
        GH_Gradient gradient = CreateAlphaFadeGradient();
        var values = data?.Weights;
        return MapValuesToVertexColours(data, values, gradient, ColourRanges.RangeEMin, ColourRanges.RangeEMax);
    }

    /// <summary>
    /// Series8 is read against 0..1, so values are used as gradient positions directly and then
    /// clamped.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourVerticesByLoad( MeshData? data ) {
        GH_Gradient gradient = CreateDarkToLightGradient();
        var values = data?.Series8;
        return MapValuesToVertexColours(data, values, gradient, ColourRanges.RangeDMin, ColourRanges.RangeDMax);
    }

    /// <summary>
    /// Series1 is read against 0..1 on the purple-to-light gradient.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourVerticesByStress( MeshData? data ) {
        GH_Gradient gradient = CreatePurpleToLightGradient();
        var values = data?.Series1;
        return MapValuesToVertexColours(data, values, gradient, ColourRanges.RangeBMin, ColourRanges.RangeBMax);
    }

    /// <summary>
    /// Series2 is read against 0..1 on the purple-to-pale gradient.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourVerticesByPressure( MeshData? data ) {
        GH_Gradient gradient = CreatePurpleToPaleGradient();
        var values = data?.Series2;
        return MapValuesToVertexColours(data, values, gradient, ColourRanges.RangeCMin, ColourRanges.RangeCMax);
    }

    /// <summary>
    /// The range comes from the distances themselves, so the smallest value gets the blue start and
    /// the largest gets the orange end. The empty check must come before Enumerable.Min and Max,
    /// because they throw InvalidOperationException on an empty sequence. If all distances are
    /// equal, the range is zero and every vertex gets the start colour.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourVerticesByNormalised( MeshData? data ) {
        var values = data?.Distances;
        if (values == null || values.Count == 0) {
            return new System.Collections.Generic.List<System.Drawing.Color>();
        }

        double min = System.Linq.Enumerable.Min(values);
        double max = System.Linq.Enumerable.Max(values);

        GH_Gradient gradient = CreateHeatGradient();

        return MapValuesToVertexColours(data, values, gradient, min, max);
    }

    /// <summary>
    /// Returns the colours together with the classified values, so callers get both from one pass.
    /// Vent normals are preferred and mesh normals are the fallback; if both are null or empty, two
    /// empty lists come back.
    /// </summary>
    public static (System.Collections.Generic.List<System.Drawing.Color>, System.Collections.Generic.List<double>) ColourVerticesByDisplacement( MeshData? data ) {
        var vectors = data?.VentNormals;
        var values = new System.Collections.Generic.List<double>();

        if (vectors == null || vectors.Count == 0) {
            vectors = data?.Normals;
            if (vectors == null || vectors.Count == 0) {
                return (new System.Collections.Generic.List<System.Drawing.Color>(), values);
            }
        }

        // Execution only reaches here when vectors is non-empty, which needs a non-null data, so
        // the null-forgiving operator holds. Only Item1 of the classifier's result is used.
        values = App.Meshing.MeshSolver.ClassifyMeshRegions(data!.Mesh, vectors, true).Item1;

        // The gradient range is taken from the classified values, so the heat gradient always
        // spans their full spread.
        double min = System.Linq.Enumerable.Min(values);
        double max = System.Linq.Enumerable.Max(values);

        GH_Gradient gradient = CreateHeatGradient();

        return (MapValuesToVertexColours(data, values, gradient, min, max), values);
    }

    /// <summary>
    /// Requires a non-null data: the null-forgiving operator does no check, and data.Mesh would
    /// throw NullReferenceException. Angle deviations are read against -45..80. An angle of 17.5
    /// gives 62.5 / 125 = 0.5, which falls in the grey band of the banded red gradient, while -20
    /// gives 0.2, in the red band.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourVerticesByForce( MeshData? data ) {
        GH_Gradient gradient = CreateBandedRedGradient();
        var (angles, _) = App.Meshing.NormalAngleMetrics.ComputeAngleDeviations(data!.Mesh, data.Distances);
        return MapValuesToVertexColours(data, angles, gradient, ColourRanges.AngleFMin, ColourRanges.AngleFMax);
    }

    /// <summary>
    /// Has the same non-null precondition on data. Vent normals are scored when present, otherwise
    /// mesh normals; if neither has entries, values stays empty and an empty list is returned.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourVerticesByDisplacementOrFallback( MeshData? data ) {
        GH_Gradient gradient = CreateBandedRedGradient();
        var values = new System.Collections.Generic.List<double>();

        if (data!.VentNormals != null && data.VentNormals.Count != 0) {
            var primary = App.Meshing.NormalAngleMetrics.ScoreMeshNormals( data.Mesh, data.VentNormals );
            values = primary.Item1;
        }
        else if (data.Normals != null && data.Normals.Count != 0) {
            var fallback = App.Meshing.NormalAngleMetrics.ScoreMeshNormals( data.Mesh, data.Normals );
            values = fallback.Item1;
        }

        if (values == null || values.Count == 0) {
            return new System.Collections.Generic.List<System.Drawing.Color>();
        }

        return MapValuesToVertexColours(data, values, gradient, ColourRanges.AngleFMin, ColourRanges.AngleFMax);
    }

    /// <summary>
    /// Colours vertices by category, with no gradient. Every vertex starts light grey, then Groups,
    /// Labels and Seams are painted in that order, so a later list overwrites an earlier one. A
    /// vertex in both Groups and Seams ends up magenta. Every index must lie in 0..VertexCount−1,
    /// or the list indexer throws ArgumentOutOfRangeException.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourVerticesByMarkers( MeshData? data ) {
        if (data == null || data.Mesh == null) {
            return new System.Collections.Generic.List<System.Drawing.Color>();
        }

        var colours = new System.Collections.Generic.List<System.Drawing.Color>( data.Mesh.VertexCount );
        for (int i = 0; i < data.Mesh.VertexCount; i++) {
            colours.Add( LightGrey ); 
        }

        foreach (int index in data.Groups) {
            colours[index] = Orange; 
        }

        foreach (int index in data.Labels) {
            colours[index] = Teal; 
        }

        foreach (int index in data.Seams) {
            colours[index] = Magenta; 
        }

        return colours;
    }

    /// <summary>
    /// Series7 is read against 0..10 on the half-transparent fade, so 5 samples it at 0.5.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourVerticesByUtilisation( MeshData? data ) {
        GH_Gradient gradient = CreateAlphaFadeGradient();
        var values = data?.Series7;
        return MapValuesToVertexColours(data, values, gradient, ColourRanges.RangeGMin, ColourRanges.RangeGMax);
    }
    #endregion

    /// <summary>
    /// Takes values given per vertex or per triangle and returns one colour per value, in order. It
    /// returns an empty list when data, mesh, values or gradient is null, or when the count matches
    /// neither the vertex count nor the triangle count.
    /// </summary>
    private static System.Collections.Generic.List<System.Drawing.Color> MapValuesToVertexColours( MeshData? data, 
        System.Collections.Generic.List<double>? values, 
        GH_Gradient? gradient, double min, double max ) {
        if (data == null || data.Mesh == null || values == null || gradient == null) {
            return new System.Collections.Generic.List<System.Drawing.Color>();
        }

        int vertexCount = data.Mesh.VertexCount;

        // The per-vertex match is tested first, so if the vertex count equals the triangle count,
        // the values are treated as per-vertex.
        if (values.Count != vertexCount) {
            if (values.Count == data.Mesh.TriangleCount) {
                // Per-triangle values are turned into per-vertex values here before colouring; the
                // colour list then follows the length of the converted list.
                var vertexValues = App.Meshing.CurveLib.PolylineTools.AreaWeightedVertexScalars( data.Mesh, values );
                values = vertexValues;
            }
            else {
                return new System.Collections.Generic.List<System.Drawing.Color>();
            }
        }

        var colours = new System.Collections.Generic.List<System.Drawing.Color>( vertexCount );
        double range = max - min;

        // When min is not below max there is nothing to normalise against, and dividing by a zero
        // range would give NaN or infinity. So every vertex takes the gradient's start colour.
        if (range <= 0) {
            System.Drawing.Color colour = gradient.ColourAt( 0.0 );
            for (int i = 0; i < vertexCount; i++) {
                colours.Add( colour );
            }
            return colours;
        }

        foreach (double value in values) {
            // For example, with min 0.5 and max 15, a value of 7.75 gives (7.75 − 0.5) / 14.5 =
            // 0.5.
            double t = (value - min) / range;
            
            // Clamping sends values outside the range to the nearer end: a value of 20 on 0.5..15
            // gives t ≈ 1.34, which becomes 1.
            t = System.Math.Max(0.0, System.Math.Min(1.0, t));
            
            System.Drawing.Color colour = gradient.ColourAt( t );
            colours.Add( colour );
        }

        return colours;
    }

    /// <summary>
    /// The ColourFaces wrappers mirror the vertex ones for polyline sets. Each picks one value
    /// series and a range, and the result holds one colour per outline segment.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourFacesByRange( PolylineData? data ) {
        GH_Gradient gradient = CreateLightToDarkGradient();
        var values = data?.Values12;
        return MapValuesToSegmentColours(data, values, gradient, ColourRanges.RangeAMin, ColourRanges.RangeAMax);
    }

    public static System.Collections.Generic.List<System.Drawing.Color> ColourFacesByValues( PolylineData? data ) {
        GH_Gradient gradient = CreatePurpleToLightGradient();
        var values = data?.Values6;
        return MapValuesToSegmentColours(data, values, gradient, ColourRanges.RangeBMin, ColourRanges.RangeBMax);
    }

    public static System.Collections.Generic.List<System.Drawing.Color> ColourFacesByLoad( PolylineData? data ) {
        GH_Gradient gradient = CreatePurpleToPaleGradient();
        var values = data?.Values7;
        return MapValuesToSegmentColours(data, values, gradient, ColourRanges.RangeCMin, ColourRanges.RangeCMax);
    }

    public static System.Collections.Generic.List<System.Drawing.Color> ColourFacesByStress( PolylineData? data ) {
        GH_Gradient gradient = CreateAlphaFadeGradient();
        var values = data?.Values13;
        return MapValuesToSegmentColours(data, values, gradient, ColourRanges.RangeGMin, ColourRanges.RangeGMax);
    }

    /// <summary>
    /// Uses a fixed range of 0..1 on the banded red gradient, so a value of 0.3 falls in the
    /// purple-to-grey band.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourFacesByNormalised( PolylineData? data ) {
        GH_Gradient gradient = CreateBandedRedGradient();
        var values = data?.Values16;
        return MapValuesToSegmentColours(data, values, gradient, 0.0, 1.0);
    }
    
    /// <summary>
    /// Uses a fixed range of 0..1, so 0.3 lands in the orange-to-grey band and anything above 0.42
    /// is grey.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourFacesByGradientC( PolylineData? data ) {
        GH_Gradient gradient = CreateBandedOrangeGradient();
        var values = data?.Values18;
        return MapValuesToSegmentColours(data, values, gradient, 0.0, 1.0);
    }

    /// <summary>
    /// Uses a fixed range of 0..1, so only values of 0 or less give the dark purple end, and the
    /// middle third is grey.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourFacesByGradientD( PolylineData? data ) {
        GH_Gradient gradient = CreatePurpleMagentaGradient();
        var values = data?.Values14;
        return MapValuesToSegmentColours(data, values, gradient, 0.0, 1.0);
    }

    /// <summary>
    /// Samples the shared cached gradient rather than building a new one, against RangeJ, 0.5..15.
    /// The mapper repeats the same empty check.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourFacesByCount( PolylineData? data ) {
        if (data?.Values3 == null || data.Values3.Count == 0) {
            return new System.Collections.Generic.List<System.Drawing.Color>();
        }

        return MapValuesToSegmentColours(data, data.Values3, CachedWhiteBlueGradient, ColourRanges.RangeJMin, ColourRanges.RangeJMax);
    }

    /// <summary>
    /// Samples the shared cached white-to-red gradient against 0..1.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourFacesByDisplacement( PolylineData? data ) {
        if (data?.Values4 == null || data.Values4.Count == 0) {
            return new System.Collections.Generic.List<System.Drawing.Color>();
        }

        return MapValuesToSegmentColours(data, data.Values4, CachedWhiteRedGradient, ColourRanges.RangeKMin, ColourRanges.RangeKMax);
    }

    /// <summary>
    /// Per-vertex factors are read against 0..1 on the light-to-dark gradient, then averaged per
    /// segment by the mapper.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourFacesByMarkers( PolylineData? data ) {
        GH_Gradient gradient = CreateLightToDarkGradient();
        var values = data?.VertexFactors;
        return MapValuesToSegmentColours(data, values, gradient, ColourRanges.RangeDMin, ColourRanges.RangeDMax);
    }

    /// <summary>
    /// Requires a non-null data, because of the null-forgiving operator. Min and Max run before the
    /// mapper's empty check, so they need CumulativeLengths to return at least one value. The
    /// gradient spans the values' own range.
    /// </summary>
    public static System.Collections.Generic.List<System.Drawing.Color> ColourFacesByAveraged( PolylineData? data ) {
        GH_Gradient gradient = CreateHeatGradient();
        var values = App.Meshing.PolyLineExtensions.CumulativeLengths(data!.Outline);
        return MapValuesToSegmentColours(data, values, gradient, System.Linq.Enumerable.Min(values), System.Linq.Enumerable.Max(values));
    }

    /// <summary>
    /// Works on an open polyline outline. The values must be given either per vertex or per
    /// segment, and the result always holds one colour per segment, or is empty.
    /// </summary>
    private static System.Collections.Generic.List<System.Drawing.Color> MapValuesToSegmentColours( PolylineData? data, 
        System.Collections.Generic.List<double>? values, GH_Gradient? gradient, double min, double max ) {
        if (data == null || data.Outline == null || values == null || gradient == null || values.Count == 0) {
            return new System.Collections.Generic.List<System.Drawing.Color>();
        }

        int vertexCount = data.Outline.VertexCount;

        // An open polyline with n vertices has n − 1 segments; for example, 5 vertices give 4
        // segments.
        int segmentCount = vertexCount - 1;

        var perVertex = values.Count == vertexCount;
        
        // The two counts differ by one, so at most one of these flags can be true.
        var perSegment = values.Count == segmentCount;

        if (!perVertex && !perSegment) {
            return new System.Collections.Generic.List<System.Drawing.Color>();
        }

        var range = max - min;
        // Sampled once and reused for every element when the range is zero or negative.
        var baseColour = gradient.ColourAt(0.0);

        // Per-segment values are coloured directly, using the same normalise-and-clamp step as the
        // vertex mapper.
        if (perSegment) {
            System.Collections.Generic.List<System.Drawing.Color> segmentColours = new System.Collections.Generic.List<System.Drawing.Color>(segmentCount);

            if (range <= 0) {
                for (int index = 0; index < segmentCount; index++) {
                    segmentColours.Add(baseColour);
                }
            } else {
                for (int index = 0; index < segmentCount; index++) {
                    double t = (values[index] - min) / range;
                    t = System.Math.Max(0.0, System.Math.Min(1.0, t));
                    var colour = gradient.ColourAt(t);
                    segmentColours.Add(colour);
                }
            }
            return segmentColours;
        }

        // Per-vertex values are coloured at each vertex first; those colours are then blended into
        // segment colours below.
        System.Collections.Generic.List<System.Drawing.Color> vertexColours = new System.Collections.Generic.List<System.Drawing.Color>( vertexCount );
        if (range <= 0) {
            for (int index = 0; index < vertexCount; index++) {
                vertexColours.Add(baseColour);
            }
        }
        else {
            for (int index = 0; index < vertexCount; index++) {
                double t = (values[index] - min) / range;
                t = System.Math.Max(0.0, System.Math.Min(1.0, t)); 
                var colour = gradient.ColourAt(t);
                vertexColours.Add(colour);
            }
        }

        // Each segment gets the channel-wise mean of its two end colours, with integer division.
        // For example, red channels of 245 and 12 give 257 / 2 = 128. Alpha is averaged too. An
        // outline with a single vertex has zero segments and gives an empty list.
        System.Collections.Generic.List<System.Drawing.Color> averaged = new System.Collections.Generic.List<System.Drawing.Color>(segmentCount);
        for (int i = 0; i < segmentCount; i++) {
            var start = vertexColours[i];
            var end = vertexColours[i + 1];
            
            int red = (start.R + end.R) / 2;
            int green = (start.G + end.G) / 2;
            int blue = (start.B + end.B) / 2;
            int alpha = (start.A + end.A) / 2;
            
            averaged.Add(System.Drawing.Color.FromArgb(alpha, red, green, blue));
        }

        return averaged;
    }
}
