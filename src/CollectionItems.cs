/*
 * Keeps an ID-keyed dictionary of entity accessors, exposes it as a read-only collection of entity
 * snapshots, and raises a Changed event when entities are added, merged or removed. Derived
 * classes feed updates through _added_or_changed and _removed, which run on the processing
 * context; the default context runs the action inline. Each changed entity goes to a fire strategy
 * that either raises Changed at once or buffers entities by ID and raises them on a timer. Changed
 * dispatch is serialized on the collection instance's own monitor, and so is most dictionary
 * access.
 */
using System;
using System.Threading;
using PaperTrading.Utils;
using System.Diagnostics;
using System.Linq;

using System.Collections.Generic;
using System.Collections;

namespace PaperTrading.Engine
{
    [Serializable]
    internal class CollectionItems<TEntity, TEntityImpl> : MarshalByRefObjectInfiniteLifeTime, ICollection<TEntity>, IEnumerable<TEntity>, IEnumerable, IDisposable, IEntityHost<TEntity>
        where TEntity : IEquatable<TEntity>, IEntity<TEntity>
        where TEntityImpl : IEntityAccessor<TEntity>, IDisposable
    {
        private interface IFireStrategy : IDisposable {
            void flush();
            void fire_changed(params TEntity[] _entities);
        }

        private sealed class ProcessingCtxDef : IProcessingCtx {
            void IProcessingCtx.Async(Action _lambda) { _lambda(); }
        }

        /// <summary>
        /// Raises Changed immediately, on the calling thread, for whatever it is given; flush and
        /// Dispose have nothing to do.
        /// </summary>
        private sealed class SimpleFireStrategy : IFireStrategy {
            private readonly CollectionItems<TEntity, TEntityImpl> m_master;

            public SimpleFireStrategy(CollectionItems<TEntity, TEntityImpl> _master) {
                m_master = _master;
            }

            void IFireStrategy.fire_changed(TEntity[] _entities) {
                m_master._fire_real_changed(_entities);
            }

            void IFireStrategy.flush() {}
            void IDisposable.Dispose() {}
        }

        /// <summary>
        /// Coalesces changes: entities are stored by ID, so several changes to one ID within a
        /// timer period surface once, as the latest value, when check_for_flush raises Changed with
        /// the whole buffer.
        /// </summary>
        private sealed class CacheFireStrategy : IFireStrategy {
            private readonly Dictionary<String, TEntity> m_items = new Dictionary<string,TEntity>();
            private readonly CollectionItems<TEntity, TEntityImpl> m_master;
            private readonly Timer m_timer;
            private readonly int m_timeout;
            private readonly bool m_need_flush_before_add_del;
            private volatile bool disposed;

            public CacheFireStrategy(CollectionItems<TEntity, TEntityImpl> _master, int time_out, bool _need_flush_before_add_del) {
                m_timeout = time_out;
                m_need_flush_before_add_del = _need_flush_before_add_del;
                m_master = _master;
                // Due time and period are both m_timeout, so the first check runs one period after
                // construction and then repeats; each tick is queued on the master's processing
                // context.
                m_timer = new Timer(p => { m_master.ProcessingCtx.Async(check_for_flush); }, null, m_timeout, m_timeout); 
            }

            void IDisposable.Dispose() {
                if (disposed) return;
                disposed = true;
                Utils.Dispose(m_timer, 5000);
            }

            /// <summary>
            /// The snapshot and the Clear happen under the same lock that fire_changed takes, so an
            /// entity added concurrently lands either in this batch or in the next one.
            /// </summary>
            private void check_for_flush() {
                lock (this)
                {
                    if (m_items.Count == 0)
                        return;
                    m_master._fire_real_changed(m_items.Values.ToArray());
                    m_items.Clear();
                }
            }

            /// <summary>
            /// Drains the buffer only when the strategy was built with _need_flush_before_add_del;
            /// otherwise buffered entities wait for the timer.
            /// </summary>
            void IFireStrategy.flush() {
                if (m_need_flush_before_add_del)
                    check_for_flush();
            }

            void IFireStrategy.fire_changed(TEntity[] _entities) {
                lock (this) {
                    foreach (var e in _entities)
                        m_items[e.ID] = e;
                }
            }
        }

        public virtual TEntity[] Items { get { return ItemsCore; } }
        
        /// <summary>
        /// Copies the current entities into a new array under the lock, so later dictionary changes
        /// do not affect what the caller holds.
        /// </summary>
        private TEntity[] ItemsCore {
            get {
                lock (this) {
                    return m_entities.Values.Select(_1 => _1.Item).ToArray();
                }
            }
        }
        
        public void Clear()
        {
            // Disposes every accessor before emptying the dictionary; no Changed event is raised.
            lock (this)
            {
                foreach( KeyValuePair<string,TEntityImpl> kvp in m_entities )
                    kvp.Value.Dispose();
                m_entities.Clear();
            }
        }
        public void Clear(String AccountName){ }

        [NonSerialized]
        private TItemsChanged<TEntity> m_changed;
        /// <summary>
        /// Add and remove swap the delegate with a compare-and-exchange loop: if another thread
        /// replaced m_changed between the read and the exchange, the combine is redone on the new
        /// value, so a concurrent subscription is not lost.
        /// </summary>
        public event TItemsChanged<TEntity> Changed
        {
            add { TItemsChanged<TEntity> _new, _old;
                do { _old = m_changed;
                    _new = _old + value;
                } while (Interlocked.CompareExchange(ref m_changed, _new, _old) != _old); }
            remove { TItemsChanged<TEntity> _new, _old;
                do { _old = m_changed;
                    _new = _old - value;
                } while (Interlocked.CompareExchange(ref m_changed, _new, _old) != _old); }
        }

        public TEntity Get(String id) {
            // Throws KeyNotFoundException when id is absent; TryGetByID is the non-throwing form.
            lock (this) return m_entities[id].Item;
        }

        internal IProcessingCtx ProcessingCtx { get { return m_processing_ctx; } }

        #region fire changed impl
        /// <summary>
        /// Entities are passed one at a time, so with the simple strategy each entity produces its
        /// own Changed call with a one-element array.
        /// </summary>
        private void _changed_impl(params TEntity[] _entities) {
            foreach (var e in _entities)
                m_fire_changes_strategy.fire_changed(e);
        }

        /// <summary>
        /// Each subscriber is invoked separately and its exception is traced, so one failing
        /// handler does not stop the rest.
        /// </summary>
        private static void _fire_impl(TEntity[] _entities, TItemsChanged<TEntity> _delegate) {
            if (ReferenceEquals(_delegate, null))
                return;
            foreach (TItemsChanged<TEntity> del in _delegate.GetInvocationList()) {
                try { del(_entities); }
                catch (Exception _ex) { Trace.TraceError(_ex.ToString()); }
            }
        }

        /// <summary>
        /// Synchronized locks the collection instance, so Changed handlers never run concurrently
        /// with each other or with code holding lock(this).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void _fire_changed_impl(TEntity[] _entities) {
            _fire_impl(_entities, m_changed);
        }

        internal void _fire_real_changed(TEntity[] _entities)
        {
            _fire_changed_impl(_entities);
        }
        #endregion

        #region private methods
        protected void _changed(params TEntity[] _entities)
        {
            m_processing_ctx.Async(() => _changed_impl(_entities));
        }

        protected void _removed(params TEntity[] _entities)
        {
            m_processing_ctx.Async(() => _removed_impl(_entities));
        }

        /// <summary>
        /// The entities leave the dictionary first and are then reported through Changed, so
        /// subscribers see a removal as a change to an entity no longer in Items.
        /// </summary>
        protected void _removed_impl(params TEntity[] _entities)
        {
            lock (this)
            {
                foreach (var _e in _entities)
                    m_entities.Remove(_e.ID);
            }
            _changed_impl(_entities);
        }

        protected bool TryGetByID(String _id, out TEntityImpl _result)
        {
            lock (this)
                return m_entities.TryGetValue(_id, out _result);
        }

        /// <summary>
        /// For an ID already held, the incoming item is merged into the stored accessor and the
        /// stored item is reported; otherwise the new accessor is stored as is. The report list is
        /// built under the lock, but _changed runs after the lock is released.
        /// </summary>
        protected void _added_or_changed(params TEntityImpl[] _entities)
        {
            var _fired = new List<TEntity>();
            lock (this)
            {
                foreach (var _e in _entities)
                {
                    var _id = _e.Item.ID;
                    TEntityImpl _o;
                    if (m_entities.TryGetValue(_id, out _o))
                    {
                        _o.Merge(_e.Item);
                        _fired.Add(_o.Item);
                    }
                    else
                    {
                        m_entities.Add(_id, _e);
                        _fired.Add(_e.Item);
                    }
                }
            }
            _changed(_fired.ToArray());
        }
        #endregion private methods
        protected readonly Dictionary<String, TEntityImpl> m_entities = new Dictionary<string, TEntityImpl>();
        #region protected constructor
        protected CollectionItems(IProcessingCtx _ctx)
            : this(_ctx, true) {}

        /// <summary>
        /// A cached strategy chosen here uses a 100 ms period and flushes before add and delete.
        /// </summary>
        protected CollectionItems(IProcessingCtx _ctx, bool _simple_fire_strategy)
            : this(_ctx, _simple_fire_strategy, 100, true) {}

        protected CollectionItems(IProcessingCtx _ctx, bool _simple_fire_strategy, int _time_out, bool _need_flush_before_add_del) {
            // A null context is replaced by one that runs actions inline.
            m_processing_ctx = _ctx ?? new ProcessingCtxDef();
            if (_simple_fire_strategy)
                m_fire_changes_strategy = new SimpleFireStrategy(this);
            else
                m_fire_changes_strategy = new CacheFireStrategy(this, _time_out, _need_flush_before_add_del);
        }
        #endregion protected constructor

        #region Disposable
        private readonly IProcessingCtx m_processing_ctx;
        private readonly IFireStrategy m_fire_changes_strategy;
        protected volatile bool disposed;

        /// <summary>
        /// Accessors are copied under the lock and disposed outside it, and the fire strategy is
        /// disposed last, which stops its timer when it has one.
        /// </summary>
        public virtual void Dispose() {
            if (disposed) return;
            disposed = true;
            TEntityImpl[] _values;
            lock (this)
                _values = m_entities.Values.ToArray();
	        foreach(TEntityImpl e in _values)
		        e.Dispose();
            m_fire_changes_strategy.Dispose();
        }
        #endregion

        #region IEnumerable
        public IEnumerator<TEntity> GetEnumerator()
        {
            // Each enumeration works on a fresh snapshot, so Count and a following enumeration can
            // see different contents.
            return ((IEnumerable<TEntity>)ItemsCore).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region ICollection: read-only over Items
        public int Count { get { return ItemsCore.Length; } }

        public bool IsReadOnly { get { return true; } }

        public bool Contains(TEntity item)
        {
            return ItemsCore.Contains(item);
        }

        public void CopyTo(TEntity[] array, int arrayIndex)
        {
            ItemsCore.CopyTo(array, arrayIndex);
        }

        public void Add(TEntity item)
        {
            throw new NotSupportedException();
        }

        public bool Remove(TEntity item)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region IEntityHost
        /// <summary>
        /// An entity reporting its own change goes through the same queued path as any other
        /// change.
        /// </summary>
        void IEntityHost<TEntity>.Changed(TEntity _item) { _changed(_item); }
        #endregion IEntityHost
    }
}
