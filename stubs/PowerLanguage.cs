// Stand-in for the host platform's price and resolution types: a price held in whole ticks of its
// symbol, the comparers the order books sort prices with, and the symbol categories and bar
// resolutions the data loader requests take.
using System;
using System.Collections.Generic;

namespace PowerLanguage
{
    /// <summary>
    /// How a symbol's prices are quantised: one tick is minMove / scale, so scale 100 and minMove
    /// 1 give a tick of 0.01, and scale 10000 and minMove 5 give 0.0005.
    /// </summary>
    [Serializable]
    public sealed class PriceCtx
    {
        private readonly double m_scale;
        private readonly int m_min_move;

        public PriceCtx(double scale, int minMove)
        {
            if (!(scale > 0))
                throw new ArgumentOutOfRangeException("scale", scale, "The price scale must be positive.");
            if (minMove <= 0)
                throw new ArgumentOutOfRangeException("minMove", minMove, "The minimum move must be positive.");
            // A scale computed as 1 / 0.00001 comes out as 99999.99999999999; the scale is a
            // whole power of ten, so such a value is taken back to the whole number.
            double whole = Math.Round(scale);
            m_scale = Math.Abs(scale - whole) <= 1e-9 * scale ? whole : scale;
            m_min_move = minMove;
        }

        internal long ToTicks(double value)
        {
            return (long)Math.Round(value * m_scale / m_min_move, MidpointRounding.AwayFromZero);
        }

        internal double FromTicks(long ticks)
        {
            // Dividing last keeps whole-tick prices exact where they can be: 883 ticks of 0.01
            // give 8.83, not 8.830000000000002.
            return (double)ticks * m_min_move / m_scale;
        }
    }

    /// <summary>
    /// A price rounded to the nearest whole tick of its context. Two prices are equal, hash alike
    /// and sort by their tick counts, so a price computed twice is the same dictionary key.
    /// </summary>
    [Serializable]
    public sealed class Price : IComparable<Price>
    {
        private readonly long m_ticks;
        private readonly PriceCtx m_ctx;

        public Price(double value, PriceCtx ctx)
        {
            if (ctx == null)
                throw new ArgumentNullException("ctx");
            m_ctx = ctx;
            m_ticks = ctx.ToTicks(value);
        }

        /// <summary>
        /// The price as a number: the tick count times the tick.
        /// </summary>
        public double Dbl
        {
            get { return m_ctx.FromTicks(m_ticks); }
        }

        public int CompareTo(Price other)
        {
            if (ReferenceEquals(other, null))
                return 1;
            return m_ticks.CompareTo(other.m_ticks);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Price;
            return other != null && other.m_ticks == m_ticks;
        }

        public override int GetHashCode()
        {
            return m_ticks.GetHashCode();
        }
    }

    public enum EResolution
    {
        Daily = 1,
    }

    /// <summary>
    /// A bar resolution: Size units of Type, e.g. 1 Daily.
    /// </summary>
    public struct Resolution
    {
        public int Size { get; set; }
        public EResolution Type { get; set; }
    }

    /// <summary>
    /// The data loader's symbol categories.
    /// </summary>
    public enum ESymbolCategory
    {
        bad_category = -1,
        Future = 0,
        IdxFut,
        CommIndx,
        CommStk,
        CommVal,
        Indx,
        MutualFund,
        Option,
        PrivateStock,
        Stock,
        stkIndx,
        Val,
    }
}

namespace PowerLanguage.PublicFunctions
{
    /// <summary>
    /// Natural order; Compare returns exactly -1, 0 or 1. A null sorts first.
    /// </summary>
    public sealed class CComparer<T> : IComparer<T> where T : IComparable<T>
    {
        public int Compare(T x, T y)
        {
            if (x == null)
                return y == null ? 0 : -1;
            return Math.Sign(x.CompareTo(y));
        }
    }

    /// <summary>
    /// Reverse of the natural order; Compare returns exactly -1, 0 or 1. A null sorts last.
    /// </summary>
    public sealed class CComparerReverse<T> : IComparer<T> where T : IComparable<T>
    {
        public int Compare(T x, T y)
        {
            if (y == null)
                return x == null ? 0 : -1;
            return Math.Sign(y.CompareTo(x));
        }
    }
}
