/*
 * The two ways a client can be searched for: by code or by phone number.
 */
namespace LormeDor.Plugin.Front.UDS.BonusSystemService.Models
{
    public enum ClientSearch
    {
        ByCode,
        ByPhoneNumber,
    }
}
