/*
 * The two delivery order types: delivery and pickup, named in upper case.
 */
namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    public enum UdsDeliveryOrderType
    {
        DELIVERY,
        PICKUP,
    }
}
