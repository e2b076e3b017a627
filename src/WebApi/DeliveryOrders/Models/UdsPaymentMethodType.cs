/*
 * The four payment method types, named in upper case with underscores.
 */
namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    public enum UdsPaymentMethodType
    {
        CLOUD_PAYMENTS,
        CUSTOM,
        CASH,
        MANUAL
    }
}
