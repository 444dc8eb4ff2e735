/*
 * Turns directions and angle samples into per-item angles measured from the horizontal plane, and
 * turns those angles into a single relevance score. Most scorers convert each item to degrees as
 * 90 minus its angle to +Z. They then rescale these angles, apply a bump penalty and sum the
 * penalties. The score is 10 when the sum is zero and falls to 0 as the sum reaches a limit
 * proportional to the item count. ScoreSamples and ScoreConstantSamples instead take a per-sample
 * range from BuildCurveSegments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using g4;

namespace App.Meshing
{
	public static class NormalAngleMetrics
	{
		/// <summary>
		/// Passed to every Normalize call in this class as its epsilon argument.
		/// </summary>
		private const double NormalizeEpsilon = 2.220446049250313e-16;

		/// <summary>
		/// Scores a polyline by the slope of its segments: a horizontal segment gives 0, a segment
		/// pointing straight up gives +90, and one pointing straight down gives -90. The returned
		/// list holds these angles, one per segment.
		/// </summary>
		public static (List<double> bridges, double relevance) ScorePolyline(PolyLine3d iP)
		{
			double angleMin = -45;
			double angleMax = 80;
			double widthMin = -0.38;
			double widthMax = 0.38;
			Vector3d gVector = new Vector3d(0, 0, 1);

			List<double> bridgeAngles = new List<double>();
			foreach (Segment3d bridgeSegments in iP.SegmentItr())
			{
				Vector3d bridgeDirection = bridgeSegments.P1 - bridgeSegments.P0;
				bridgeDirection.Normalize(NormalizeEpsilon);
				double angleToLook = Vector3d.AngleD(bridgeDirection, gVector);
				double bridgeAngle = 90.0 - angleToLook;
				bridgeAngles.Add(bridgeAngle);
			}

			CurveLib.RescaleLinear(-45, 80, 0, 1, bridgeAngles);

			// The angles are mapped from [-45, 80] onto [-0.38, 0.38] before the bump penalty is
			// applied and summed.
			double sumBridge = CurveLib.BumpFunction(CurveLib.RescaleLinear(angleMin, angleMax, widthMin, widthMax, bridgeAngles)).Sum();

			double ratio = 0;
			double limit = 0.0003;
			// The limit scales with vertex count; for example, 100 vertices give a limit of 0.03.
			limit *= iP.VertexCount;

			if (sumBridge > limit)
			{
				ratio = 0;
			}
			else
			{
				// This curve is 10 at a sum of zero and 0 at the limit. Halfway, with sumBridge =
				// limit / 2, it gives 10 * (0.5 - 1/π), about 1.82.
				ratio = 10 * (1 - sumBridge / limit + Math.Sin(-Math.PI * sumBridge / limit) / Math.PI);
			}

			return (bridgeAngles, ratio);
		}

		/// <summary>
		/// Gets one direction per triangle from MeshSolver.ClassifyMeshRegions. It then scores the
		/// width angles (Item2) from the other overload rather than the normal angles, with a limit
		/// that scales with triangle count.
		/// </summary>
		public static (List<double> bridges, double relevance) ComputeAngleDeviations(DMesh3 iP, List<double> bruh)
		{
			double angleMin = -45;
			double angleMax = 80;
			double widthMin = -0.38;
			double widthMax = 0.38;

			var regions = MeshSolver.ClassifyMeshRegions(iP, bruh, true);
			List<Vector3d> Points = regions.Item1;
			List<double> bridges = ComputeAngleDeviations(iP, Points).Item2;

			CurveLib.RescaleLinear(-45, 80, 0, 1, bridges);

			double sumBridge = CurveLib.BumpFunction(CurveLib.RescaleLinear(angleMin, angleMax, widthMin, widthMax, bridges)).Sum();

			double ratio = 0;
			double limit = 0.0003;
			limit *= iP.TriangleCount;

			if (sumBridge > limit)
			{
				ratio = 0;
			}
			else
			{
				ratio = 10 * (1 - sumBridge / limit + Math.Sin(-Math.PI * sumBridge / limit) / Math.PI);
			}

			return (bridges, ratio);
		}

		/// <summary>
		/// Pairs the i-th direction in bruh with the i-th triangle in TriangleIndices order. bruh
		/// therefore needs at least as many entries as the mesh has triangles, and it is matched by
		/// position, not by triangle ID. meshNormals is the elevation of the direction itself.
		/// meshWidth is the elevation of the normalized cross product of the face normal and that
		/// direction.
		/// </summary>
		public static (List<double> meshNormals, List<double> meshWidth) ComputeAngleDeviations(DMesh3 iP, List<Vector3d> bruh)
		{
			List<double> meshNormals = new List<double>();
			List<double> meshWidth = new List<double>();
			List<Vector3d> normals = GetTriangleNormals(iP);
			Vector3d gVector = new Vector3d(0, 0, 1);

			for (int i = 0; i < normals.Count; ++i)
			{
				Vector3d triNormal = bruh[i];
				triNormal.Normalize(NormalizeEpsilon);
				Vector3d bruh85 = CrossNormalized(normals[i], triNormal);

				double angleNormal = Vector3d.AngleD(triNormal, gVector);
				double angleNormal85 = Vector3d.AngleD(bruh85, gVector);

				double angleToLook = 90 - angleNormal;
				double angleToLook85 = 90 - angleNormal85;

				meshNormals.Add(angleToLook);
				meshWidth.Add(angleToLook85);
			}

			return (meshNormals, meshWidth);
		}

		/// <summary>
		/// Works like ComputeAngleDeviations, but only for the triangle IDs listed in consider1D,
		/// with currentNormals[i] belonging to triangle consider1D[i]. Face normals are fetched by
		/// ID, so gaps in triangle IDs do not shift the pairing.
		/// </summary>
		public static (List<double> meshNormals, List<double> meshWidth) ComputeTriangleAngleDeviations(DMesh3 iP, List<Vector3d> currentNormals, List<int> consider1D)
		{
			Vector3d gVector = new Vector3d(0, 0, 1);

			List<double> meshNormals = new List<double>();
			List<double> meshWidth = new List<double>();

			for (int i = 0; i < consider1D.Count; ++i)
			{
				int xMax = consider1D[i];

				Vector3d bruh = currentNormals[i];
				bruh.Normalize(NormalizeEpsilon);
				Vector3d bruh85 = CrossNormalized(iP.GetTriNormal(xMax), bruh);

				double angleNormal = Vector3d.AngleD(bruh, gVector);
				double angleNormal85 = Vector3d.AngleD(bruh85, gVector);

				double angleToLook = 90 - angleNormal;
				double angleToLook85 = 90 - angleNormal85;

				meshNormals.Add(angleToLook);
				meshWidth.Add(angleToLook85);
			}

			return (meshNormals, meshWidth);
		}

		public static List<Vector3d> GetTriangleNormals(DMesh3 iP)
		{
			List<Vector3d> normals = new List<Vector3d>();
			foreach (int xMax in iP.TriangleIndices())
			{
				Vector3d triNormal = iP.GetTriNormal(xMax);
				normals.Add(triNormal);
			}

			return normals;
		}

		/// <summary>
		/// Normalizes both inputs, which are copies because Vector3d is passed by value, and
		/// returns their unit cross product.
		/// </summary>
		public static Vector3d CrossNormalized(Vector3d normal, Vector3d pivot)
		{
			normal.Normalize(NormalizeEpsilon);
			pivot.Normalize(NormalizeEpsilon);

			Vector3d ang = normal.Cross(pivot);
			ang.Normalize(NormalizeEpsilon);
			return ang;
		}

		/// <summary>
		/// Applies the same scoring as ScorePolyline to the meshNormals angles from
		/// ComputeAngleDeviations, with a limit of 0.0003 per triangle.
		/// </summary>
		public static (List<double> bridges, double relevance) ScoreMeshNormals(DMesh3 iP, List<Vector3d> Points)
		{
			double angleMin = -45;
			double angleMax = 80;
			double widthMin = -0.38;
			double widthMax = 0.38;

			var deviations = ComputeAngleDeviations(iP, Points);
			List<double> meshNormals = deviations.Item1;

			CurveLib.RescaleLinear(-45, 80, 0, 1, meshNormals);

			double sumBridge = CurveLib.BumpFunction(CurveLib.RescaleLinear(angleMin, angleMax, widthMin, widthMax, meshNormals)).Sum();

			double ratio = 0;
			double limit = 0.0003;
			limit *= iP.TriangleCount;

			if (sumBridge > limit)
			{
				ratio = 0;
			}
			else
			{
				ratio = 10 * (1 - sumBridge / limit + Math.Sin(-Math.PI * sumBridge / limit) / Math.PI);
			}

			return (meshNormals, ratio);
		}

		/// <summary>
		/// Scores each current value against a range built from the matching fed value by
		/// BuildCurveSegments. First maps to -0.38 and Third maps to 0.38, and the penalty
		/// exp(-1/b²) is summed over all values. The returned list holds each value's fraction of
		/// the way from First to Third. fedNormals needs at least currentNormals.Count entries
		/// unless all its values are equal.
		/// </summary>
		public static (List<double> bridges, double relevance) ScoreSamples(List<double> currentNormals, List<double> fedNormals)
		{
			double alpha = 0.002;
			double ratio = 0;
			double widthMin = -0.38;
			double widthMax = 0.38;
			double sumBridge = 0;
			List<double> bridges;

			// When fedNormals holds a single distinct value, it is expanded in place to one copy
			// per current value, so the caller's list is changed.
			if (fedNormals.Distinct().Count() == 1)
			{
				double u = fedNormals[0];

				fedNormals.Clear();

				for (int i = 0; i < currentNormals.Count; ++i)
				{
					fedNormals.Add(u);
				}
			}

			var conjunction = BuildCurveSegments(fedNormals);

			bridges = new List<double>();
			for (int i = 0; i < currentNormals.Count; ++i)
			{
				double bridge = widthMin + (widthMax - widthMin) / (conjunction[i].Third - conjunction[i].First) *
					(currentNormals[i] - conjunction[i].First);
				// Example: at either end of the range b = ±0.38, which gives exp(-6.93), about
				// 0.00098. At b = 0 the exponent is negative infinity and the penalty is 0.
				bridge = Math.Exp(-1.0d / Math.Pow(bridge, 2.0d));

				sumBridge += bridge;
				var item = (currentNormals[i] - conjunction[i].First) /
					(conjunction[i].Third - conjunction[i].First);
				bridges.Add(item);
			}

			// The limit here is 0.002 per sample; for example, 50 samples give 0.1.
			alpha *= currentNormals.Count;

			if (sumBridge > alpha)
			{
				ratio = 0;
			}
			else
			{
				ratio = 10 * (1 - sumBridge / alpha + Math.Sin(-Math.PI * sumBridge / alpha) / Math.PI);
			}

			return (bridges, ratio);
		}

		/// <summary>
		/// Works like ScoreSamples with every fed value set to reference, so all samples share one
		/// range.
		/// </summary>
		public static (List<double> bridges, double relevance) ScoreConstantSamples(List<double> fedNormals, double reference)
		{
			double alpha = 0.002;
			double ratio = 0;
			double widthMin = -0.38;
			double widthMax = 0.38;
			double sumBridge = 0;

			List<double> fedActual = new List<double>();

			for (int i = 0; i < fedNormals.Count; ++i)
			{
				fedActual.Add(reference);
			}

			var conjunction = BuildCurveSegments(fedActual);

			List<double> bridges = new List<double>();

			for (int i = 0; i < fedNormals.Count; ++i)
			{
				double bridge = widthMin + (widthMax - widthMin) / (conjunction[i].Third - conjunction[i].First) *
					(fedNormals[i] - conjunction[i].First);
				bridge = Math.Exp(-1.0d / Math.Pow(bridge, 2.0d));

				sumBridge += bridge;
				var item = (fedNormals[i] - conjunction[i].First) /
					(conjunction[i].Third - conjunction[i].First);
				bridges.Add(item);
			}

			alpha *= fedNormals.Count;

			if (sumBridge > alpha)
			{
				ratio = 0;
			}
			else
			{
				ratio = 10 * (1 - sumBridge / alpha + Math.Sin(-Math.PI * sumBridge / alpha) / Math.PI);
			}

			return (bridges, ratio);
		}

		/// <summary>
		/// Evaluates three quartic polynomials at each input, with coefficients ordered from the x⁴
		/// term down to the constant. The three results are packed into one Triple per input, in
		/// input order.
		/// </summary>
		public static List<MeshModel.Triple> BuildCurveSegments(List<double> fedNormals)
		{
			List<MeshModel.Triple> segments = new List<MeshModel.Triple>();
			MeshModel.CurveCoefficients coefficients = new MeshModel.CurveCoefficients();
			List<double> second = coefficients.Second;
			List<double> first = coefficients.First;
			List<double> third = coefficients.Third;

			foreach (double x in fedNormals)
			{
				double firstValue = first[0] * Math.Pow(x, 4) + first[1] * Math.Pow(x, 3) + first[2] * Math.Pow(x, 2) + first[3] * x + first[4];
				double secondValue = second[0] * Math.Pow(x, 4) + second[1] * Math.Pow(x, 3) + second[2] * Math.Pow(x, 2) + second[3] * x + second[4];
				double thirdValue = third[0] * Math.Pow(x, 4) + third[1] * Math.Pow(x, 3) + third[2] * Math.Pow(x, 2) + third[3] * x + third[4];

				segments.Add(new MeshModel.Triple(firstValue, secondValue, thirdValue));
			}

			return segments;
		}
	}
}
