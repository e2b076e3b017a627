/*
 * Holds a snapshot of remaining amounts keyed by product id, taken each time Initialize runs, and
 * answers stock questions from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Helpers
{
    public class Remains
    {
        private static Remains _current;
        public static Remains Current { get { return _current; } }

        private readonly Dictionary<Guid, decimal> _remains;

        private Remains()
        {
            _remains = PluginContext.Operations
                                    .GetProductsRemainingAmounts()
                                    .ToDictionary(x => x.Key.Id, x => x.Value);
        }

        public static void Initialize()
        {
            _current = new Remains();
        }

        public bool IsProductOver(Guid productId)
        {
            decimal remain;
            // A product missing from the snapshot counts as in stock. Only a remain of exactly
            // zero counts as over.
            return _remains.TryGetValue(productId, out remain) && remain == 0;
        }
    }
}
