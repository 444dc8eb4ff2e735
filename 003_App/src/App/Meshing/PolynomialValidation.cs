/*
 * Checks a sequence of polynomial coefficients against value bounds at two sample points, and
 * collects readable error lines for any failure. Validate turns an enumerable into doubles, builds
 * a MathNet polynomial, evaluates it at xStart and then xEnd, and rejects the first value that
 * falls outside [minValueFloat, maxValueFloat]. A NaN in any of these settings turns off the
 * matching check. Errors go to an IndentedTextBuilder, which puts the prefixes pushed so far
 * before each line and joins the lines in Build.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Text;

namespace App.Meshing
{
    internal class PolynomialValidation
    {
        public PolynomialValidation()
        {
        }

        // 声明一个公共的特性类PolynomialRangeAttribute，它派生自Attribute和IRangeValidator接口
        public class PolynomialRangeAttribute : Attribute, IRangeValidator
        {
            // 声明私有的数值属性
            private int minValueInt;
            private int maxValueInt;
            /// <summary>
            /// A NaN here skips evaluation at this point.
            /// </summary>
            private double xStart;
            private double xEnd;
            /// <summary>
            /// A NaN here turns off this bound at both points.
            /// </summary>
            private double minValueFloat;
            private double maxValueFloat;

            // PolynomialRangeAttribute类的构造函数，初始化属性
            public PolynomialRangeAttribute(int minValueInt, int maxValueInt, double xStart, double xEnd, double minValueFloat, double maxValueFloat)
            {
                this.minValueInt = minValueInt;
                this.maxValueInt = maxValueInt;
                this.xStart = xStart;
                this.xEnd = xEnd;
                this.minValueFloat = minValueFloat;
                this.maxValueFloat = maxValueFloat;
            }

            // 定义一个方法Validate，用于验证特性值
            public bool Validate(object value, IndentedTextBuilder collections)
            {
                // 空值检查
                if (value == null)
                {
                    // A null value is rejected without writing any message.
                    return false;
                }
                // 将值转换为IEnumerable并创建多项式列表
                IEnumerable? vs = value as IEnumerable;
                List<double> _polynomials = new List<double>();
                // A value that is not enumerable, such as a single number, is rejected without a
                // message.
                if (vs == null) { return false; }
                foreach (var coefficient in vs)
                {
                    _polynomials.Add(Convert.ToDouble(coefficient));
                }
                // 翻转并创建多项式对象
                _polynomials.Reverse();
                // MathNet stores coefficients in ascending order, with index i multiplying x^i.
                // The reversal therefore means the value lists the highest power first. For
                // example, [2, 0, 1] becomes [1, 0, 2], which is 2x² + 1, so at x = 3 it evaluates
                // to 19.
                MathNet.Numerics.Polynomial polynomial = new(_polynomials);

                // 评估并验证多项式值
                if (!double.IsNaN(xStart))
                {
                    // Validate returns at the first failed check, so each call writes at most one
                    // message.
                    double yStart = polynomial.Evaluate(xStart);
                    if (!double.IsNaN(this.minValueFloat))
                    {
                        // If yStart is NaN, every comparison is false, so the value passes both
                        // bounds.
                        if (yStart < this.minValueFloat)
                        {
                            if (collections != null)
                            {
                                collections.WriteLine(string.Format(StringTable.CachedText347(), yStart, this.minValueFloat));
                            }
                            return false;
                        }
                    }

                    if (!double.IsNaN(this.maxValueFloat))
                    {
                        if (yStart > this.maxValueFloat)
                        {
                            if (collections != null)
                            {
                                collections.WriteLine(string.Format(StringTable.CachedText348(), yStart, this.maxValueFloat));
                            }
                            return false;
                        }
                    }
                }
                // The end point is checked only after the start point has passed.
                if (!double.IsNaN(xEnd))
                {
                    double yEnd = polynomial.Evaluate(this.xEnd);
                    if (!double.IsNaN(this.minValueFloat))
                    {
                        if (yEnd < this.minValueFloat)
                        {
                            if (collections != null)
                            {
                                collections.WriteLine(string.Format(StringTable.CachedText349(), yEnd, this.minValueFloat));
                            }
                            return false;
                        }
                    }
                    if (!double.IsNaN(this.maxValueFloat))
                    {
                        if (yEnd > this.maxValueFloat)
                        {
                            if (collections != null)
                            {
                                collections.WriteLine(string.Format(StringTable.CachedText350(), yEnd, this.maxValueFloat));
                            }
                            return false;
                        }
                    }
                }
                // This is also reached when both xStart and xEnd are NaN, in which case nothing is
                // evaluated.
                return true;

            }
        }

        // 声明一个公共的类IndentedTextBuilder，收集错误信息
        public class IndentedTextBuilder
        {
            // 构造函数
            public IndentedTextBuilder()
            {
            }

            // 添加错误信息的方法
            public void WriteLine(string message)
            {
                // 创建错误信息字符串
                string _info = StringTable.CachedText13();
                // Each pushed prefix is joined in push order before the message. With "a" and then
                // "b" pushed, WriteLine("m") stores the CachedText13 text followed by "abm".
                foreach (var item in _messageCollections) { _info += item; }
                _info += message;
                _errorMessages.Add(_info);
            }

            // 插入消息方法
            public void PushIndent(string value)
            {
                // Must be paired with PopIndent, or later messages keep this prefix.
                _messageCollections.Add(value);
            }

            // 移除最后一个消息方法
            public void PopIndent()
            {
                // Calling this with nothing pushed throws ArgumentOutOfRangeException.
                _messageCollections.RemoveAt(_messageCollections.Count - 1);
            }

            // 将所有错误消息合并为一个字符串的方法
            public string Build()
            {
                string _info = StringTable.CachedText13();
                // The separator is appended after every message, including the last one.
                foreach (var item in _errorMessages) { _info = _info + item + StringTable.CachedText122(); }
                return _info;
            }

            /// <summary>
            /// 异常信息
            /// </summary>
            private List<string> _errorMessages = new List<string>();

            /// <summary>
            /// 消息，错误信息前附加，帮助定位
            /// </summary>
            private List<string> _messageCollections = new List<string>();
        }

        /// <summary>
        /// Implementations return false to reject a value. The collections argument may be null, so
        /// it is checked before anything is written to it.
        /// </summary>
        public interface IRangeValidator
        {
            bool Validate(object value, IndentedTextBuilder collections);
        }
    }
}
