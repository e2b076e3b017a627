/*
 * Locates the footer templates in a Footers folder next to the plugin assembly.
 */
using System.IO;
using System.Reflection;

namespace LormeDor.Plugin.Front.UDS.Footers
{
    public static class FooterLocation
    {
        #region [ Class Fields ]

        private const string _templateFolder = @"Footers";

        #endregion [ Class Fields ]

        #region [ Methods ]

        public static string GetBillTemplatePath()
        {
            // The folder and file are joined with a backslash, which assumes Windows paths.
            return Path.Combine(GetAssemblyFolder(), $"{_templateFolder}\\BillFooter.txt");
        }

        public static string GetCheckTemplatePath()
        {
            return Path.Combine(GetAssemblyFolder(), $"{_templateFolder}\\CheckFooter.txt");
        }

        private static string GetAssemblyFolder()
        {
            // Uses the directory of the assembly file this code runs from.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        #endregion [ Methods ]
    }
}
