/*
 * Holds a process-wide set of order ids in memory, reached through a lazily created singleton.
 * Current creates the instance under a static lock on first access. Add, Contains, Remove and
 * Clear each lock the list itself. Nothing is persisted, so the set is empty again once the
 * process ends.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.Plugin.Front.UDS.WebApi.BonusSystem {
    public class SentDataOrdersCache {
        private static readonly object _locker = new object();
        private static SentDataOrdersCache _current;
        private readonly List<Guid> _sentDataOrders;

        private SentDataOrdersCache() {
            _sentDataOrders = new List<Guid>();
        }

        public static SentDataOrdersCache Current {
            get {
                lock ( _locker ) {
                    // The null check runs inside the lock, so concurrent first calls create only
                    // one instance.
                    return _current ?? ( _current = new SentDataOrdersCache() );
                }
            }
        }

        public void Add( Guid orderId ) {
            // The Contains check keeps each id at most once. Each use of the list locks it, so
            // callers on other threads share it safely.
            lock ( _sentDataOrders ) {
                if ( !_sentDataOrders.Contains( orderId ) )
                    _sentDataOrders.Add( orderId );
            }
        }
        public bool Contains( Guid orderId ) {
            lock ( _sentDataOrders ) return _sentDataOrders.Contains( orderId );
        }

        public void Remove( Guid orderId ) {
            lock ( _sentDataOrders ) _sentDataOrders.Remove( orderId );
        }

        public void Clear() {
            lock ( _sentDataOrders ) _sentDataOrders.Clear();
        }
    }
}
