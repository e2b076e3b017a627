/*
 * Key names under which an order's external data stores its OrderData and its BonusData.
 */
namespace LormeDor.Plugin.Front.UDS.BonusSystemService
{
    public static class OrderDataCache
    {
        public static readonly string OrdersDataCacheKey = @"OrdersDataCache";
    }

    public static class OrderBonusesCache
    {
        public static readonly string ExternalDataOrdersBonusCache = @"OrdersBonusCache";
    }
}
