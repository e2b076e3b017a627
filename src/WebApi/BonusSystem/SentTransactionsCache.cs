/*
 * Persists one record per order as an indented JSON list in a file in the plugin data storage
 * directory, reached through a lazily created singleton. Each change reads the whole file, edits
 * the list in memory and rewrites the file. Records are matched by order id, and Add replaces an
 * existing record for that id rather than appending a second one. All file access locks one
 * object. That lock is re-entrant for the same thread, so the nested locks taken inside Add and
 * Remove do not deadlock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace LormeDor.Plugin.Front.UDS.WebApi.BonusSystem {
    public class SentTransactionsCache {
        private static readonly object _locker = new object();
        private static SentTransactionsCache _current;
        private readonly string _filePath;
        private readonly string _fileName = "SentTransactions.json";
        private readonly object _accessLock = new object();
        public static string SentTransactionsKey = "SentTransactions";
        public static HashSet<Guid> RefundTransactionsCache { get; set; } = new HashSet<Guid>();

        private SentTransactionsCache() {
            // The constructor reads the data storage path from PluginContext, so Current can only
            // be used once the plugin context is available.
            _filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), _fileName);
        }

        public static SentTransactionsCache Current {
            get {
                lock ( _locker ) {
                    return _current ?? ( _current = new SentTransactionsCache() );
                }
            }
        }

        public void Add( Guid orderId, int orderNumber, ulong transactionId ) {
            var sentTransaction = new SentTransactionData {
                OrderId = orderId,
                OrderNumber = orderNumber,
                TransactionId = transactionId
            };

            // Read, modify and write run under one lock, so two concurrent Add or Remove calls
            // cannot write a list that lacks the other's change.
            lock ( _accessLock ) {
                var currentTransactions = ReadFromFile();
                // Find returns the first match or null, so at most one earlier record for the
                // order is replaced.
                var transactionToRemove = currentTransactions.Find( x => x.OrderId == orderId );
                if ( transactionToRemove != null )
                    currentTransactions.Remove( transactionToRemove );
                currentTransactions.Add( sentTransaction );
                WriteToFile( currentTransactions );
            }
        }

        /// <summary>
        /// Returns null when the file is absent or holds no record for the order.
        /// </summary>
        public SentTransactionData Get( Guid orderId ) {
            var sentTransactions = ReadFromFile();
            return sentTransactions.Find( x => x.OrderId == orderId );
        }

        public void Remove( Guid orderId ) {
            lock ( _accessLock ) {
                var sentTransactions = ReadFromFile();
                var transactionToRemove = sentTransactions.Find( x => x.OrderId == orderId );
                // When nothing matches, the null passed to Remove matches no record, and the
                // unchanged list is written back.
                sentTransactions.Remove( transactionToRemove );

                WriteToFile( sentTransactions );
            }
        }

        public void Clear() {
            // Writes an empty JSON array rather than deleting the file, so later reads still find
            // a file.
            WriteToFile( new List<SentTransactionData>() );
        }

        private List<SentTransactionData> ReadFromFile() {
            lock ( _accessLock ) {
                if ( File.Exists( _filePath ) ) {
                    var fileContent = File.ReadAllText( _filePath );
                    var sentTransaction = JsonConvert.DeserializeObject<List<SentTransactionData>>( fileContent );
                    // An empty file or literal null deserializes to null, which falls through to
                    // the empty list below.
                    if ( sentTransaction != null ) return sentTransaction;
                }
            }

            return new List<SentTransactionData>();
        }

        private void WriteToFile( List<SentTransactionData> cache ) {
            lock ( _accessLock ) {
                // WriteAllText replaces the whole file each time, so the list passed in becomes
                // the complete stored content.
                File.WriteAllText( _filePath, JsonConvert.SerializeObject( cache, Formatting.Indented ) );
            }
        }
    }
}
