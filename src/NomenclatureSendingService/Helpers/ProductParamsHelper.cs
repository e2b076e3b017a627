/*
 * Turns a product's foreign-description text into the price, measurement type, minimum quantity
 * and increment sent to the site. GetParams reads the "measurement:", "minQuantity:" and
 * "increment:" keys from that text with regexes and takes the base price from the product in the
 * front API. It returns null when the price is not positive, or when parsing or validation throws
 * a UserDefinedException, which is passed to ExceptionHandler. Pieces, grams and millilitres keep
 * the price unchanged. Other measurements given both quantities are scaled to per-gram or
 * per-millilitre values by a coefficient of 1000.
 */
using LormeDor.Plugin.Front.UDS.Exceptions;
using LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Models;
using LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models;
using Resto.Front.Api;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Helpers
{
    static public class ProductParamsHelper
    {
        private const string _source = nameof(ProductParamsHelper);
        /// <summary>
        /// Converts kilograms to grams and litres to millilitres for both quantities and price.
        /// </summary>
        private const int _gramMililitreCoefficient = 1000;

        public static SingleEntityParams GetParams(IikoProduct product)
        {
            SingleEntityParams productParams = new SingleEntityParams();
            // A null description throws here, outside the try, so the exception reaches the caller
            // instead of returning null.
            string measurementDescription = product.MeasurementDescription.Trim();
            try
            {
                Measurement measurement = GetMeasurement(product, measurementDescription);
                // The same base product price is used for every measurement type.
                decimal sourcePrice = PluginContext.Operations.GetProductById(product.Id).Price;

                // Piece products skip quantity parsing, so minQuantity and increment in their
                // description are ignored; a description without a measurement key also ends up
                // here.
                if (measurement == Measurement.PIECE)
                {
                    if (PriceHelper.TryGetPrice(sourcePrice, out var piecePrice))
                    {
                        productParams.Price = piecePrice;
                        productParams.MeasurementType = measurement;
                        return productParams;
                    }
                    return null;
                }
                // Captures digits with an optional '.' or ',' and more digits, e.g. "minQuantity:
                // 0,5" captures "0,5".
                string numberPattern = @"\s*(\d+[.,]?\d*)\s*";
                string minQuantityPattern = @"minQuantity:" + numberPattern;
                decimal? sourceMinQuantity = GetWeightNumericalValue(measurementDescription, minQuantityPattern);
                string incrementPattern = @"increment:" + numberPattern;
                decimal? sourceIncrement = GetWeightNumericalValue(measurementDescription, incrementPattern);
                productParams = GetMeasurementParamsMappedByMeasureType(
                    product,
                    measurement,
                    sourceMinQuantity,
                    sourceIncrement,
                    sourcePrice,
                    _gramMililitreCoefficient);

                return productParams;
            }
            catch(UserDefinedException ex)
            {
                ExceptionHandler.Handle(_source, ex);
                return null;
            }
        }

        /// <summary>
        /// An empty description gives PIECE, as does text without a measurement key, which is
        /// logged. A key whose value is not an enum name throws UserDefinedException, which
        /// GetParams turns into null.
        /// </summary>
        private static Measurement GetMeasurement(IikoProduct product, string measurementDescription)
        {
            if (String.IsNullOrEmpty(measurementDescription))
            {
                return Measurement.PIECE;
            }
            // The key is matched case-insensitively and only the first occurrence is used; an
            // empty value after the key still counts as a match.
            var measurementMatch = Regex.Match(measurementDescription, @"measurement:\s*(\w*)\s*", RegexOptions.IgnoreCase);
            Measurement measurement;

            if (measurementMatch.Success)
            {
                try
                {
                    // Parsing ignores case, so "kilogram" and "KILOGRAM" give the same value.
                    measurement = (Measurement)Enum.Parse(typeof(Measurement), measurementMatch.Groups[1].Value, true);
                }
                catch
                {
                    // The bare catch turns any parse failure into UserDefinedException, so
                    // GetParams returns null instead of failing.
                    throw new UserDefinedException($"Unable to convert '{measurementMatch.Groups[1].Value}' in '{product.Name}'. Check foreign description of product in Iiko Office.");
                }
            }
            else
            {
                PluginLogger.Current.LogError(_source,
                    $"Unable to parse measurement type from iiko foreign description '{measurementDescription}' in '{product.Name}' for site. Default type will be 'Piece'.");
                return Measurement.PIECE;
            }

            return measurement;
        }

        private static decimal? GetWeightNumericalValue(string measurementDescription, string regexPattern)
        {
            var measurementMatch = Regex.Match(measurementDescription, regexPattern, RegexOptions.IgnoreCase);
            if (measurementMatch.Success)
            {
                // The comma is replaced before an invariant-culture parse, so "0,5" and "0.5" both
                // give 0.5; a key that is absent gives null.
                var value = decimal.Parse(measurementMatch.Groups[1].Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                return value;
            }
            return null;
        }

        private static SingleEntityParams GetMeasurementParamsMappedByMeasureType(
            IikoProduct product,
            Measurement sourceMeasurement,
            decimal? sourceMinQuantity,
            decimal? sourceIncrement,
            decimal sourcePrice,
            int gramMililitreCoefficient
        )
        {
            SingleEntityParams productParams = new SingleEntityParams();

            switch (sourceMeasurement)
            {
                // Grams and millilitres go to the shared tail below, so any minQuantity or
                // increment in their description is not sent.
                case Measurement.MILLILITRE:
                case Measurement.GRAM:
                    break;
                default:
                    // If either quantity is missing, the product falls to the shared tail and
                    // keeps its source type, e.g. KILOGRAM, with the unscaled price.
                    if (!(sourceMinQuantity.HasValue && sourceIncrement.HasValue))
                    {
                        break;
                    }
                    // Validation runs before any value is set, and it throws out of this method.
                    CheckIfFractionalProductParamsValid(product, sourceMinQuantity.Value, sourceIncrement.Value, sourcePrice);
                    // Example: KILOGRAM with minQuantity 0.5, increment 0.1 and price 250 gives
                    // MinQuantity 500, Increment 100, Price 0.25 and type GRAM.
                    productParams.MinQuantity = sourceMinQuantity * gramMililitreCoefficient;
                    productParams.Increment = sourceIncrement * gramMililitreCoefficient;
                    if (PriceHelper.TryGetPriceWithWeightCoefficient(sourcePrice, gramMililitreCoefficient, out var pricePerGramOrMillilitre))
                    {
                        productParams.Price = pricePerGramOrMillilitre;
                    }
                    else
                    {
                        return null;
                    }

                    if (sourceMeasurement == Measurement.LITRE)
                    {
                        productParams.MeasurementType = Measurement.MILLILITRE;
                    }
                    else if (sourceMeasurement == Measurement.KILOGRAM)
                    {
                        productParams.MeasurementType = Measurement.GRAM;
                    }
                    else
                    {
                        // Any other measurement keeps its own type, while its quantities and price
                        // are still scaled by the coefficient.
                        productParams.MeasurementType = sourceMeasurement;
                    }
                    return productParams;
            }
            // Shared tail: unscaled price, no quantities, and the source measurement type.
            productParams.MeasurementType = sourceMeasurement;
            if (PriceHelper.TryGetPrice(sourcePrice, out var gramMillilitrePrice))
            {
                productParams.Price = gramMillilitrePrice;
                return productParams;
            }
            return null;
        }

        /// <summary>
        /// The minimum quantity must be a whole number of increments, e.g. 0.5 with step 0.1 passes
        /// and 0.5 with step 0.2 throws, as does a zero increment. Prices below 10 are refused.
        /// </summary>
        private static void CheckIfFractionalProductParamsValid(IikoProduct product, decimal minQuantity, decimal increment, decimal price)
        {
            if (increment == 0 || (minQuantity % increment) > 0)
            {
                throw new UserDefinedException($"MinQuantity must be multiply increment in '{product.Name}'.");
            }
            // The limit is compared with the source price, before any division by the coefficient.
            var minimumPrice = 10;
            if (price < minimumPrice)
            {
                throw new UserDefinedException($"Price of '{product.Name}' in description is lower than minimum price '{minimumPrice}'.");
            }
        }
    }
}
