// Stand-in of the terminal's dialogs and popups: each is shown as text, and a dialog takes its
// answer from the next input line (FrontHost: standard input; tests: a queue).
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Terminal
{
	public class ScriptedViewManager : IViewManager
	{
		private readonly Func<string> _nextLine;
		private readonly Action<string> _show;

		public ScriptedViewManager(Func<string> nextLine, Action<string> show)
		{
			_nextLine = nextLine;
			_show = show;
		}

		public void ShowOkPopup(string title, string message) => _show($"[{title}] {message}");

		public void ShowErrorPopup(string message) => _show($"[Ошибка] {message}");

		/// <summary>The answer is the item's number from 0 or its text; anything else closes the chooser (-1).</summary>
		public int ShowChooserPopup(string title, List<string> items)
		{
			_show($"[{title}] {string.Join(" | ", items.ConvertAll(i => $"{items.IndexOf(i)}: {i}"))}");
			var answer = (_nextLine() ?? "").Trim();
			return int.TryParse(answer, out var index) && index >= 0 && index < items.Count ? index : items.IndexOf(answer);
		}

		/// <summary>
		/// The answer is "phone N", "code TEXT" (a number or a scanned QR text), "card TRACK2" or
		/// "barcode TEXT"; an empty line cancels the dialog.
		/// </summary>
		public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings)
		{
			_show($"[{title}] {settings.TabTitlePhone} (phone N) / {settings.TabTitleNumericString} (code X)"
				+ (settings.EnableCardSlider ? " / card X" : "") + (settings.EnableBarcode ? $" / {settings.TabTitleBarcode} (barcode X)" : ""));
			var answer = (_nextLine() ?? "").Trim();
			var space = answer.IndexOf(' ');
			var kind = space < 0 ? answer : answer.Substring(0, space);
			var value = space < 0 ? "" : answer.Substring(space + 1).Trim();
			switch (kind)
			{
				case "phone" when settings.EnablePhone: return new PhoneInputDialogResult(value);
				case "code" when settings.EnableNumericString:
					return long.TryParse(value, out var number) ? new NumberInputDialogResult(number) : (IInputDialogResult)new StringInputDialogResult(value);
				case "card" when settings.EnableCardSlider: return new CardInputDialogResult(value);
				case "barcode" when settings.EnableBarcode: return new BarcodeInputDialogResult(value);
				default: return null;
			}
		}
	}
}
