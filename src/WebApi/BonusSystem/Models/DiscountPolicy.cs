/*
 * The two discount policy values, named in upper case with underscores.
 */
namespace LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models
{
    public enum DiscountPolicy
    {
        APPLY_DISCOUNT,
        CHARGE_SCORES,
    }
}
