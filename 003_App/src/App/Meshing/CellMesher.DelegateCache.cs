/*
 * Supplies one shared instance of a nested helper whose small instance methods are passed as
 * selector and filter delegates. The methods cover an int identity, building and sign-testing
 * double/int pairs, and reading single fields of six-field tuples.
 */
using System;
using System.Collections.Generic;

namespace App.Meshing;

public static partial class CellMesher
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Single shared instance through which the methods below are handed to LINQ calls such as
        /// Select and Where.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        public static Func<List<int>, List<int>> CloneIntListB;
        public static Func<List<int>, List<int>> CloneIntListD;
        public static Func<List<int>, List<int>> CloneIntListE;
        public static Func<int, int> IdentityKeySelector;

        internal int IntIdentity(int q)
        {
            return q;
        }

        internal Twin<double, int> MakePair(double q, int r)
        {
            return new Twin<double, int>(q, r);
        }

        /// <summary>
        /// Keeps pairs whose double part is zero or above. For example, (0, 3) passes and (-1, 3)
        /// is dropped.
        /// </summary>
        internal bool PairIsNonNegative(Twin<double, int> q)
        {
            return q.First() >= 0;
        }

        internal int PairIndex(Twin<double, int> q)
        {
            return q.Second();
        }

        /// <summary>
        /// The sixth field is the only double. Each accessor here and below returns one field so
        /// that it can serve as a selector.
        /// </summary>
        internal double QuintValueAsDouble(Sextet<int, int, int, int, int, double> q)
        {
            return q.Sixth();
        }

        internal int QuintFirstIndex(Sextet<int, int, int, int, int, double> q)
        {
            return q.First();
        }

        internal int QuintSecondIndex(Sextet<int, int, int, int, int, double> q)
        {
            return q.Second();
        }

        internal int QuintThirdIndex(Sextet<int, int, int, int, int, double> q)
        {
            return q.Third();
        }

        internal int QuintFourthIndex(Sextet<int, int, int, int, int, double> q)
        {
            return q.Fourth();
        }

        internal int QuintFifthIndex(Sextet<int, int, int, int, int, double> q)
        {
            return q.Fifth();
        }
    }
}
