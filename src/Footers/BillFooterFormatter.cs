/*
 * Turns a text template into a "doc" element with one "center" element per line, filling
 * placeholders from BonusData and OrderData.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;

namespace LormeDor.Plugin.Front.UDS.Footers
{
    public static class BillFooterFormatter
    {
        public static XElement GetFooter(string template, BonusData bonusData, OrderData orderData)
        {
            // Splits only on '\n', so a CRLF template keeps '\r' at line ends; empty lines become
            // empty elements.
            string[] lines = template.Split(new[] { '\n' });
            var elements = new List<XElement>();
            foreach (string line in lines)
            {
                elements.Add(GetLine(line, bonusData, orderData));
            }

            var footer = new XElement("doc");
            footer.Add(elements);

            return footer;
        }

        /// <summary>
        /// At most one placeholder kind is replaced per line, checked in the order shown. A line
        /// "[balance] [amountToBePaid]" gets only the balance filled in. Numbers use the current
        /// culture's ToString.
        /// </summary>
        private static XElement GetLine(string sourceText, BonusData bonusData, OrderData orderData)
        {
			const string clientNameKeyWord = "[clientName]";
			if (sourceText.Contains(clientNameKeyWord))
			{
				return CreateElement(sourceText.Replace(clientNameKeyWord, bonusData.ClientName));
			}

			const string balanceKeyWord = "[balance]";
			if (sourceText.Contains(balanceKeyWord))
			{
				return CreateElement(sourceText.Replace(balanceKeyWord, bonusData.Balance.ToString()));
			}

			const string availablePointsToWriteOffKeyWord = "[availablePointsToWriteOff]";
			if (sourceText.Contains(availablePointsToWriteOffKeyWord))
			{
				return CreateElement(sourceText.Replace(availablePointsToWriteOffKeyWord, bonusData.AvailablePointsToWriteOff.ToString()));
			}
			
			const string amountToBePaidKeyWord = "[amountToBePaid]";
			if (sourceText.Contains(amountToBePaidKeyWord))
			{
			    // For example, InitialResultSum 1000 and Total 250 give 750.
			    decimal amountToBePaid = BonusSystemService.BonusSystem.GetAmountToBePaid(orderData, bonusData);
				return CreateElement(sourceText.Replace(amountToBePaidKeyWord, amountToBePaid.ToString()));
			}

			return CreateElement(sourceText);
		}

		private static XElement CreateElement(string text)
		{
			return new XElement("center", text);
		}
	}
}
