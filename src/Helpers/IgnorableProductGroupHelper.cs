/*
 * Finds order items that belong to product groups listed in the SkipProductsGroups setting and
 * totals their price for an order. The single instance walks the whole group tree once, breadth
 * first from the non-empty root groups, when Current is first read. It records the ids of each
 * listed group and of the products placed directly in it, and these lists are not refreshed
 * afterwards. Per-order totals fetch the order again by id, skip deleted items, and add the full
 * sum of each item whose product, component or modifier is in the product list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Plugin.Front.UDS.Properties;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Security;

namespace LormeDor.Plugin.Front.UDS.Helpers
{
    public class IgnorableProductGroupHelper
    {
        /// <summary>
        /// Guards the lazy creation in Current, so concurrent first reads build one instance and
        /// one tree walk.
        /// </summary>
        private static readonly object _lock = new object();

        private static IgnorableProductGroupHelper _instance;

        private readonly List<Guid> _ignorableGroupsIds = new List<Guid>();
        private readonly List<Guid> _ignorableProductIds = new List<Guid>();

        private IgnorableProductGroupHelper()
        {
            FillIgnorableEntities();
        }

        public static IgnorableProductGroupHelper Current
        {
            get
            {
                lock (_lock)
                {
                    return _instance ?? (_instance = new IgnorableProductGroupHelper());
                }
            }
        }

        public bool IsGroupIgnorable(IProductGroup group)
        {
            // Matches by id against the listed groups only; a child of a listed group counts only
            // if it is listed itself.
            return _ignorableGroupsIds.Contains(group.Id);
        }

        public bool IsIgnorableProductsSumValid(IOrder order)
        {
            // Requires the ignorable total to stay strictly below the order sum: with a result of
            // 500 and ignorable items worth 500, the answer is false.
            return GetIgnorableProductsSum(order.Id) < order.ResultSum;
        }

        public decimal GetIgnorableProductsSum(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            
            var ignorableItemsSum = 0m;

            // Deleted items are left out, and ToList takes a snapshot before summing.
            foreach (var item in order.Items.Where(x => !x.Deleted).ToList())
            {
                if (TryGetIgnorableItemSum(item, out decimal itemSum))
                {
                    ignorableItemsSum += itemSum;
                }
            }
            
            // Truncates rather than rounds, so 10.456 becomes 10.45.
            return MathHelper.Truncate(ignorableItemsSum, 2);
        }

        public bool TryGetIgnorableItemSum(IOrderRootItem item, out decimal sum)
        {
            // The sum is filled for every item, ignorable or not, so callers must check the return
            // value before using it.
            sum = GetItemSum(item);
            return IsIgnorableItem(item);
        }
        
        private bool IsIgnorableItem(IOrderRootItem item)
        {
            if (item is IOrderProductItem productItem)
            {
                // One ignorable modifier is enough to mark the whole item, and then its full sum,
                // including a main product that is not ignorable, goes into the total.
                var ignorableModifiersCount = productItem.AssignedModifiers.Count(x => IsIgnorableProduct(x.Product));

                return IsIgnorableProduct(productItem.Product) || ignorableModifiersCount > 0;
            }

            if (item is IOrderCompoundItem compoundItem)
            {
                var ignorableModifiersCount = compoundItem.CommonModifiers.Count(x => IsIgnorableProduct(x.Product));
                var primaryComponentIgnorableModifiersCount =
                    compoundItem.PrimaryComponent?.Modifiers.Count(x => IsIgnorableProduct(x.Product));
                var secondaryComponentIgnorableModifiersCount =
                    compoundItem.SecondaryComponent?.Modifiers.Count(x => IsIgnorableProduct(x.Product));

                // A missing component gives a null count, and !(null > 0) is true, so the missing
                // component never makes the item ignorable; only the common modifiers are then
                // left to decide.
                if (!IsIgnorableProduct(compoundItem.PrimaryComponent?.Product) && !(primaryComponentIgnorableModifiersCount > 0)
                    && !IsIgnorableProduct(compoundItem.SecondaryComponent?.Product) && !(secondaryComponentIgnorableModifiersCount > 0))
                {
                    return ignorableModifiersCount > 0;
                }

                return true;
            }

            // Item kinds other than product and compound items are never ignorable.
            return false;
        }

        private bool IsIgnorableProduct(IProduct product)
        {
            return product != null && _ignorableProductIds.Contains(product.Id);
        }

        private decimal GetItemSum(IOrderRootItem item)
        {
            if (item is IOrderProductItem productItem)
            {
                // Adds the item result to each assigned modifier's result; 300 plus two modifiers
                // of 25 gives 350.
                var modifiersSum = productItem.AssignedModifiers.Sum(x => x.ResultSum);

                return productItem.ResultSum + modifiersSum;
            }

            if (item is IOrderCompoundItem compoundItem)
            {
                var modifiersSum = compoundItem.CommonModifiers.Sum(x => x.ResultSum);
                // With a null component this lifted sum is null, and GetValueOrDefault below turns
                // it into 0.
                var primaryComponentModifiersSum =
                    compoundItem.PrimaryComponent?.ResultSum + compoundItem.PrimaryComponent?.Modifiers.Sum(x => x.ResultSum);
                var secondaryComponentModifiersSum =
                    compoundItem.SecondaryComponent?.ResultSum + compoundItem.SecondaryComponent?.Modifiers.Sum(x => x.ResultSum);

                return primaryComponentModifiersSum.GetValueOrDefault() + secondaryComponentModifiersSum.GetValueOrDefault() + modifiersSum;
            }

            return decimal.Zero;
        }

        private void FillIgnorableEntities()
        {
            var rootGroups = IikoHelper.GetNonEmptyRootGroups();
            
            var queue = new Queue<IProductGroup>();

            foreach (var group in rootGroups) 
            { 
                queue.Enqueue(group); 
            }

            while (queue.Count > 0)
            {
                IProductGroup group = queue.Dequeue();
                
                var childGroups = group.GetChildGroups();

                foreach (var childGroup in childGroups) 
                { 
                    queue.Enqueue(childGroup); 
                }
                
                // Setting entries are compared as strings with Guid.ToString(), which gives
                // lowercase hyphenated text, so an entry written in another form never matches.
                var skipProductsGroups = AppSettings.Default.SkipProductsGroups.Cast<string>().ToList();
                
                if (skipProductsGroups.Any(x => x == group.Id.ToString()))
                {
                    _ignorableGroupsIds.Add(group.Id);
                    // Adds only the products directly in the group; products of its child groups
                    // are added only when those groups are listed too.
                    _ignorableProductIds.AddRange(group.GetChildProducts().Select(x => x.Id));
                }
            }
        }
    }
}
