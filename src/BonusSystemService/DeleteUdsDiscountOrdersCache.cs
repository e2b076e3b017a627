/*
 * One list per process, shared by the unmark path and the deletion path. Add ignores ids already
 * present and fires OrderAdded on a pool thread. DeleteUdsDiscount calls Remove once the deletion
 * loop ends, and DiscountHelper uses Contains to avoid queuing an order twice.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Plugin.Front.UDS.BonusSystemService
{
    /// <summary>
    /// Process-wide set of order ids waiting for UDS discount removal. Adding an id raises
    /// OrderAdded in the background, which starts the deletion.
    /// </summary>
    public class DeleteUdsDiscountOrdersCache
    {
        #region [ ClassFields ]

        /// <summary>
        /// Guards only the creation of the instance; the list operations lock on the list itself.
        /// </summary>
        private static readonly object _locker = new object();
        private static DeleteUdsDiscountOrdersCache _current;

        #endregion [ ClassFields ]

        private readonly List<Guid> _orders;

        #region [ Constructors ]

        private DeleteUdsDiscountOrdersCache()
        {
            _orders = new List<Guid>();
        }

        #endregion [ Constructors ]

        #region [ Properties ]

        /// <summary>
        /// Creating the instance is locked, and so is each list operation below.
        /// </summary>
        public static DeleteUdsDiscountOrdersCache Current
        {
            get
            {
                lock (_locker)
                {
                    return _current ?? (_current = new DeleteUdsDiscountOrdersCache());
                }
            }
        }

        #endregion [ Properties ]

        #region [ Events ]

        public event Action<Guid> OrderAdded;

        #endregion [ Events ]

        #region [ Methods ]

        public void Add(IOrder order)
        {
            lock (_orders)
            {
                // A duplicate id returns without raising the event, so one queued order starts one
                // deletion.
                if (_orders.Contains(order.Id)) return;
                _orders.Add(order.Id);
            }
            // Raised after the lock is released.
            OnOrderAdded(order.Id);
        }

        public bool Contains(IOrder order)
        {
            lock (_orders) return _orders.Contains(order.Id);
        }

        public void Remove(IOrder order)
        {
            lock (_orders) _orders.Remove(order.Id);
        }

        public void Clear()
        {
            lock (_orders) _orders.Clear();
        }

        /// <summary>
        /// Task.Run lets Add return at once. Handlers run on a pool thread, and if there are no
        /// subscribers nothing happens.
        /// </summary>
        private void OnOrderAdded(Guid orderId) => Task.Run(() => OrderAdded?.Invoke(orderId));
        #endregion [ Methods ]
    }
}
