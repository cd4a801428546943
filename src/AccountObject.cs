using System;

namespace PaperTrading.Engine
{
    /// <summary>
    /// Holds the latest snapshot of one account for the Accounts collection.
    /// </summary>
    [Serializable]
    internal sealed class AccountObject : IEntityAccessor<Account>, IDisposable
    {
        private Account m_item;

        public AccountObject(Accounts owner, Account account)
        {
            m_item = account;
        }

        public Account Item { get { return m_item; } }

        /// <summary>
        /// A newer snapshot replaces the one held.
        /// </summary>
        public void Merge(Account _other)
        {
            m_item = _other;
        }

        public void Dispose()
        {
        }
    }
}
