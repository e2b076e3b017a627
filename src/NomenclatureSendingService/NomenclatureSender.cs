/*
 * Brings the site's categories and products in line with the till nomenclature in one run. Start
 * reads all site entities once and splits the till groups into those with no site category and
 * those with one. It adds the first set with their products, then updates the second set. Finally,
 * it deletes site products and categories whose till counterpart no longer exists. The snapshot in
 * _siteEntities is shared by these steps and grows as categories are added, so later parent
 * lookups can find them. Remains is initialised in the constructor, so any stock check through
 * Remains.Current during the run uses that snapshot.
 */
using LormeDor.Plugin.Front.UDS.Exceptions;
using LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Helpers;
using LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Models;
using LormeDor.Plugin.Front.UDS.WebApi;
using LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService
{
    public class NomenclatureSender
    {
        private readonly WebClientNomenclatureSending _client;
        private readonly PluginLogger _logger;
        private readonly ProductSender _productSender;

        /// <summary>
        /// Holds the till groups whose id matches no site category's IikoId.
        /// </summary>
        private readonly List<IikoGroup> _iikoGroupsToAdd;
        /// <summary>
        /// Holds the till groups that already have a matching site category.
        /// </summary>
        private readonly List<IikoGroup> _iikoGroupsToUpdate;

        private readonly string _source = "Nomenclature Sender";
        /// <summary>
        /// The site snapshot read in Start. ProcessGroupAdding appends each category it creates,
        /// and ProcessGroupUpdating edits categories in place.
        /// </summary>
        private AllEntities _siteEntities;

        /// <summary>
        /// Takes the shared web client and logger, and snapshots remains, so stock amounts are read
        /// when the sender is built rather than when Start runs.
        /// </summary>
        public NomenclatureSender()
        {
            _client = WebClientNomenclatureSending.Current;
            _logger = PluginLogger.Current;
            _productSender = new ProductSender(_client, _logger);
            Remains.Initialize();
            _iikoGroupsToAdd = new List<IikoGroup>();
            _iikoGroupsToUpdate = new List<IikoGroup>();
        }

        public void Start()
        {
            try
            {
                _logger.LogInfo(_source, "Getting all entities from USD site...");
                // One read of the whole site serves every add and update decision in this run.
                _siteEntities = _client.GetAllEntities();

                FillIikoGroupsForAddOrUpdate(_siteEntities.Categories);

                if (_iikoGroupsToAdd.Count > 0)
                {
                    _logger.LogInfo(_source, "Processing iiko groups and its descendants for adding...");
                    // Groups are added in the order the helper returns them; a child added before
                    // its parent gets no parent id, because the parent lookup only sees categories
                    // already in the snapshot, until a later pass updates it.
                    foreach (var groupToAdd in _iikoGroupsToAdd)
                    {
                        ProcessGroupAdding(groupToAdd, _siteEntities);
                    }
                }
                else
                {
                    _logger.LogInfo(_source, "No iiko groups for adding.");
                }

                // Updates run after all adds, so a parent lookup during updating also finds
                // categories created earlier in this run.
                if (_iikoGroupsToUpdate.Count > 0)
                {
                    _logger.LogInfo(_source, "Processing iiko groups its descendants for updating...");
                    foreach (var groupToUpdate in _iikoGroupsToUpdate)
                    {
                        ProcessGroupUpdating(groupToUpdate, _siteEntities);
                    }
                }
                else
                {
                    _logger.LogInfo(_source, "No iiko groups for updating.");
                }

                // Deletion reads fresh copies of the site and the till groups instead of
                // _siteEntities, so entities added above are seen and kept.
                ProcessNotExistingEntities();

                _logger.LogInfo(_source, "Done.");
            }
            catch (Exception ex)
            {
                // An exception from ProcessGroupUpdating, which has no catch of its own, or from
                // the deletion step lands here. It skips whatever steps remain in the run.
                ExceptionHandler.Handle(_source, ex);
            }
        }

        /// <summary>
        /// A group is compared by id with each site category's IikoId and put into exactly one
        /// list: add or update.
        /// </summary>
        private void FillIikoGroupsForAddOrUpdate(List<Category> siteCategories)
        {
            _logger.LogInfo(_source, "Fill iiko group lists for processing...");

            var iikoProductGroupsWithProducts = IikoProductGroupsHelper.GetGroupsWithProducts();

            foreach (var iikoGroup in iikoProductGroupsWithProducts)
            {
                var groupExists = siteCategories.Find(x => x.IikoId == iikoGroup.Id) != null;
                if (!groupExists)
                {
                    _iikoGroupsToAdd.Add(iikoGroup);
                }
                else
                {
                    _iikoGroupsToUpdate.Add(iikoGroup);
                }
            }
        }

        private void ProcessGroupAdding(IikoGroup groupToAdd, AllEntities siteEntities)
        {
            try
            {
                // The parent is looked up by till id in the snapshot. When nothing matches, a null
                // site parent id goes to CreateCategoryEntity.
                var parentSiteCategoryId = siteEntities.Categories.Find(x => x.IikoId == groupToAdd.ParentId)?.OnSiteId;

                var siteCategory = SiteEntityCreator.CreateCategoryEntity(groupToAdd, parentSiteCategoryId);

                _logger.LogInfo(_source, $"Adding category '{siteCategory.Name}' - '{siteCategory.IikoId}' on site.");

                var addedSiteCategory = _client.AddCategory(siteCategory);

                _logger.LogInfo(_source, $"Category added and assigned id '{addedSiteCategory.OnSiteId}'.");
                // Putting the returned category into the shared snapshot lets later groups in this
                // run find it as a parent.
                siteEntities.Categories.Add(addedSiteCategory);

                // Products are attached to the site id that the add call just assigned.
                foreach (var iikoProduct in groupToAdd.Products)
                {
                    AddOrUpdateProduct(iikoProduct, addedSiteCategory.OnSiteId, siteEntities);
                }
            }
            catch (Exception ex)
            {
                // Product failures are caught inside AddOrUpdateProduct, so this catch mainly sees
                // errors from building or adding the category. Start then moves on to the next
                // group.
                ExceptionHandler.Handle("Unable to add group or its products on site." +
                                       $"\nGroupName = '{groupToAdd.Name}', GroupId = '{groupToAdd.Id}', ParentId = '{groupToAdd.ParentId}'",
                                        ex);
            }
        }

        private void ProcessGroupUpdating(IikoGroup groupToUpdate, AllEntities siteEntities)
        {
            // Every group in the update list matched a site category when the lists were filled. A
            // miss here throws out of this method to Start.
            var existingSiteCategory = siteEntities.Categories.Find(x => x.IikoId == groupToUpdate.Id);
            if (existingSiteCategory == null)
            {
                throw new Exception("In this list shouldn't be null site category...");
            }

            // The name and the parent are compared, so a renamed or moved group is sent again.
            var parentSiteCategoryId = siteEntities.Categories.Find(x => x.IikoId == groupToUpdate.ParentId)?.OnSiteId;
            // For example, a group renamed from A to B under the same parent fails the Name check
            // and causes one UpdateCategory call. An unchanged group sends nothing.
            if (existingSiteCategory.Name != groupToUpdate.Name || existingSiteCategory.SiteParentId != parentSiteCategoryId)
            {
                // The snapshot entity is changed in place, so later lookups in the run see the new
                // name and parent.
                existingSiteCategory.Name = groupToUpdate.Name;
                existingSiteCategory.SiteParentId = parentSiteCategoryId;

                _logger.LogInfo(_source, $"Updating category name '{existingSiteCategory.Name}' - '{existingSiteCategory.IikoId}' on site...");
                _client.UpdateCategory(existingSiteCategory);
                _logger.LogInfo(_source, "Category updated.");
            }

            // Products are processed whether or not the category itself changed.
            foreach (var iikoProduct in groupToUpdate.Products)
            {
                AddOrUpdateProduct(iikoProduct, existingSiteCategory.OnSiteId, siteEntities);
            }
        }

        /// <summary>
        /// Looks up the product by till id among both the site's single products and its variant
        /// products. No match means add. A match whose kind no longer fits the till product is
        /// replaced. Otherwise the product is updated, and only if its values differ.
        /// </summary>
        private void AddOrUpdateProduct(IikoProduct iikoProduct,
                                        int? parentSiteCategoryId,
                                        AllEntities siteEntities)
        {
            try
            {
                var existingSiteSingleProduct = siteEntities.SingleProducts
                                                            .FirstOrDefault(x => x.IikoId == iikoProduct.Id);

                var existingSiteVariantProduct = siteEntities.VariantProducts
                                                             .FirstOrDefault(x => x.IikoId == iikoProduct.Id);


                // Both lookups are kept, since one till id can match a single and a variant site
                // product at once; each match is handled in turn below.
                if (existingSiteSingleProduct == null && existingSiteVariantProduct == null)
                {
                    _productSender.AddProductOnSite(iikoProduct, parentSiteCategoryId);
                }
                else
                {
                    if (existingSiteSingleProduct != null)
                    {
                        if (SiteEntityUpdateHelper.IsSingleProductTypeNeedToUpdate(iikoProduct,
                                                                                   existingSiteSingleProduct))
                        {
                            _logger.LogInfo(_source, $"Replacing single product '{existingSiteSingleProduct.Name} - {existingSiteSingleProduct.OnSiteId}' " +
                                             $"on site because its type changed...");

                            _productSender.ReplaceProduct(iikoProduct, existingSiteSingleProduct, parentSiteCategoryId);

                            _logger.LogInfo(_source, "Product replaced.");
                            // Returning skips the variant branch, since ReplaceProduct has already
                            // added the product anew.
                            return;
                        }
                        else
                        {
                            _productSender.UpdateSingleProduct(iikoProduct,
                                                               existingSiteSingleProduct,
                                                               parentSiteCategoryId);
                        }
                    }

                    if (existingSiteVariantProduct != null)
                    {
                        if (SiteEntityUpdateHelper.IsVariantProductTypeNeedToUpdate(iikoProduct,
                                                                                    existingSiteVariantProduct))
                        {
                            _logger.LogInfo(_source, $"Replacing variant product '{existingSiteVariantProduct.Name} - {existingSiteVariantProduct.OnSiteId}'" +
                                             $" on site because its type changed...");

                            _productSender.ReplaceProduct(iikoProduct, existingSiteVariantProduct, parentSiteCategoryId);

                            _logger.LogInfo(_source, "Product replaced.");
                        }
                        else
                        {
                            _productSender.UpdateVariantProduct(iikoProduct,
                                                                existingSiteVariantProduct,
                                                                parentSiteCategoryId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error for one product is logged with its details and does not stop the other
                // products of the group.
                ExceptionHandler.Handle("Unable to process adding or updating product." +
                                       $"\nProductName = '{iikoProduct.Name}', ProductId = '{iikoProduct.Id}', ParentId = '{parentSiteCategoryId}'",
                                       ex);
            }
        }

        /// <summary>
        /// First every site single or variant product whose IikoId matches no till product is
        /// collected, then every category whose IikoId matches no till group. The deletions follow
        /// in that order, products before categories.
        /// </summary>
        private void ProcessNotExistingEntities()
        {
            _logger.LogInfo(_source, "Checking non-existing entities on Uds site...");

            var siteEntities = _client.GetAllEntities();

            var iikoProductGroups = IikoProductGroupsHelper.GetGroupsWithProducts();

            // The till products are flattened for lookup by id. Any scans this list for each site
            // product, so 500 site products against 1000 till products take up to 500,000
            // comparisons.
            var iikoProducts = iikoProductGroups.SelectMany(x => x.Products).ToList();

            var idsForDelete = new List<int>();

            foreach (var singleProduct in siteEntities.SingleProducts)
            {
                var correspondingIikoProductExists = iikoProducts.Any(x => x.Id == singleProduct.IikoId);

                if (!correspondingIikoProductExists)
                {
                    idsForDelete.Add(singleProduct.OnSiteId);
                }
            }

            foreach (var variantProduct in siteEntities.VariantProducts)
            {
                var correspondingIikoProductExists = iikoProducts.Any(x => x.Id == variantProduct.IikoId);

                if (!correspondingIikoProductExists)
                {
                    idsForDelete.Add(variantProduct.OnSiteId);
                }
            }

            foreach (var category in siteEntities.Categories)
            {
                var correspondingIikoGroupExists = iikoProductGroups.Any(x => x.Id == category.IikoId);

                if (!correspondingIikoGroupExists)
                {
                    idsForDelete.Add(category.OnSiteId);
                }
            }

            if (idsForDelete.Count > 0)
            {
                _logger.LogInfo(_source, "Deleting obsolete entities on site...");
                foreach (var idForDelete in idsForDelete)
                {
                    _logger.LogInfo(_source, $"Deleting entity with id '{idForDelete}' on site...");

                    // Each id is deleted by a separate call. An exception here ends the loop and
                    // is handled in Start.
                    _client.DeleteEntity(idForDelete);

                    _logger.LogInfo(_source, "Entity deleted.");
                }
            }
            else
            {
                _logger.LogInfo(_source, "No obsolete entities on site to delete.");
            }
        }
    }
}
