// Stand-in of the terminal: the cashier's actions. Each one changes the in-memory state and raises
// the notifications the terminal raises for it, in that order. FrontHost and the tests call them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Terminal
{
	public partial class Terminal
	{
		private IPointOfSale PointOfSale => Data.PointsOfSale.FirstOrDefault();

		private void Changed(Order order, Action<Order> change)
		{
			lock (_sync)
			{
				change(order);
				order.LastChangedTerminalId = Data.Terminal.Id;
			}
			RaiseOrderChanged(order, EntityEventType.Updated);
		}

		private IOrderType DefaultOrderType(OrderServiceTypes serviceType)
			=> Data.OrderTypes.FirstOrDefault(t => t.IsActive && t.IsDefaultForServiceType && t.OrderServiceType == serviceType)
				?? throw new InvalidOperationException($"No order type for {serviceType}.");

		/// <summary>Opens a new order; a delivery one (courier or pickup) takes the guest's phone.</summary>
		public Order OpenOrder(OrderServiceTypes serviceType = OrderServiceTypes.Common, string phone = null)
		{
			var order = serviceType == OrderServiceTypes.Common
				? new Order()
				: new DeliveryOrder { Phone = phone, Client = (Client)TryGetClientByPhone(null, phone) };
			order.OrderType = DefaultOrderType(serviceType);
			order.Cashier = Cashier;
			order.Waiter = Cashier;
			order.LastChangedTerminalId = Data.Terminal.Id;
			lock (_sync)
			{
				order.Number = ++_lastNumber;
				_orders.Add(order);
			}
			RaiseOrderChanged(order, EntityEventType.Created);
			return order;
		}

		private static T FindByNameOrId<T>(IEnumerable<T> items, string nameOrId, string notFound) where T : NamedEntity
			=> items.FirstOrDefault(i => i.Id.ToString() == nameOrId || string.Equals(i.Name, nameOrId, StringComparison.OrdinalIgnoreCase))
				?? throw new InvalidOperationException(notFound);

		public Product FindProduct(string nameOrId) => FindByNameOrId(Data.Products, nameOrId, $"Блюдо '{nameOrId}' не найдено.");

		/// <summary>Adds a product (in a size of its scale, if given); a compound product becomes a compound item.</summary>
		public void AddItem(Order order, Product product, decimal amount, string sizeName = null)
		{
			if (order.Status != OrderStatus.New)
				throw new InvalidOperationException($"Заказ {order.Number} нельзя изменить: {order.Status}.");
			var size = sizeName == null ? product.Scale?.Sizes.OrderBy(s => s.MenuIndex).FirstOrDefault()
				: product.Scale?.Sizes.FirstOrDefault(s => string.Equals(s.Name, sizeName, StringComparison.OrdinalIgnoreCase))
					?? throw new InvalidOperationException($"Размер '{sizeName}' не найден.");
			var price = GetPrice(product, size, order.OrderType, DateTime.Now);
			IOrderRootItem item = product.Compound != null
				? new CompoundItem { Product = product, Size = size, PrimaryComponent = new CompoundComponent { Product = product, Amount = amount, Price = price } }
				: (IOrderRootItem)new ProductItem { Product = product, Size = size, Amount = amount, Price = price };
			Changed(order, o => o.Items = o.Items.Concat(new[] { item }).ToList());
		}

		public void ShowEditScreen() => _screenChanged.OnNext(new Screen());

		public void ShowPaymentScreen(Order order)
		{
			_navigatingToPaymentScreen.OnNext((order, PointOfSale, this, ViewManager, this));
			_screenChanged.OnNext(new PayScreen());
		}

		private Button FindButton(List<Button> buttons, string caption)
		{
			lock (buttons)
				return buttons.FirstOrDefault(b => b.Caption == caption)
					?? throw new InvalidOperationException($"Кнопка '{caption}' не найдена.");
		}

		public void PressPluginMenuButton(string caption)
			=> ((Action<(IViewManager, IReceiptPrinter)>)FindButton(_menuButtons, caption).Action)((ViewManager, this));

		public void PressOrderEditButton(string caption, Order order)
			=> ((Action<(IOrder, IOperationService, IViewManager)>)FindButton(_orderEditButtons, caption).Action)((order, this, ViewManager));

		/// <summary>A disabled button does nothing; returns whether it was pressed.</summary>
		public bool PressPaymentScreenButton(string caption, Order order)
		{
			var button = FindButton(_paymentScreenButtons, caption);
			if (!button.IsEnabled)
				return false;
			((Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))>)button.Action)(
				(order, this, ViewManager, (button.Id, button.Caption, button.IsChecked, button.IconGeometry)));
			return true;
		}

		/// <summary>Prints the bill: a handler of the before-bill notification can stop it by throwing.</summary>
		public bool PrintBill(Order order)
		{
			try
			{
				_beforeOrderBill.OnNext((order, Cashier, this, ViewManager));
			}
			catch (Exception e)
			{
				ViewManager.ShowErrorPopup(e.Message);
				return false;
			}
			if (order.Status != OrderStatus.New)
			{
				ViewManager.ShowErrorPopup($"Пречек по заказу {order.Number} уже напечатан.");
				return false;
			}
			Changed(order, o => o.Status = OrderStatus.Bill);
			Print("ПРЕЧЕК", order, _billChequePrinting.Collect(order.Id).Select(c => c.AfterFooter));
			return true;
		}

		public void CancelBill(Order order) => CancelBill(AuthenticateByPin(null), order);

		private IPaymentProcessor ProcessorOf(IPaymentType type)
			=> type.Kind == PaymentTypeKind.External ? PaymentProcessors.FirstOrDefault(p => p.PaymentSystemKey == ((PaymentType)type).PaymentSystemKey) : null;

		public PaymentType FindPaymentType(string nameOrId) => FindByNameOrId(Data.PaymentTypes, nameOrId, $"Тип оплаты '{nameOrId}' не найден.");

		/// <summary>
		/// Adds a payment; one of a plug-in's payment system goes through its CollectData and
		/// OnPaymentAdded, and a refusal leaves no payment item.
		/// </summary>
		public IPaymentItem AddPayment(Order order, PaymentType type, decimal sum)
		{
			var processor = ProcessorOf(type);
			var item = new PaymentItem { Type = type, Sum = sum };
			try
			{
				processor?.CollectData(order.Id, type.Id, Cashier, this, ViewManager, this);
				Changed(order, o => o.Payments = o.Payments.Concat(new[] { item }).ToList());
				processor?.OnPaymentAdded(order, item, Cashier, this, this, ViewManager, this);
			}
			catch (PaymentActionFailedException e)
			{
				lock (_sync) order.Payments = order.Payments.Where(p => p.Id != item.Id).ToList();
				ViewManager.ShowErrorPopup(e.Message);
				return null;
			}
			return order.Payments.FirstOrDefault(p => p.Id == item.Id);
		}

		/// <summary>
		/// Closes a fully paid order: the plug-ins' payments are paid first (on a refusal the ones
		/// taken are cancelled and the order stays open), then the order is closed and its cheque
		/// printed. A delivery order's delivery is closed with it.
		/// </summary>
		public bool CloseOrder(Order order, bool silently = false)
		{
			if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
				throw new InvalidOperationException($"Заказ {order.Number} уже закрыт или удалён.");
			if (order.Payments.Sum(p => p.Sum) < order.ResultSum)
			{
				ViewManager.ShowErrorPopup($"Заказ {order.Number} оплачен не полностью: {order.Payments.Sum(p => p.Sum)} из {order.ResultSum}.");
				return false;
			}
			var paid = new List<(IPaymentProcessor, PaymentItem)>();
			var toPay = order.Payments.OfType<PaymentItem>().Where(p => p.Status != PaymentStatus.Processed)
				.Select(p => (Processor: ProcessorOf(p.Type), Item: p)).Where(p => p.Processor != null).ToList();
			foreach (var (processor, item) in toPay)
			{
				try
				{
					if (!silently)
						processor.Pay(item.Sum, order, item, item.TransactionId, PointOfSale, Cashier, this, this, ViewManager, this);
					else if (processor.CanPaySilently(item.Sum, order.Id, item.Type.Id, this))
						processor.PaySilently(item.Sum, order, item, item.TransactionId, PointOfSale, Cashier, this, this);
					else
						throw new PaymentActionFailedException($"Оплату '{item.Type.Name}' нельзя провести без экрана.");
					paid.Add((processor, item));
				}
				catch (PaymentActionFailedException e)
				{
					foreach (var (p, taken) in paid)
					{
						if (silently)
							p.EmergencyCancelPaymentSilently(taken.Sum, order.Id, taken.Type.Id, taken.TransactionId, PointOfSale, Cashier, this, this);
						else
							p.EmergencyCancelPayment(taken.Sum, order.Id, taken.Type.Id, taken.TransactionId, PointOfSale, Cashier, this, ViewManager, this);
					}
					ViewManager.ShowErrorPopup(e.Message);
					return false;
				}
			}
			Changed(order, o =>
			{
				o.Payments.OfType<PaymentItem>().ToList().ForEach(p => p.Status = PaymentStatus.Processed);
				o.Status = OrderStatus.Closed;
				if (o is DeliveryOrder d) d.DeliveryStatus = DeliveryStatus.Closed;
			});
			Print("КАССОВЫЙ ЧЕК", order, _cashChequePrinting.Collect(order.Id).Select(c => c.AfterCheque));
			if (order is DeliveryOrder delivery)
				_deliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(EntityEventType.Updated, delivery));
			return true;
		}

		/// <summary>Deletes an open order; a handler of the before-delete notification can stop it by throwing.</summary>
		public bool DeleteOrder(Order order)
		{
			if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
				throw new InvalidOperationException($"Заказ {order.Number} нельзя удалить: {order.Status}.");
			try
			{
				_beforeDeleteOrder.OnNext((order, Cashier));
			}
			catch (Exception e)
			{
				ViewManager.ShowErrorPopup(e.Message);
				return false;
			}
			Changed(order, o => o.Status = OrderStatus.Deleted);
			return true;
		}

		/// <summary>
		/// Storno of a closed order: a new closed order carries its items, payments and external data
		/// and points at it through StornedOrderId; the plug-ins return their payments.
		/// </summary>
		public Order StornoOrder(Order original)
		{
			if (original.Status != OrderStatus.Closed)
				throw new InvalidOperationException($"Сторнировать можно только закрытый заказ, а заказ {original.Number}: {original.Status}.");
			var storno = new Order
			{
				OrderType = original.OrderType,
				Cashier = Cashier,
				Waiter = original.Waiter,
				Status = OrderStatus.Closed,
				StornedOrderId = original.Id,
				Items = original.Items,
				Discounts = original.Discounts,
				Payments = original.Payments,
				ExternalData = original.ExternalData,
				LastChangedTerminalId = Data.Terminal.Id
			};
			lock (_sync)
			{
				storno.Number = ++_lastNumber;
				_orders.Add(storno);
			}
			foreach (var item in original.Payments.OfType<PaymentItem>())
				ProcessorOf(item.Type)?.ReturnPayment(item.Sum, original.Id, item.Type.Id, item.TransactionId, PointOfSale, Cashier, this, ViewManager, this);
			RaiseOrderChanged(storno, EntityEventType.Created);
			return storno;
		}

		public void CloseCafeSession()
		{
			_cafeSessionClosing.OnNext((this, ViewManager));
			CafeSessionOpen = false;
		}

		public void OpenCafeSession()
		{
			_cafeSessionOpening.OnNext((this, ViewManager));
			CafeSessionOpen = true;
		}

		/// <summary>The order as the order screen shows it.</summary>
		public string Describe(Order order)
		{
			var sb = new StringBuilder();
			sb.AppendLine($"Заказ №{order.Number} ({order.OrderType?.Name}), статус {order.Status}, id {order.Id}");
			if (order is DeliveryOrder d)
				sb.AppendLine($"  Доставка: {d.OriginName} тел. {d.Phone}, статус {d.DeliveryStatus}, комментарий: {d.Comment?.Replace("\n", " / ")}");
			foreach (var item in order.Items.Where(i => !i.Deleted))
			{
				if (item is ProductItem p)
					sb.AppendLine($"  {p.Product.Name}{(p.Size != null ? " " + p.Size.Name : "")} {p.Amount} x {p.Price} = {p.ResultSum}{(p.Comment != null ? " (" + p.Comment + ")" : "")}");
				if (item is CompoundItem c)
					sb.AppendLine($"  {c.Product.Name} (составное) {c.Amount} x {c.PrimaryComponent?.Price} = {c.PrimaryComponent?.ResultSum}");
			}
			foreach (var discount in order.AppliedDiscounts)
				sb.AppendLine($"  Скидка {discount.Discount.DiscountType.Name}: -{discount.DiscountSum}");
			foreach (var payment in order.Payments)
				sb.AppendLine($"  Оплата {payment.Type.Name}: {payment.Sum}{(payment.IsPreliminary ? " (предварительная)" : "")} [{payment.Status}]");
			sb.AppendLine($"  Итого: {order.ResultSum}");
			if (order.ExternalData.Count > 0)
				sb.AppendLine($"  Данные плагинов: {string.Join(", ", order.ExternalData.Keys)}");
			return sb.ToString().TrimEnd();
		}

		private void Print(string title, Order order, IEnumerable<XElement> additions)
		{
			var sb = new StringBuilder();
			sb.AppendLine($"===== {title} =====");
			sb.AppendLine(Describe(order));
			foreach (var doc in additions.Where(a => a != null))
			{
				foreach (var element in doc.Elements())
					sb.AppendLine(element.Name.LocalName == "qrcode" ? $"[QR: {element.Value}]" : element.Value.TrimEnd('\r'));
			}
			sb.Append("====================");
			Show(Cheques, sb.ToString());
		}
	}
}
