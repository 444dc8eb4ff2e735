/*
 * Static helpers for numeric lists, g4 triangle meshes and object graphs. They rescale and
 * normalise values, build evenly stepped sequences, compute summary statistics and bounds, and
 * evaluate quartic polynomials whose coefficients come from a fresh TraceData.Profile. They also
 * move values between mesh vertices and triangles, copy native buffers, intersect intervals and
 * flag duplicates. VectorComparer compares double lists and finds the first NaN, infinity or null
 * in an object graph by reflection, and NonFiniteSanitizer walks a graph the same way and
 * overwrites such values in place. No state is kept between calls, and every user-facing message
 * comes from StringTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using g4;
using App.Text;

namespace App.Meshing
{
    public partial class CurveLib
    {
        /// <summary>
        /// Maps each value of h linearly from the interval [d, e] onto [f, g] and returns a new
        /// list. Values outside [d, e] are extrapolated, not clamped. When d equals e the slope
        /// divides by zero, so the results become infinities or NaN.
        /// </summary>
        public static List<double> RescaleLinear(double d, double e, double f, double g, List<double> h)
        {
            double i;
            List<double> j = new List<double>(h.Count);

            for (int k = 0; k < h.Count; k++)
            {
                // Example: d=0, e=10, f=0, g=100 and h[k]=5 gives 0 + 100/10 * 5 = 50.
                i = f + (g - f) / (e - d) * (h[k] - d);
                j.Add(i);
            }

            return j;
        }

        /// <summary>
        /// Rescales f so that its smallest value lands on d and its largest on e. Unlike
        /// RescaleLinear, the source interval comes from the data itself.
        /// </summary>
        public static List<double> NormalizeMinMax(
            double d, double e, List<double> f)
        {
            List<double> g = new List<double>();
            // Min and Max throw on an empty list. If all values are equal, (i - h) is zero and
            // every result is NaN. Example: f=[10,20,30] with d=-1, e=1 gives [-1,0,1].
            double h = f.Min();
            double i = f.Max();
            foreach (double l in f)
            {
                double k = (l - h) / (i - h) * (e - d) + d;
                g.Add(k);
            }
            return g;
        }
        public static double Mean(List<double> d)
        {
            // A null or empty list returns 0 here, because Enumerable.Average would throw on an
            // empty sequence.
            if (d == null || d.Count == 0) return 0;
            return d.Average();
        }
        /// <summary>
        /// Builds d, d+f, d+2f, ... and keeps every value up to and including e, when accumulation
        /// reaches e exactly. If d is greater than e the list is empty. f must be positive: with f
        /// at zero or below and d &lt;= e, the loop never reaches past e.
        /// </summary>
        public static List<double> Range(double d, double e, double f)
        {
            /// 返回d到e之间的list，其中每个数比前一个数大f
            List<double> list = new List<double>();
            for (double i = d; i <= e; i += f)
            {
                list.Add(i);
            }
            return list;
        }
        /// <summary>
        /// Steps from d toward e in f equal increments of (e - d)/f. When the steps land exactly,
        /// this gives f+1 values with both ends included, e.g. d=0, e=1, f=4 gives 0, 0.25, 0.5,
        /// 0.75, 1. If d is greater than e the list is empty.
        /// </summary>
        public static List<double> LinSpace(double d, double e, int f)
        {
            double jg = (e - d) / f;
            List<double> list = new List<double>();
            double i = d;
            // The step is added repeatedly, so accumulated rounding can leave the last value
            // slightly off e, or push it past e so that it is dropped.
            while (i <= e)
            {
                list.Add(i);
                // When d equals e the step is zero. Without this break, the loop would add d
                // forever.
                if (jg == 0) break;
                i += jg;
            }
            return list;
        }
        public static double StandardDeviation(List<double> d)
        {
            // Delegates to MathNet.Numerics, which computes the sample standard deviation (N-1
            // denominator).
            return MathNet.Numerics.Statistics.Statistics.StandardDeviation(d);
        }
        /// <summary>
        /// Adds the elements of any struct type using operators resolved at run time. A null or
        /// empty list returns default(T), e.g. 0 for int. Types without a + operator fail at run
        /// time, not at compile time.
        /// </summary>
        public static T Sum<T>(List<T> input)
            where T : struct
        {
            if (input == null || input.Count == 0)
            {
                return default(T);
            }

            // 初始化动态类型的累加器
            dynamic sum = default(T);

            // 动态求和（运行时确定加法规则）
            foreach (var item in input)
            {
                // Each item is cast to dynamic so that the runtime chooses the + overload matching
                // the item's actual type.
                sum += (dynamic)item;
            }

            // 动态转换为原始类型
            return (T)sum;
        }
        /// <summary>
        /// Returns the mean, the sample variance and the sample standard deviation through out
        /// parameters. Example: [1,2,3] gives mean 2, variance 1 and stdDev 1.
        /// </summary>
        public static void Describe(List<double> data, out double mean, out double variance, out double stdDev)
        {
            // Fewer than two values are rejected, because the sample variance divides by N-1.
            if (data.Count < 2)
            {
                throw new ArgumentException(StringTable.CachedText153());
            }

            // 计算均值
            mean = data.Average();

            // 计算样本方差
            variance = MathNet.Numerics.Statistics.Statistics.Variance(data);

            // 计算标准差
            stdDev = MathNet.Numerics.Statistics.Statistics.StandardDeviation(data);
        }
        /// <summary>
        /// Evaluates three quartic polynomials at each deltaN and packs them into one Extent per
        /// input, in input order. The coefficient arrays come from a new TraceData.Profile, so
        /// every call uses that type's initial coefficient values.
        /// </summary>
        public static List<TraceData.Extent> EvaluatePolynomials(List<double> deltaNs)
        {
            var psList = new List<TraceData.Extent>();
            var F_1 = new TraceData.Profile();
            // Samples gives the p coefficients, Weights the s coefficients and Offsets the T_
            // coefficients. Index 0 multiplies deltaN^4 and index 4 is the constant term, so each
            // array must hold at least five entries.
            var F_2 = F_1.Weights; var k = F_1.Samples; var F_3 = F_1.Offsets;

            foreach (var deltaN in deltaNs)
            {
                // Example: at deltaN=0 all power terms vanish, so the Extent is (Samples[4],
                // Weights[4], Offsets[4]). At deltaN=1 each value is the sum of its five
                // coefficients.
                double p = k[0] * Math.Pow(deltaN, 4) + k[1] * Math.Pow(deltaN, 3) + k[2] * Math.Pow(deltaN, 2) + k[3] * deltaN + k[4]; // 计算p坐标
                double s = 0; s = F_2[0] * Math.Pow(deltaN, 4) + F_2[1] * Math.Pow(deltaN, 3) + F_2[2] * Math.Pow(deltaN, 2) + F_2[3] * deltaN + F_2[4];
                double T_ = 0; T_ = F_3[0] * Math.Pow(deltaN, 4) + F_3[1] * Math.Pow(deltaN, 3) + F_3[2] * Math.Pow(deltaN, 2) + F_3[3] * deltaN + F_3[4];
                TraceData.Extent ps = new(p, s, T_);
                psList.Add(ps);
            }

            return psList;
        }
        /// <summary>
        /// Single-value form. It wraps deltaN in a one-element list and returns the only Extent
        /// produced.
        /// </summary>
        public static TraceData.Extent EvaluatePolynomial(double deltaN)
        {
            return EvaluatePolynomials(new List<double> { deltaN })[0];
        }
        /// <summary>
        /// Returns a Frame where Left and Top are the minimum and maximum, and Right and Bottom are
        /// order statistics picked by alpha. alpha is clamped into [0,1]. A null or empty list
        /// throws.
        /// </summary>
        public static TraceData.Frame ComputeBounds(
            List<double> data, double alpha = 0.95)
        {
            if (data == null || data.Count == 0)
                throw new ArgumentException(StringTable.CachedText154());

            alpha = Math.Clamp(alpha, 0.0, 1.0);

            // 创建结果对象
            var result = new TraceData.Frame
            {
                Left = data.Min(),
                Top = data.Max()
            };
            // Sorts the caller's list in place, so its order is changed after the call. Min and
            // Max are read before the sort and do not depend on it.
            data.Sort();
            // 计算核心区间
            int n = data.Count - 1;
            // Example: 11 values give n=10. With alpha=0.95, lowerIdx = floor(9.5) = 9 and
            // upperIdx = ceil(0.5) = 1, so Right is the 10th smallest value and Bottom is the 2nd
            // smallest.
            int lowerIdx = (int)Math.Floor(n * alpha);
            int upperIdx = (int)Math.Ceiling(n * (1 - alpha));
            result.Right = data[lowerIdx];
            result.Bottom = data[upperIdx];
            return result;
        }
        /// <summary>
        /// Turns per-vertex values into per-triangle values by averaging each triangle's three
        /// corner values. Results are in TriangleIndices order.
        /// </summary>
        public static List<double> TriangleAverages(DMesh3 mesh, List<double> data_1)
        {
            List<double> data_2 = new List<double>();
            // If the mesh is null or the value count differs from VertexCount, the result is an
            // empty list rather than an exception. Values are looked up by vertex id, so entry i
            // must belong to vertex id i.
            if (mesh != null && mesh.VertexCount == data_1.Count)
            {
                foreach (int i in mesh.TriangleIndices())
                {
                    Index3i tindex = mesh.GetTriangle(i);
                    double a = data_1[tindex.a];
                    double b = data_1[tindex.b];
                    double c = data_1[tindex.c];
                    // Example: corner values 3, 6 and 9 give 1 + 2 + 3 = 6.
                    double faceValue = (double)a / 3 + (double)b / 3 + (double)c / 3;
                    data_2.Add(faceValue);
                }
            }
            return data_2;
        }
        /// <summary>
        /// Reverse of TriangleAverages: each vertex gets the mean of the values of all triangles
        /// that use it. A null mesh, null values or a count differing from TriangleCount throws.
        /// </summary>
        public static List<double> VertexAverages(DMesh3 mesh, List<double> faceValues)
        {
            if (mesh == null || faceValues == null || faceValues.Count != mesh.TriangleCount)
                throw new ArgumentException(StringTable.CachedText155());

            int vertexCount = mesh.VertexCount;
            var vertexValues = Enumerable.Repeat(0.0, vertexCount).ToList();
            var counts = new int[vertexCount]; // 记录每个顶点被贡献的次数

            // 遍历每个三角形，将三角面属性贡献给其顶点
            foreach (int tid in mesh.TriangleIndices())
            {
                Index3i tri = mesh.GetTriangle(tid);
                // faceValues is indexed by triangle id, so position tid must hold the value for
                // triangle tid.
                double faceValue = faceValues[tid];

                // 累加到三角形的三个顶点上
                vertexValues[tri.a] += faceValue;
                counts[tri.a]++;

                vertexValues[tri.b] += faceValue;
                counts[tri.b]++;

                vertexValues[tri.c] += faceValue;
                counts[tri.c]++;
            }

            // 计算平均值（处理孤立顶点：没有贡献时保持0）
            for (int vid = 0; vid < vertexCount; vid++)
            {
                // A vertex that no triangle uses keeps 0 and is not divided. Example: a vertex
                // shared by triangles with values 2 and 4 sums to 6 over 2 uses, giving 3.
                if (counts[vid] > 0)
                {
                    vertexValues[vid] /= counts[vid];
                }
            }

            return vertexValues;
        }
        /// <summary>
        /// Returns the mean edge length. A null mesh or a mesh with no edges gets 1.0 instead,
        /// which avoids averaging an empty set of lengths.
        /// </summary>
        public static double AverageEdgeLength(DMesh3 mesh)
        {
            if (mesh == null || mesh.EdgeCount == 0)
            {
                return 1.0; // 保守处理
            }
            return GeometryExtensions.GetEdgeLengths(mesh).Average();
        }
        /// <summary>
        /// Concatenates the inner lists in order into one new list. The inner lists are left
        /// unchanged.
        /// </summary>
        public static List<T> Flatten<T>(List<List<T>> lists)
        {
            return lists.SelectMany(x => x).ToList();
        }
        /// <summary>
        /// Maps the values onto [0,1], with the minimum at 0 and the maximum at 1. An empty list
        /// throws in Min. If all values are equal, each result is 0/0 = NaN.
        /// </summary>
        public static List<double> NormalizeUnit(List<double> x)
        {
            double min = x.Min();
            double max = x.Max();
            List<double> result = new List<double>();
            foreach (double item in x)
            {
                // Example: [2,4,6] gives [0, 0.5, 1].
                double value = (item - min) / (max - min);
                result.Add(value);
            }
            return result;
        }
        /// <summary>
        /// Divides each value by the total so that the results sum to 1, e.g. [1,3] gives [0.25,
        /// 0.75]. A zero total yields infinities or NaN.
        /// </summary>
        public static List<double> NormalizeBySum(List<double> x)
        {
            double total = x.Sum();
            return x.Select(item => item / total).ToList();
        }
        /// <summary>
        /// Copies count elements from native memory at source into a new managed array. Only double
        /// and int are supported. Any other T throws, after the array has been allocated.
        /// </summary>
        public static T[] CopyFromPointer<T>(nint source, int count)
            where T : struct
        {
            T[] result = new T[count];
            if (typeof(T) == typeof(double))
            {
                // Casting through object reinterprets the T[] as the concrete double[] or int[]
                // that Marshal.Copy needs. The runtime type is already that array type, so the
                // cast succeeds.
                Marshal.Copy(source, (object)result as double[], 0, count);
            }
            else if (typeof(T) == typeof(int))
            {
                Marshal.Copy(source, (object)result as int[], 0, count);
            }
            else
            {
                throw new ArgumentException(StringTable.CachedText156());
            }
            return result;
        }
        /// <summary>
        /// Intersects closed intervals given as [lower, upper] pairs. It returns a message and the
        /// common [lower, upper], or a message and null when fewer than two intervals are given or
        /// the intervals do not overlap.
        /// </summary>
        public static ValueTuple<string, double[]> IntersectIntervals(double[][] vs)
        {
            double[] f = new double[2];
            if (vs == null || vs.Length < 2)
            {
                f = null;
                return new ValueTuple<string, double[]>(StringTable.CachedText111(), f);
            }
            // The first interval seeds the running maximum of lower bounds and the running minimum
            // of upper bounds.
            double max = vs[0][0];
            double min = vs[0][1];
            // 遍历vs中的第二个及之后的元素，找到最大值和最小值
            for (int i = 1; i < vs.Length; i++)
            {
                max = Math.Max(max, vs[i][0]); // 找到第一个数的最大值作为结果
                min = Math.Min(min, vs[i][1]);
                // The check runs after each interval, so the method stops at the first interval
                // that empties the intersection. Equal bounds still count as overlapping and give
                // a single-point result.
                if (max > min)
                {
                    f = null;
                    return new ValueTuple<string, double[]>(StringTable.CachedText115(), f);
                }
            }
            // Example: [0,5], [3,8] and [4,6] end with max=4 and min=5, giving [4,5].
            f[0] = max;
            f[1] = min;
            return new ValueTuple<string, double[]>($"{StringTable.CachedText114()}{max}{StringTable.CachedText36()}{min}{StringTable.CachedText37()}", f);
        }
        /// <summary>
        /// Returns a message, the set of distinct values, and one flag per input position that is
        /// true when that value already appeared earlier in the list.
        /// </summary>
        public static ValueTuple<string, HashSet<T>, List<bool>> FindDuplicates<T>(List<T> constraints)
            where T : IComparable<T>, IEquatable<T>
        {
            // Built from the whole list up front, so it holds every distinct value whether or not
            // it repeats.
            var hs = new HashSet<T>(constraints);
            var list = new List<bool>();
            var sHs = new HashSet<T>();
            foreach (var item in constraints)
            {
                // sHs holds the values seen so far. Example: [a,b,a,a] gives
                // [false,false,true,true], so the first occurrence is never flagged.
                if (sHs.Contains(item))
                {
                    list.Add(true);
                }
                else
                {
                    sHs.Add(item);
                    list.Add(false);
                }
            }
            return new ValueTuple<string, HashSet<T>, List<bool>>(StringTable.CachedText109() + string.Join(StringTable.CachedText36(), hs) + StringTable.CachedText110() + string.Join(StringTable.CachedText36(), list), hs, list);
        }
        /// <summary>
        /// Applies exp(-1/x^2) to each value. The function is symmetric in x, rises from 0 at x=0
        /// toward 1 as |x| grows, and gives about 0.3679 at x=±1.
        /// </summary>
        public static List<double> BumpFunction(List<double> x)
        {
            List<double> f_1 = new List<double>(x.Count);
            double f_0 = 0;
            foreach (double item in x)
            {
                // At x=0, -1/0 is negative infinity and Math.Exp of it is 0, so zero maps to 0
                // without an exception.
                f_0 = Math.Exp(-1 / Math.Pow(item, 2));
                f_1.Add(f_0);
            }
            return f_1;
        }

        /// <summary>
        /// Static helpers that compare double lists by several error measures and scan object
        /// graphs for non-finite values.
        /// </summary>
        public class VectorComparer
        {
            /// <summary>
            /// Returns whether the graph contains a NaN, an infinity or a null, plus the findings.
            /// The scan stops at its first finding, so the list holds at most one entry.
            /// </summary>
            public static ValueTuple<bool, List<string>> FindNonFiniteValues(object obj)
            {
                var visited = new HashSet<object>();
                var nanInfList = new List<string>();
                bool hasn = ScanNonFinite(obj, visited, StringTable.CachedText276(), nanInfList);
                return new ValueTuple<bool, List<string>>(hasn, nanInfList);
            }
            /// <summary>
            /// Depth-first reflection walk. Each true result returns straight up the call chain, so
            /// only the first hit is recorded. fieldPath grows with index and member-name segments
            /// to describe where the hit was found.
            /// </summary>
            private static bool ScanNonFinite(object obj, HashSet<object> visited, string fieldPath, List<string> nanInfList)
            {
                // A null anywhere in the graph, including the root or any public property or
                // field, counts as a finding just like NaN.
                if (obj == null)
                {
                    nanInfList.Add(StringTable.CachedText277() + fieldPath + StringTable.CachedText278());
                    return true;
                }

                Type type = obj.GetType();

                // 检查数值类型
                if (obj is double d)
                {
                    if (double.IsNaN(d))
                    {
                        nanInfList.Add(StringTable.CachedText277() + fieldPath + StringTable.CachedText279());
                        return true;
                    }
                    if (double.IsInfinity(d))
                    {
                        nanInfList.Add(StringTable.CachedText277() + fieldPath + StringTable.CachedText280());
                        return true;
                    }
                    return false;
                }
                else if (obj is float f)
                {
                    if (float.IsNaN(f))
                    {
                        nanInfList.Add(StringTable.CachedText277() + fieldPath + StringTable.CachedText279());
                        return true;
                    }
                    if (float.IsInfinity(f))
                    {
                        nanInfList.Add(StringTable.CachedText277() + fieldPath + StringTable.CachedText280());
                        return true;
                    }
                    return false;
                }

                // 基本类型和不可变类型无需检查
                if (type.IsPrimitive || obj is decimal || obj is bool)
                {
                    return false;
                }

                // 防止循环引用
                if (visited.Contains(obj)) return false;
                // visited uses the objects' own equality, so an object equal to one already seen
                // is skipped. Boxed value types are new objects each time, so cycle protection
                // only matters for references.
                visited.Add(obj);

                // 如果是集合类型，遍历元素
                if (obj is System.Collections.IEnumerable enumerable)
                {
                    // Any IEnumerable, including a string, is walked element by element instead of
                    // member by member. A string's chars are primitive, so they never report.
                    int index = 0;
                    foreach (var item in enumerable)
                    {
                        string itemFieldPath = fieldPath + StringTable.CachedText235() + index + StringTable.CachedText236();
                        if (ScanNonFinite(item, visited, itemFieldPath, nanInfList)) return true;
                        index++;
                    }
                    return false;
                }

                // 遍历所有公共属性
                foreach (PropertyInfo prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (prop.CanRead)
                    {
                        object propValue;
                        // Getters that throw are skipped. This also covers indexer properties,
                        // which cannot be read without an index argument.
                        try { propValue = prop.GetValue(obj); } catch { continue; }

                        string propFieldPath = fieldPath + StringTable.CachedText220() + prop.Name;
                        if (ScanNonFinite(propValue, visited, propFieldPath, nanInfList)) return true;
                    }
                }

                // 遍历所有公共字段
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    object fieldValue = field.GetValue(obj);
                    string fieldFieldPath = fieldPath + StringTable.CachedText220() + field.Name;
                    if (ScanNonFinite(fieldValue, visited, fieldFieldPath, nanInfList)) return true;
                }

                return false;
            }

            /// <summary>
            /// True when the mean absolute difference between the lists is at most t. Lists of
            /// different lengths print both counts and return false. Example: [1,2] against
            /// [1.5,2.5] gives 0.5.
            /// </summary>
            public static bool IsMeanAbsoluteErrorWithin(List<double> n1, List<double> n2, double t = 1e-6)
            {
                if (n1.Count != n2.Count)
                {
                    Console.WriteLine($"{StringTable.CachedText282()}{n1.Count}{StringTable.CachedText283()}{n2.Count}");
                    return false;
                }

                double c = 0.0;
                for (int i = 0; i < n1.Count; i++)
                {
                    c += Math.Abs(n1[i] - n2[i]);
                }

                // For two empty lists this is 0/0 = NaN, and NaN <= t is false, so empty lists
                // compare as not equal.
                double m = c / n1.Count;
                Console.WriteLine($"{StringTable.CachedText284()}{m}");

                // 如果平均误差小于容差值t，则认为两个列表相同
                return m <= t;
            }
            /// <summary>
            /// True only when every pair of elements differs by at most t. The first pair beyond t
            /// is printed with its index, values and difference, and the method returns false
            /// without checking the rest.
            /// </summary>
            public static bool AreElementwiseClose(List<double> n1, List<double> n2, double t = 1e-6)
            {
                if (n1.Count != n2.Count)
                {
                    Console.WriteLine($"{StringTable.CachedText282()}{n1.Count}{StringTable.CachedText283()}{n2.Count}");
                    return false;
                }
                for (int i = 0; i < n1.Count; i++)
                {
                    if (Math.Abs(n1[i] - n2[i]) > t)
                    {
                        Console.WriteLine($"{StringTable.CachedText285()}{i}{StringTable.CachedText286()}{i}{StringTable.CachedText287()}{n1[i]}{StringTable.CachedText288()}{i}{StringTable.CachedText287()}{n2[i]}{StringTable.CachedText289()}{Math.Abs(n1[i] - n2[i])}{StringTable.CachedText37()}");
                        return false;
                    }
                }
                return true;
            }
            /// <summary>
            /// Dot product divided by the product of the two vector lengths: 1 for parallel
            /// vectors, 0 for orthogonal ones such as [1,0] and [0,1], and -1 for opposite ones.
            /// Lengths that differ throw.
            /// </summary>
            public static double CosineSimilarity(List<double> ne, List<double> re)
            {
                if (ne.Count != re.Count)
                {
                    throw new ArgumentException(StringTable.CachedText290());
                }

                double h = 0.0;
                double c = 0.0; // ne向量的模
                double l = 0.0; // re向量的模

                for (int i = 0; i < ne.Count; i++)
                {
                    h = h + ne[i] * re[i];
                    c = c + ne[i] * ne[i];
                    l = l + re[i] * re[i];
                }

                // If either vector is all zeros, its length is 0 and the result is NaN.
                return h / (Math.Sqrt(c) * Math.Sqrt(l));
            }
            /// <summary>
            /// Square root of the mean squared difference. Lengths that differ throw, and empty
            /// lists give NaN.
            /// </summary>
            public static double RootMeanSquaredError(List<double> ne, List<double> re)
            {
                if (ne.Count != re.Count)
                {
                    throw new ArgumentException(StringTable.CachedText290());
                }

                double sum = 0.0;
                for (int i = 0; i < ne.Count; i++)
                {
                    double diff = ne[i] - re[i];
                    sum += diff * diff;
                }
                // Example: [0,0] against [3,4] gives sqrt(25/2), about 3.536.
                return Math.Sqrt(sum / ne.Count);
            }
            /// <summary>
            /// Element-wise check with a tolerance relative to the larger magnitude of each pair. e
            /// sets an absolute floor so that values near zero are not held to an almost zero
            /// tolerance.
            /// </summary>
            public static bool AreRelativelyClose(
                List<double> f_1, List<double> f_2, double t = 1e-6, double e = 1e-9)
            {
                if (f_1.Count != f_2.Count)
                {
                    Console.WriteLine($"{StringTable.CachedText282()}{f_1.Count}{StringTable.CachedText283()}{f_2.Count}");
                    return false;
                }

                for (int i = 0; i < f_1.Count; i++)
                {
                    double absoluteDiff = Math.Abs(f_1[i] - f_2[i]);
                    double maxAbsValue = Math.Max(Math.Abs(f_1[i]), Math.Abs(f_2[i]));
                    // Example: 1000 and 1000.0005 with t=1e-6 allow about 0.001, so the difference
                    // of 0.0005 passes. For 0 and 1e-10, t times the magnitude is tiny, so the
                    // floor e=1e-9 applies and the pair passes.
                    double allowed = Math.Max(t * maxAbsValue, e);

                    if (absoluteDiff > allowed)
                    {
                        Console.WriteLine($"{StringTable.CachedText285()}{i}{StringTable.CachedText286()}{i}{StringTable.CachedText287()}{f_1[i]}{StringTable.CachedText288()}{i}{StringTable.CachedText287()}{f_2[i]}{StringTable.CachedText291()}{absoluteDiff}");
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Runs the relative, RMS and cosine checks, prints each result, and returns true if
            /// any one of them accepts.
            /// </summary>
            public static bool ReportComparison(
                List<double> nr, List<double> nu,
                double t = (double)1e-6, double e = (double)1e-6,
                double minimalErrorThreshold = (double)1e-6)
            {
                // nu is passed first to all three checks. If the lengths differ,
                // AreRelativelyClose prints and returns false, and RootMeanSquaredError then
                // throws.
                var accuracy0 = VectorComparer.AreRelativelyClose(nu, nr, t, e);
                var distance0 = VectorComparer.RootMeanSquaredError(nu, nr);
                var cosSimilarity0 = VectorComparer.CosineSimilarity(nu, nr);
                // Any single criterion is enough, so vectors with a large RMS error still pass if
                // their cosine similarity is above 0.999.
                var b = accuracy0 || distance0 < minimalErrorThreshold || cosSimilarity0 > 0.999;

                Console.WriteLine($"{StringTable.CachedText292()}{accuracy0}");
                Console.WriteLine($"{StringTable.CachedText293()}{distance0}{StringTable.CachedText294()}{minimalErrorThreshold}{StringTable.CachedText37()}");
                Console.WriteLine($"{StringTable.CachedText295()}{cosSimilarity0}");
                Console.WriteLine($"{StringTable.CachedText296()}{b}");
                return b;
            }
        }

        /// <summary>
        /// Repairs an object graph in place: NaN becomes 0, positive and negative infinity become
        /// ±1e10, and null members are reset to the default of their declared type. Each change is
        /// logged.
        /// </summary>
        public class NonFiniteSanitizer
        {
            private const double MaxReplacement = 1e+10;
            private const double MinReplacement = -1e+10;

            /// <summary>
            /// Unlike FindNonFiniteValues, this walks the whole graph instead of stopping at the
            /// first finding, and returns every log line.
            /// </summary>
            public static List<string> Sanitize(object obj)
            {
                HashSet<object> visited = new HashSet<object>();
                List<string> nanInfList = new List<string>();
                SanitizeRecursive(obj, visited, StringTable.CachedText276(), nanInfList);
                return nanInfList;
            }

            /// <summary>
            /// A root that is itself a boxed double or float is primitive and returns at once,
            /// because a boxed root value cannot be written back to the caller.
            /// </summary>
            private static void SanitizeRecursive(object obj, HashSet<object> visited, string fieldPath, List<string> nanInfList)
            {
                if (obj == null) return;

                Type type = obj.GetType();
                // 基本类型和不可变类型无需检查
                if (type.IsPrimitive || obj is string || obj is decimal || obj is bool)
                    return;

                // 防止循环引用
                if (visited.Contains(obj)) return;
                // Marked before descending, so reference cycles end at the second visit instead of
                // recursing without end.
                visited.Add(obj);

                // 如果是数组或集合类型，遍历元素
                if (obj is System.Collections.IList list)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        object item = list[i];
                        // The declared element type comes from the array element type or the first
                        // generic argument, falling back to object. CreateDefault uses it for null
                        // slots.
                        Type elementType = list.GetType().IsArray ?
                            list.GetType().GetElementType() :
                            (list.GetType().GetGenericArguments().FirstOrDefault() ?? typeof(object));

                        if (item == null)
                        {
                            // For reference element types CreateDefault returns null, so the slot
                            // stays null but is still logged.
                            list[i] = CreateDefault(elementType);
                            nanInfList.Add(StringTable.CachedText297() + fieldPath + StringTable.CachedText235() + i + StringTable.CachedText298());
                            continue;
                        }

                        if (item is double dItem)
                        {
                            double result = SanitizeDouble(dItem, fieldPath + StringTable.CachedText235() + i + StringTable.CachedText236(), nanInfList);
                            if (!dItem.Equals(result)) list[i] = result;
                        }
                        else if (item is float fItem)
                        {
                            float result = SanitizeFloat(fItem, fieldPath + StringTable.CachedText235() + i + StringTable.CachedText236(), nanInfList);
                            if (!fItem.Equals(result)) list[i] = result;
                        }
                        else
                        {
                            SanitizeRecursive(item, visited, fieldPath + StringTable.CachedText235() + i + StringTable.CachedText236(), nanInfList);
                            // A value-type item is a boxed copy. Recursion changes that box, so it
                            // must be stored back into the list, or the repairs would be lost.
                            if (item.GetType().IsValueType) list[i] = item;
                        }
                    }
                    return;
                }

                // 遍历所有公共属性
                foreach (PropertyInfo prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Only properties with both a getter and a setter are visited. Get-only
                    // properties are skipped entirely, including any objects reachable through
                    // them.
                    if (prop.CanRead && prop.CanWrite)
                    {
                        object propValue;
                        try { propValue = prop.GetValue(obj); } catch { continue; }

                        string propFieldPath = fieldPath + StringTable.CachedText220() + prop.Name;
                        if (propValue == null)
                        {
                            var assignable = CreateDefault(prop.PropertyType);
                            prop.SetValue(obj, assignable);
                            nanInfList.Add(StringTable.CachedText297() + propFieldPath + StringTable.CachedText299());
                        }
                        else if (propValue is double dVal)
                        {
                            double result = SanitizeDouble(dVal, propFieldPath, nanInfList);
                            if (!dVal.Equals(result)) prop.SetValue(obj, result);
                        }
                        else if (propValue is float fVal)
                        {
                            float result = SanitizeFloat(fVal, propFieldPath, nanInfList);
                            if (!fVal.Equals(result)) prop.SetValue(obj, result);
                        }
                        else
                        {
                            SanitizeRecursive(propValue, visited, propFieldPath, nanInfList);
                            // Same write-back as for list items: a struct property value was
                            // repaired in a boxed copy and must be set again on the owner.
                            if (propValue.GetType().IsValueType) prop.SetValue(obj, propValue);
                        }
                    }
                }

                // 遍历所有公共字段
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Public instance fields are walked the same way as properties, without the
                    // getter guard and with the same null reset and struct write-back.
                    object fieldValue = field.GetValue(obj);
                    string fieldFieldPath = fieldPath + StringTable.CachedText220() + field.Name;
                    if (fieldValue == null)
                    {
                        var assignable = CreateDefault(field.FieldType);
                        field.SetValue(obj, assignable);
                        nanInfList.Add(StringTable.CachedText297() + fieldFieldPath + StringTable.CachedText299());
                    }
                    else if (fieldValue is double dVal)
                    {
                        double result = SanitizeDouble(dVal, fieldFieldPath, nanInfList);
                        if (!dVal.Equals(result)) field.SetValue(obj, result);
                    }
                    else if (fieldValue is float fVal)
                    {
                        float result = SanitizeFloat(fVal, fieldFieldPath, nanInfList);
                        if (!fVal.Equals(result)) field.SetValue(obj, result);
                    }
                    else
                    {
                        SanitizeRecursive(fieldValue, visited, fieldFieldPath, nanInfList);
                        if (fieldValue.GetType().IsValueType) field.SetValue(obj, fieldValue);
                    }
                }
            }

            /// <summary>
            /// Returns the replacement for a non-finite double and logs it, or returns the value
            /// unchanged. Callers compare the input and the result with Equals to decide whether to
            /// write.
            /// </summary>
            private static double SanitizeDouble(double val, string fieldName, List<string> nanInfList)
            {
                if (double.IsNaN(val))
                {
                    nanInfList.Add(StringTable.CachedText297() + fieldName + StringTable.CachedText300());
                    return 0.0;
                }
                if (double.IsPositiveInfinity(val))
                {
                    nanInfList.Add($"{StringTable.CachedText297()}{fieldName}{StringTable.CachedText301()}{MaxReplacement}");
                    return MaxReplacement;
                }
                if (double.IsNegativeInfinity(val))
                {
                    nanInfList.Add($"{StringTable.CachedText297()}{fieldName}{StringTable.CachedText302()}{MinReplacement}");
                    return MinReplacement;
                }
                return val;
            }

            /// <summary>
            /// Float counterpart of SanitizeDouble, using 0 and ±1e10 converted to float.
            /// </summary>
            private static float SanitizeFloat(float val, string fieldName, List<string> nanInfList)
            {
                if (float.IsNaN(val))
                {
                    nanInfList.Add(StringTable.CachedText297() + fieldName + StringTable.CachedText303());
                    return 0.0f;
                }
                if (float.IsPositiveInfinity(val))
                {
                    nanInfList.Add($"{StringTable.CachedText297()}{fieldName}{StringTable.CachedText301()}{1e10f}");
                    return (float)(1e10);
                }
                if (float.IsNegativeInfinity(val))
                {
                    nanInfList.Add($"{StringTable.CachedText297()}{fieldName}{StringTable.CachedText302()}{-1e10f}");
                    return (float)(-1e10);
                }
                return val;
            }

            /// <summary>
            /// Value types get their zeroed default through Activator. Reference types get null, so
            /// a null reference member is logged but stays null.
            /// </summary>
            private static object CreateDefault(Type type)
            {
                if (type.IsValueType)
                {
                    return Activator.CreateInstance(type);
                }
                // 引用类型返回null
                return null;
            }
        }
    }
}
