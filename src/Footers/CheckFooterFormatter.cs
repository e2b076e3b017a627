using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Text;
using System.Text.RegularExpressions;

using WebApiModels = LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models;

namespace LormeDor.Plugin.Front.UDS.Footers
{
    /// <summary>
    /// Builds the voucher receipt footer and fills in the points, code, QR code and expiry hours.
    /// </summary>
    public static class CheckFooterFormatter
    {

        /// <summary>
        /// Like the bill footer, each template line becomes one element.
        /// </summary>
        public static XElement GetFooter(string template, decimal points, string code, string qrCodeNumber, System.TimeSpan qrExpires)
        {
            string[] lines = template.Split(new[] { '\n' });
            var elements = new List<XElement>();
            foreach (string line in lines)
            {
                elements.Add(GetLine(line, points, code, qrCodeNumber, qrExpires));
            }

            var footer = new XElement("doc");
            footer.Add(elements);

            return footer;
        }
        private static XElement GetLine(string sourceText, decimal points, string code, string qrCodeNumber, System.TimeSpan qrExpires)
        {
			const string qrCodeKeyWord = "[qrCode]";
			const string pointsKeyWord = "[points]";
			const string pointBonusCaseMappingPattern = @"\[pointBonusCaseMapping:((?:[а-яА-я]+,*)*)\]";
			const string codeKeyWord = "[code]";
			const string hoursKeyWord = "[hours]";

			// A line containing [qrCode] becomes only the QR element; any other text on that line
			// is dropped.
			if (sourceText.Contains(qrCodeKeyWord))
			{
				return new XElement("qrcode", qrCodeNumber);
			}

			var alteredText = new StringBuilder().Append(sourceText);

			alteredText.Replace(pointsKeyWord, points.ToString());

			// we need the word form that matches the grammar of the current number of points
			// the first form is used for numbers ending in 1
			// the second form is used for numbers ending in 2, 3 or 4
			// the third form is used for 0, numbers ending in 5 to 9 and numbers ending in 11 to 14
			Match match = Regex.Match(sourceText, pointBonusCaseMappingPattern);
			if (match.Success) { // if pattern is in the text
				// The mapping must list at least three comma-separated forms, or indexing throws.
				string[] wordForms = match.Groups[1].Value.Split(',');
				// For example, 21 picks form 1, 23 picks form 2, 12 and 25 pick form 3, and 0
				// picks form 3.
				decimal pointsModTen = points % 10;
				decimal pointsModHundred = points % 100;
				string newWord;
				if (pointsModHundred >= 11 && pointsModHundred <= 14) {
					newWord = wordForms[2];
				} else if (pointsModTen <= 2) {
					if (pointsModTen == 1) {
						newWord = wordForms[0];
					} else if (pointsModTen == 2) {
						newWord = wordForms[1];
					} else {
						newWord = wordForms[2];
					}
				} else if (pointsModTen == 3 || pointsModTen == 4) {
					newWord = wordForms[1];
				} else {
					newWord = wordForms[2];
				}
				alteredText = alteredText.Replace(match.Value, newWord);
			}

			alteredText.Replace(codeKeyWord, code);

			// The whole hours left are used: 1 day 3 hours prints 27, and an expired voucher
			// gives a negative value.
			alteredText.Replace(hoursKeyWord, ((int)qrExpires.TotalHours).ToString());

			return new XElement("center", alteredText.ToString());
        }
    }
}
