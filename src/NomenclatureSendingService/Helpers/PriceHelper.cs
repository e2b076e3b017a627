/*
 * Checks that a price is positive and limits its precision before sending. The price is passed to
 * MathHelper.Truncate with two decimals, or first divided by a unit coefficient and then passed
 * with five decimals. A zero or negative price returns false with the out value 0.
 */
using LormeDor.Plugin.Front.UDS.Helpers;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Helpers
{
    static public class PriceHelper
    {
        public static bool TryGetPrice(decimal priceToCheck, out decimal roundedPrice)
        {
            roundedPrice = default(decimal);
            if (priceToCheck <= 0)
            {
                return false;
            }
            roundedPrice = MathHelper.Truncate(priceToCheck, 2);
            return true;
        }

        public static bool TryGetPriceWithWeightCoefficient(decimal sourcePrice, int gramMililitreCoefficient, out decimal roundedPrice)
        {
            roundedPrice = default(decimal);
            if (sourcePrice <= 0)
            {
                return false;
            }
            // The caller passes 1000, e.g. 250 per kilogram becomes 0.25 per gram. A zero
            // coefficient would throw DivideByZeroException, but only once the price has passed
            // the positive check.
            decimal pricePerGramOrMillilitre = sourcePrice / gramMililitreCoefficient;
            roundedPrice = MathHelper.Truncate(pricePerGramOrMillilitre, 5);
            return true;
        }
    }
}
