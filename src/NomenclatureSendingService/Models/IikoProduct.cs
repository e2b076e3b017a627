/*
 * Till product data copied for sending to the site, with its parent group id and a stock flag.
 */
using System;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Models
{
    public class IikoProduct
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public Guid ParentId { get; set; }

        public string MeasurementDescription { get; set; }

        public bool OutOfStock { get; set; }
    }
}
