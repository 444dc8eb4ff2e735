/*
 * Builds per-triangle weights and flattens the colour-map vectors, then hands both to
 * MeshSolver.ComputeDoubleArrayField. It returns that call's two lists, a text made from the first
 * list, and a zero-filled list with one entry per triangle.
 */
using System.Collections.Generic;
using System.Linq;
using g4;
using System.Collections.Concurrent;
using App.Text;

namespace App.Meshing
{
    public class MeshWeightSolver
    {
        public (string, List<double>, List<double>, List<double>) SolveWeights(DMesh3 mesh, List<Vector3d> colormap_denisty, List<double> weightpool, List<int> _target_vertex, int fieldfunction, double field_sigma, List<double> _target_triangle, bool _includesedgeneighbors)
        {

            bool[] targetvertex = new bool[mesh.VertexCount];
            for (int i = 0; i < _target_vertex.Count; i++)
            {
                // Any index below zero or at or above mesh.VertexCount throws
                // IndexOutOfRangeException.
                targetvertex[_target_vertex[i]] = true;
            }
            // An empty list means every triangle gets weight 1. With 4 triangles, this gives
            // [1,1,1,1]. The parameter is reassigned, so the caller's list is left unchanged.
            if (_target_triangle.Count == 0)
            {
                _target_triangle = new List<double>(new double[mesh.TriangleCount]);
                for (int i = 0; i < mesh.TriangleCount; i++)
                {
                    _target_triangle[i] = 1;
                }
            }
            // Each vector expands to x, y, z in that order, so two colours become six doubles.
            List<double> colormap_density = colormap_denisty.SelectMany(v => new List<double> { v.x, v.y, v.z }).ToList();
            var (vertexarea, adjacencyMatrix) = MeshSolver.ComputeDoubleArrayField(mesh, colormap_density.ToArray(), weightpool.ToArray(), _target_vertex.ToArray(), fieldfunction, field_sigma, _target_triangle.ToArray());
            List<double> vertexarea_list = vertexarea;
            List<double> adjacencyMatrix_list = adjacencyMatrix;
            string result = StringTable.CachedText124() + string.Join(StringTable.CachedText106(), vertexarea);
            List<double> uv1 = new List<double>(new double[mesh.TriangleCount]);
            return (result, vertexarea_list, adjacencyMatrix_list, uv1);
        }
    }
}
