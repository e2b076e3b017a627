/*
 * Trims leading and trailing white space from a name; a null text throws NullReferenceException.
 */
using System;

namespace LormeDor.Plugin.Front.UDS.NomenclatureSendingService.Helpers
{
    static public class TextHelper
    {
        public static string Trim(string text)
        {
            return text.Trim();
        }
    }
}
