/*
 * The seven measurement units, from piece through kilogram, named in upper case.
 */
namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    public enum Measurement
    {
        PIECE,
        CENTIMETRE,
        METRE,
        MILLILITRE,
        LITRE,
        GRAM,
        KILOGRAM
    }
}
