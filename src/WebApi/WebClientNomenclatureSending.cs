/*
 * Client for the UDS goods endpoint, built on the shared WebUdsBase. GetAllEntities reads the
 * whole remote catalogue by walking the category tree level by level, page by page. The add,
 * update and delete methods send one entity each and log only after a success. Add failures are
 * first checked for known service messages, which become UserDefinedException with a text for the
 * user; any other failure becomes a WebException. An image is uploaded in two steps: the service
 * supplies an upload URL, and WebClientImageHosting PUTs the bytes there.
 */
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LormeDor.Plugin.Front.UDS.Exceptions;
using LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending;
using LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models;

namespace LormeDor.Plugin.Front.UDS.WebApi
{
    public class WebClientNomenclatureSending
    {
        private static WebClientNomenclatureSending _instance;
        private readonly WebUdsBase _udsWebClient;
        private readonly ProductEntityDeserializer _deserializer;
        private readonly string _source = "NomenclatureSendingWebClient";
        private readonly string _goodsEnpoint = "goods";
        /// <summary>
        /// Used both as the max query value and as the stop test for paging, so changing it keeps
        /// the two in step.
        /// </summary>
        private readonly int _goodsPageSize = 50;

        public static WebClientNomenclatureSending Current => _instance ?? (_instance = new WebClientNomenclatureSending());

        private WebClientNomenclatureSending()
        {
            _udsWebClient = WebUdsBase.Current;
            _deserializer = new ProductEntityDeserializer();
        }

        /// <summary>
        /// Breadth-first walk of the category tree: the root call returns the top level, and each
        /// dequeued category is queried for its children and products, a page at a time.
        /// </summary>
        public AllEntities GetAllEntities()
        {
            // The root request carries no node, max or offset, so the top level comes from a
            // single unpaged call.
            var responseContent = GetEntitiesByParentId();
            var categories = new Queue<Category>(_deserializer.GetCategories(responseContent));
            var allCategories = new List<Category>();
            var allSingleProducts = new List<SingleProduct>(); ;
            var allVariantProducts = new List<VariantProduct>(); 

            while (categories.Count > 0)
            {
                var dequeuedCategory = categories.Dequeue();
                allCategories.Add(dequeuedCategory);
                // Child requests ask for a page of entries per node; a full page is followed by the
                // next one.
                var offset = 0;
                do
                {
                    responseContent = GetEntitiesByParentId(dequeuedCategory.OnSiteId, offset);

                    // Subcategories found on any page join the queue, so the walk reaches deeper
                    // levels after the current level is done.
                    foreach (var category in _deserializer.GetCategories(responseContent, dequeuedCategory.OnSiteId))
                    {
                        categories.Enqueue(category);
                    }

                    var singleProducts = _deserializer.GetSingleProducts(responseContent, dequeuedCategory.OnSiteId);
                    allSingleProducts.AddRange(singleProducts);

                    var variantProducts = _deserializer.GetVariantProducts(responseContent, dequeuedCategory.OnSiteId);
                    allVariantProducts.AddRange(variantProducts);
                    offset += _goodsPageSize;
                }
                while (((JArray)JObject.Parse(responseContent)["rows"]).Count == _goodsPageSize);
            }

            return new AllEntities
            {
                Categories = allCategories,
                SingleProducts = allSingleProducts,
                VariantProducts = allVariantProducts
            };
        }

        public Category AddCategory(Category category)
        {
            var bodyContentString = JsonConvert.SerializeObject(category);
            var responseMessage = _udsWebClient.PostRequest(_goodsEnpoint, bodyContentString);

            if (!responseMessage.IsSuccessStatusCode)
            {
                // Known service errors are turned into user messages before the generic
                // WebException. The helper returns normally when no known text matches.
                ThrowUserExceptionIfKnownError(responseMessage);
                WebClientHelper.ThrowWebException("Unable to add category on UDS site.", responseMessage, bodyContentString);
            }

            var responseContent = responseMessage.Content.ReadAsStringAsync().Result;
            _udsWebClient.LogRequestInfo(_source, bodyContentString, responseMessage);
            var jsonObject = JObject.Parse(responseContent);
            // The new site id is read from the response's "id" field and written into the passed
            // category, so the returned object is the same instance, now carrying OnSiteId.
            var entityId = jsonObject.SelectToken("id")!.Value<int>();
            category.OnSiteId = entityId;

            return category;
        }

        public void UpdateCategory(Category category)
        {
            var bodyContentString = JsonConvert.SerializeObject(category);
            // Updates PUT to goods/{OnSiteId}, so the entity must already carry the id the site
            // assigned to it.
            var responseMessage = _udsWebClient.PutRequest($"{_goodsEnpoint}/{category.OnSiteId}", bodyContentString);

            if (!responseMessage.IsSuccessStatusCode)
            {
                WebClientHelper.ThrowWebException("Unable to update category on UDS site.", responseMessage, bodyContentString);
            }

            _udsWebClient.LogRequestInfo(_source, bodyContentString, responseMessage);
        }

        public void AddSingleProduct(SingleProduct product)
        {
            var bodyContentString = JsonConvert.SerializeObject(product);
            var responseMessage = _udsWebClient.PostRequest(_goodsEnpoint, bodyContentString);

            if (!responseMessage.IsSuccessStatusCode)
            {
                ThrowUserExceptionIfKnownError(responseMessage);
                WebClientHelper.ThrowWebException("Unable to add single product on UDS site.", responseMessage, bodyContentString);
            }

            _udsWebClient.LogRequestInfo(_source, bodyContentString, responseMessage);
        }

        public void AddVariantProduct(VariantProduct product)
        {
            var bodyContentString = JsonConvert.SerializeObject(product);
            var responseMessage = _udsWebClient.PostRequest(_goodsEnpoint, bodyContentString);

            if (!responseMessage.IsSuccessStatusCode)
            {
                ThrowUserExceptionIfKnownError(responseMessage);
                WebClientHelper.ThrowWebException("Unable to add variant product on UDS site.", responseMessage, bodyContentString);
            }

            _udsWebClient.LogRequestInfo(_source, bodyContentString, responseMessage);
        }

        public void UpdateSingleProduct(SingleProduct product)
        {
            var bodyContentString = JsonConvert.SerializeObject(product);
            var responseMessage = _udsWebClient.PutRequest($"{_goodsEnpoint}/{product.OnSiteId}", bodyContentString);

            if (!responseMessage.IsSuccessStatusCode)
            {
                WebClientHelper.ThrowWebException("Unable to update single product on UDS site.", responseMessage, bodyContentString);
            }

            _udsWebClient.LogRequestInfo(_source, bodyContentString, responseMessage);
        }

        public void UpdateVariantProduct(VariantProduct product)
        {
            var bodyContentString = JsonConvert.SerializeObject(product);
            var responseMessage = _udsWebClient.PutRequest($"{_goodsEnpoint}/{product.OnSiteId}", bodyContentString);

            if (!responseMessage.IsSuccessStatusCode)
            {
                WebClientHelper.ThrowWebException("Unable to update variant product on UDS site.", responseMessage, bodyContentString);
            }

            _udsWebClient.LogRequestInfo(_source, bodyContentString, responseMessage);
        }

        public string UploadImage(byte[] image)
        {
            // First step of the upload: the service is asked for an upload URL for a JPEG. The
            // returned ImageId is what callers keep, while the ImageUrl is used only for the PUT.
            var responseMessage = _udsWebClient.PostRequest("image-upload-url", "{\"contentType\": \"image/jpeg\"}");

            if (!responseMessage.IsSuccessStatusCode)
            {
                WebClientHelper.ThrowWebException("Unable to get url for uploading image.", responseMessage, string.Empty);
            }

            var imageUploadData = JsonConvert.DeserializeObject<ImageUploadData>(responseMessage.Content.ReadAsStringAsync().Result)!;
            WebClientImageHosting.Current.UploadImage(imageUploadData.ImageUrl, image);

            return imageUploadData.ImageId;
        }

        public void DeleteEntity(int id)
        {
            var responseMessage = _udsWebClient.DeleteRequest($"{_goodsEnpoint}/{id}");

            if (!responseMessage.IsSuccessStatusCode)
            {
                WebClientHelper.ThrowWebException("Unable to delete entity on UDS site.", responseMessage, $"entityId: {id}");
            }

            // The log gets an empty body, because a delete sends only the id in the path.
            _udsWebClient.LogRequestInfo(_source, string.Empty, responseMessage);
        }

        /// <summary>
        /// A null parent gives the root listing; any parent id adds the node filter and paging
        /// parameters. The raw JSON string is returned for the deserializer to parse.
        /// </summary>
        private string GetEntitiesByParentId(int? parentEntityId = null, int offset = 0)
        {
            HttpResponseMessage responseMessage;

            if (!parentEntityId.HasValue)
            {
                responseMessage = _udsWebClient.GetRequest($"{_goodsEnpoint}");
            }
            else
            {
                responseMessage = _udsWebClient.GetRequest($"{_goodsEnpoint}?nodeId={parentEntityId}&max={_goodsPageSize}&offset={offset}");
            }

            if (!responseMessage.IsSuccessStatusCode)
            {
                WebClientHelper.ThrowWebException("Unable to get entities from UDS site.", responseMessage, string.Empty);
            }

            return responseMessage.Content.ReadAsStringAsync().Result;
        }

        private void ThrowUserExceptionIfKnownError(HttpResponseMessage responseMessage)
        {
            // The body is read as text and matched by substring, so only these exact English
            // phrases in the service's reply are recognized.
            var responseString = responseMessage.Content.ReadAsStringAsync().Result;

            if (responseString.Contains("Maximum number of subcategories exceeded"))
            {
                // Subcategory limit: the user message says the site allows categories nested at
                // most two levels deep.
                throw new UserDefinedException("Не удалось добавить категорию. Допустимая глубина вложенности категорий на сайте - 2 уровня.");
            }

            if (responseString.Contains("Quantity limit exceeded"))
            {
                throw new UserDefinedException("Не удалось добавить продукт на сайт. Максимальное количество, которое можно загрузить, превышено.");
            }

            if (responseString.Contains("Field value must be unique"))
            {
                // Uniqueness clash: the user message says the group was likely deleted on the site
                // without its products, and that the products will be added to the group again.
                throw new UserDefinedException($"Скорее всего на сайте удалили группу без удаления продуктов. Продукты будут снова добавлены в группу.");
            }
        }
    }
}
