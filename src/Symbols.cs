/*
 * Caches one symbol object per instrument ID and shares a single data loader among them. Catch and
 * Get look up or create the object while holding a lock on the instance, then call its Catch or
 * AddRef. Release disposes and removes the object once its own Release returns 0. Clear and
 * ReleaseAllInstruments dispose every cached object whatever its count, and Dispose does this once
 * before disposing the loader.
 */
using System;
using System.Collections.Generic;
using PaperTrading.DataLoaderProxy;

namespace PaperTrading.Engine
{
    [Serializable()]
    internal sealed class Symbols : ISymbolsProvider
    {
        #region fields

        private readonly IDataFeedProvider m_datafeed;
        private readonly IBrokerHost m_host;
        private CDataLoaderProxy m_data_loader = new CDataLoaderProxy();

        private readonly Dictionary<String, SymbolObjectBase> m_items =
            new Dictionary<string, SymbolObjectBase>();

        /// <summary>
        /// Set last, so a second Dispose call returns early and does not touch the nulled loader.
        /// </summary>
        private volatile bool disposed;

        #endregion fields

        public Symbols(IDataFeedProvider Provider, IBrokerHost Host)
        {
            m_datafeed = Provider;
            m_host = Host;
        }

        #region ISymbolsProvider Members

        public String DataFeed { get { return m_datafeed.DataFeed; } }

        #endregion ISymbolsProvider Members

        #region IDisposable Members

        public void Dispose()
        {
            if (disposed)
                return;
            Clear();
            m_data_loader.Dispose();
            m_data_loader = null;
            disposed = true;
        }

        #endregion IDisposable Members

        #region local methods

        public void Clear()
        {
            foreach (var item in m_items)
                item.Value.Dispose();
            m_items.Clear();
        }
        #endregion local methods

        #region internal methods

        /// <summary>
        /// Stores a caller-built object under the instrument ID. Dictionary.Add throws if that ID
        /// is already cached.
        /// </summary>
        internal SymbolObjectBase RegisterSymbol(Instrument _instrument, SymbolObjectBase _symbol)
        {
            lock (this)
                m_items.Add(_instrument.ID, _symbol);

            return _symbol;
        }

        #endregion internal methods

        #region ISymbolsProvider Members

        public ISymbolObject Catch(Instrument _instrument)
        {
            SymbolObjectBase res;
            lock (this)
            {
                if (!m_items.TryGetValue(_instrument.ID, out res))
                {
                    res = new SymbolObject(m_data_loader, _instrument, m_datafeed, m_host);
                    m_items.Add(_instrument.ID, res);
                }
                // Runs on both fresh and cached objects, so every Catch call reaches the symbol
                // object.
                res.Catch();
            }
            return res;
        }

        public ISymbolObject Get(Instrument _instrument)
        {
            SymbolObjectBase res;
            lock (this)
            {
                if (!m_items.TryGetValue(_instrument.ID, out res))
                {
                    res = new SymbolObject(m_data_loader, _instrument, m_datafeed, m_host);
                    m_items.Add(_instrument.ID, res);
                }
                res.AddRef();
            }
            return res;
        }

        /// <summary>
        /// An ID that is not cached is ignored.
        /// </summary>
        public void Release(Instrument _instrument)
        {
            SymbolObjectBase res;
            lock (this)
                if (m_items.TryGetValue(_instrument.ID, out res))
                    if (res.Release() == 0)
                    {
                        res.Dispose();
                        m_items.Remove(_instrument.ID);
                    }
        }

        /// <summary>
        /// Holds the instance lock while disposing and removing every cached object.
        /// </summary>
        public void ReleaseAllInstruments()
        {
            lock (this)
                Clear();
        }

        #endregion ISymbolsProvider Members
    }
}
