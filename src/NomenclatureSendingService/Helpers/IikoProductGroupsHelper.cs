/*
 * Builds the list of product groups to send to the site. It starts from the non-empty root groups
 * whose id appears in the comma-separated NomenclatureGropsIdToUpload setting and walks their
 * subgroups breadth-first. Each group kept becomes an IikoGroup holding its parent id and its
 * direct products, converted by IikoProductHelper. A group judged ignorable is dropped together
 * with its whole subtree, because children are only queued for groups that are kept.
 */
using LormeDor.Plugin.Front.UDS.Helpers;
using LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Models;
using LormeDor.Plugin.Front.UDS.Properties;
using LormeDor.Plugin.Front.UDS.WebApi;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using System.Collections.Generic;
using System.Linq;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Helpers
{
    static public class IikoProductGroupsHelper
    {
        public static List<IikoGroup> GetGroupsWithProducts()
        {
            List<IProductGroup> nonEmptyRootGroups = IikoHelper.GetNonEmptyRootGroups();
            // Only the whole setting is trimmed, not each entry, and Contains below compares each
            // entry with the id text exactly. An entry with a space after the comma therefore
            // matches no group.
            var groupsForUpdate = AppSettings.Default.NomenclatureGropsIdToUpload.Trim().Split(',').ToList();
            
            foreach (var g in groupsForUpdate)
            {
                PluginContext.Log.Info("Group id from config "+g);
            }

            Queue<IProductGroup> groupsQueue = new Queue<IProductGroup>();
            // Only root groups are filtered by the setting; their descendants are included without
            // checking it.
            foreach (var nonEmptyRootGroup in nonEmptyRootGroups.Where(g => groupsForUpdate.Contains(g.Id.ToString())))
            {
                groupsQueue.Enqueue(nonEmptyRootGroup);

                PluginContext.Log.Info("Group to process "+nonEmptyRootGroup.Name);

            }

            List<IikoGroup> groupsWithProducts = new List<IikoGroup>();
            // Breadth-first order puts every parent in the result before its children, e.g. root
            // A, then A's children, then their children.
            while (groupsQueue.Count > 0)
            {
                IProductGroup groupFromQueue = groupsQueue.Dequeue();

                // Skipping here also skips every descendant, since its children are never queued.
                if (IgnorableProductGroupHelper.Current.IsGroupIgnorable(groupFromQueue))
                {
                    continue;
                }

                groupsWithProducts.Add(GetIikoGroup(groupFromQueue));

                foreach (IProductGroup childGroup in groupFromQueue.GetChildGroups())
                {
                    groupsQueue.Enqueue(childGroup);
                }
                
            }

            return groupsWithProducts;
        }

        /// <summary>
        /// True when the group name contains either of the two fixed substrings.
        /// </summary>
        private static bool IsTestGroup(IProductGroup group)
        {
            var testGroupNames = new List<string>() { "Для теста плагинов", "Тестовые блюда" };
            return testGroupNames.Any(x => group.Name.Contains(x));
        }

        /// <summary>
        /// Matches when the id text contains any configured entry as a substring rather than
        /// equalling it. An empty entry, such as one left by a trailing comma, matches every group.
        /// </summary>
        private static bool IsGroupForUpload(IProductGroup group)
        {
            return AppSettings
                .Default
                .NomenclatureGropsIdToUpload
                .Trim()
                .Split(',')
                .ToList()
                .Any(x => group.Id.ToString().Contains(x));
               
        }

        private static IikoGroup GetIikoGroup(IProductGroup group)
        {
            // Only the group's direct products are converted; products of subgroups come from
            // their own queue entries.
            List<IikoProduct> childProductsWithMeasurementDescriptions = group.GetChildProducts().Select(x => IikoProductHelper.GetIikoProduct(x, group.Id)).ToList();
            return new IikoGroup
            {
                Id = group.Id,
                Name = TextHelper.Trim(group.Name),
                ParentId = group.TryGetParent()?.Id,
                Products = childProductsWithMeasurementDescriptions
            };
        }
    }
}
