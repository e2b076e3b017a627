/*
 * Carries a measurement type, a price, and an optional minimum quantity and increment for one
 * single entity.
 */
using LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Models
{
    public class SingleEntityParams
    {
        public Measurement MeasurementType { get; set; }

        public decimal? MinQuantity { get; set; }

        public decimal? Increment { get; set; }

        public decimal Price { get; set; }
    }
}
