/*
 * Maps the imageId and url fields of an image upload result; being internal, it is visible only
 * inside this assembly.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    /// <summary>
    /// Данные об загруженном изображении
    /// </summary>
    internal class ImageUploadData
    {
        [JsonProperty("imageId")]
        public string ImageId { get; set; }

        [JsonProperty("url")]
        public string ImageUrl { get; set; }
    }
}
