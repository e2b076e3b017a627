/*
 * Checks the text the plugin prints on guest bills and cash cheques. A bill of an order with a UDS
 * guest carries a footer with the guest's name, balance, points available and sum to pay. A cash
 * cheque of an order without a guest carries a voucher with a code, a QR line and a validity
 * period, except under the APPLY_DISCOUNT policy, with another terminal discount, or for a
 * delivery. Tests build orders with the shared PluginTest helpers and read the last printed text.
 * The last test calls CheckFooterFormatter.GetFooter directly.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LormeDor.Plugin.Front.UDS.Footers;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Terminal;
using Xunit;

namespace LormeDor.Plugin.Front.UDS.Tests
{
	/// <summary>The bill footer of a UDS guest and the voucher on the cash cheque.</summary>
	public class FooterTests : PluginTest
	{
		public FooterTests(PluginFixture host) : base(host) { }

		private string LastCheque()
		{
			lock (T.Cheques) return T.Cheques.Last();
		}

		/// <summary>The terminal's rounding in the guest's favour, here of nothing.</summary>
		private Order WithZeroRounding(Order order)
		{
			// A rounding discount of 0 changes no sums. The tests below show that it still prints
			// the voucher, while a manager discount stops it.
			T.AddFlexibleSumDiscount(0, T.GetDiscountTypes().Single(d => d.Name == "Округление в пользу гостя"), order, T.AuthenticateByPin("1111"));
			return order;
		}

		private string CloseWithCash(Order order)
		{
			// The cheque printed on closing is the last entry in the terminal's cheque list.
			PayRestAndClose(order);
			return LastCheque();
		}

		[Fact]
		public void BillOfAUdsGuest_HasTheFooterWithTheGuestsFigures()
		{
			var order = NewOrder(("Борщ", 2));
			PayByUds(order, "code 123456");
			ChooseInBalanceWindow(order, "123456", 100);
			// The balance is read after the points are chosen, so the footer is compared with the
			// guest's current figure.
			var balance = Guest("+79161234567").Points;

			Assert.True(T.PrintBill(order));
			var bill = LastCheque();
			Assert.Contains("Гость UDS: Мария Иванова", bill);
			// The footer writes the balance with a dot, so it is parsed with the invariant
			// culture.
			Assert.Equal(balance, decimal.Parse(Regex.Match(bill, @"Баланс: ([\d.]+) баллов").Groups[1].Value, CultureInfo.InvariantCulture));
			// 250 is half of the 500 order total, which matches a 50 per cent cap on paying with
			// points.
			Assert.Matches(@"Доступно к списанию: 250(\.0+)? баллов", bill);
			// 500 less the 100 points chosen leaves 400 to pay.
			Assert.Matches(@"К оплате: 400(\.0+)?\n", bill);

			// No guest is looked up for this order, so its bill gets no footer.
			var plain = NewOrder(("Борщ", 1));
			Assert.True(T.PrintBill(plain));
			Assert.DoesNotContain("Гость UDS", LastCheque());
		}

		[Fact]
		public void CashChequeOfACommonOrderWithoutGuest_HasTheVoucher()
		{
			var cheque = CloseWithCash(WithZeroRounding(NewOrder(("Борщ", 2))));
			// 25.0 points is 5 per cent of the 500 total.
			Assert.Contains("и получите 25.0 баллов", cheque);
			Assert.Matches(@"Код: V\d{10}", cheque);
			Assert.Matches(@"\[QR: uds://qr/V\d{10}\]", cheque);
			// Either 23 or 24 hours is accepted here.
			Assert.Matches(@"Код действует 2[34] ч\.", cheque);
		}

		[Fact]
		public void Voucher_IsNotPrinted_UnderApplyDiscount_WithAnIikoDiscount_OrForADelivery()
		{
			// The policy is changed on the shared server state and set back in finally, so later
			// tests still see CHARGE_SCORES.
			Host.Uds.State.Company.BaseDiscountPolicy = "APPLY_DISCOUNT";
			try
			{
				Assert.DoesNotContain("получите", CloseWithCash(NewOrder(("Борщ", 2))));
			}
			finally
			{
				Host.Uds.State.Company.BaseDiscountPolicy = "CHARGE_SCORES";
			}

			var discounted = WithZeroRounding(NewOrder(("Борщ", 2)));
			T.AddFlexibleSumDiscount(10, T.GetDiscountTypes().Single(d => d.Name == "Скидка менеджера"), discounted, T.AuthenticateByPin("1111"));
			Assert.DoesNotContain("получите", CloseWithCash(discounted));

			var delivery = T.OpenOrder(OrderServiceTypes.DeliveryByCourier, "+79160000060");
			T.AddItem(delivery, T.FindProduct("Борщ"), 2);
			Assert.DoesNotContain("получите", CloseWithCash(delivery));
		}

		[Fact]
		public void CheckFooter_WordFormsFollowTheNumber_AndTheQrLineIsOnlyTheCode()
		{
			// Only the points and the word form matter here. Counts ending in 1 except 11 take the
			// first form (1, 21), counts ending in 2 to 4 take the second (3), and the rest take
			// the third (12, 25, 0).
			string Word(decimal points) => CheckFooterFormatter.GetFooter("[points] [pointBonusCaseMapping:балл,балла,баллов]", points, "C", "Q", TimeSpan.Zero).Value;
			Assert.Equal("1 балл", Word(1));
			Assert.Equal("21 балл", Word(21));
			Assert.Equal("3 балла", Word(3));
			Assert.Equal("12 баллов", Word(12));
			Assert.Equal("25 баллов", Word(25));
			Assert.Equal("0 баллов", Word(0));

			// The first template line becomes a center element with the code and the 26 hours
			// filled in. The line containing [qrCode] becomes a qrcode element holding only the QR
			// text, without the words around it.
			var footer = CheckFooterFormatter.GetFooter("Код [code] на [hours] ч.\nСканируйте [qrCode] здесь", 5, "C1", "uds://qr/C1", TimeSpan.FromHours(26));
			Assert.Equal(new[] { "center", "qrcode" }, footer.Elements().Select(e => e.Name.LocalName));
			Assert.Equal("Код C1 на 26 ч.", footer.Elements().First().Value);
			Assert.Equal("uds://qr/C1", footer.Elements().Last().Value);
		}
	}
}
