/*
 * A till product group read for sending, with its optional parent group and the products it holds.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Models
{
    public class IikoGroup
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid? ParentId { get; set; }

        public List<IikoProduct> Products { get; set; }
    }
}
