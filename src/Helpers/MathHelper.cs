using System;

namespace LormeDor.Plugin.Front.UDS.Helpers
{
    public static class MathHelper
    {
        /// <summary>
        /// Cuts toward zero: with 2 digits, -1.239 gives -1.23. The scaling factor is an int, so
        /// more than 9 digits overflows it.
        /// </summary>
        public static decimal Truncate(decimal number, int decimalDigits)
        {
            var n = 1;

            for (var i = 1; i <= decimalDigits; i++)
            {
                n *= 10;
            }
            
            return Math.Truncate(number * n) / n;
        }   
    }
}
