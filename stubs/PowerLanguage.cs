// Stand-in for the host platform's price and resolution types (PowerLanguage).
using System;
using System.Collections.Generic;

namespace PowerLanguage
{
    /// How a symbol's prices are quantised: one tick is minMove / scale.
    public class PriceCtx
    {
        internal readonly double m_scale;
        internal readonly int m_min_move;

        public PriceCtx(double scale, int minMove)
        {
            m_scale = scale;
            m_min_move = minMove;
        }
    }

    /// A price held in whole ticks of its context; equal, hashed and ordered by its tick count.
    public class Price : IComparable<Price>
    {
        private readonly long m_ticks;
        private readonly PriceCtx m_ctx;

        public Price(double value, PriceCtx ctx)
        {
            m_ctx = ctx;
            m_ticks = (long)Math.Round(value * ctx.m_scale / ctx.m_min_move);
        }

        public double Dbl
        {
            get { return m_ticks * m_ctx.m_min_move / m_ctx.m_scale; }
        }

        public int CompareTo(Price other)
        {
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
        Daily,
    }

    public struct Resolution
    {
        public int Size;
        public EResolution Type;
    }

    public enum ESymbolCategory
    {
        bad_category = -1,
        Future,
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
    /// Natural order, as exactly -1, 0 or 1.
    public class CComparer<T> : IComparer<T> where T : IComparable<T>
    {
        public int Compare(T x, T y)
        {
            return Math.Sign(x.CompareTo(y));
        }
    }

    /// Reverse order, as exactly -1, 0 or 1.
    public class CComparerReverse<T> : IComparer<T> where T : IComparable<T>
    {
        public int Compare(T x, T y)
        {
            return Math.Sign(y.CompareTo(x));
        }
    }
}
