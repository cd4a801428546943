/*
 * Exposes the data feed names held by a CDataLoaderProxy, which it creates on construction and
 * disposes in Dispose.
 */
using System;
using PaperTrading.DataLoaderProxy;

namespace PaperTrading.Engine
{
    internal sealed class DataSource : IDataSource
    {
        private readonly CDataLoaderProxy Storage;
        public DataSource()
        {
            Storage = new CDataLoaderProxy();
        }

        #region IDataSource Members

        /// <summary>
        /// Not cached: each read asks the loader again.
        /// </summary>
        public String[] DataFeedsList { get { return Storage.GetDataFeeds(); } }

        #endregion IDataSource Members

        #region IDisposable Members

        public void Dispose()
        {
            Storage.Dispose();
        }

        #endregion IDisposable Members
    }
}
