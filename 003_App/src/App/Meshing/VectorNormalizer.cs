/*
 * Rescales a list of 3D vectors by the reciprocal of their average Euclidean length, so their mean
 * length becomes 1, and returns the scaled vectors together with a text listing of their
 * coordinates built from StringTable pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using g4;
using Tomlyn;
using Tomlyn.Model;
using App.Text;

namespace App.Meshing
{
    public class VectorNormalizer
    {
        /// <summary>
        /// 按各点向量长度的平均值缩放点集。
        /// </summary>
        /// <param name="vertices">待缩放的点，每个点为一个三维向量。</param>
        /// <returns>
        /// 返回一个字符串和缩放后的点列表，字符串逐行列出缩放后各点的坐标。
        /// </returns>
        public (string, List<Vector3d>) NormalizeVectors(List<Vector3d> vertices)
        {
            List<Vector3d> 矩阵点 = new List<Vector3d>();
            List<double> Clc = new List<double>();
            foreach (var item in vertices)
            {
                // Each vector's length is collected so their mean becomes the scale divisor.
                Clc.Add(Math.Sqrt(item.x * item.x + item.y * item.y + item.z * item.z));
            }
            double 缩放系数 = Clc.Count > 0 ? Clc.Average() : 0;
            // Example: (3,4,0) and (0,0,10) have lengths 5 and 10, average 7.5, factor 1/7.5; an
            // empty list or all-zero vectors give factor 1.
            double 最大值 = 缩放系数 > 0 ? 1 / 缩放系数 : 1;
            for (int i = 0; i < vertices.Count; i++)
            {
                double num = 最大值 * vertices[i].x; 
                double num2 = 最大值 * vertices[i].y; 
                double num3 = 最大值 * vertices[i].z; 
                 矩阵点 .Add(new Vector3d(num, num2, num3)); 
            }

            // Each scaled vector becomes its three coordinates between StringTable separators, and
            // the entries are joined after a leading StringTable prefix.
            return (StringTable.CachedText162() + string.Join(StringTable.CachedText106(), 矩阵点.Select(l => $"{StringTable.CachedText235()}{l.x}{StringTable.CachedText36()}{l.y}{StringTable.CachedText36()}{l.z}{StringTable.CachedText236()}")), 矩阵点);
        }
    }
}
