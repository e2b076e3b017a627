// Stand-in of the terminal: an edit session records changes; Terminal.SubmitChanges applies them in
// order, checking each against the order's state, and returns what the session created.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Terminal
{
	public class EditSession : IEditSession
	{
		private readonly Terminal _terminal;

		internal EditSession(Terminal terminal) { _terminal = terminal; }

		internal List<Action> Changes { get; } = new List<Action>();
		internal List<Order> CreatedOrders { get; } = new List<Order>();
		internal List<Client> CreatedClients { get; } = new List<Client>();
		internal HashSet<Order> ChangedOrders { get; } = new HashSet<Order>();

		private class GuestStub : IOrderGuestItemStub
		{
			public string Name;
		}

		private class ClientRef : IClientStub
		{
			public Client Client;
		}

		private void Change(IOrderStub order, Action<Order> change, OrderChange kind)
			=> Changes.Add(() => change(_terminal.Editable(this, order, kind)));

		private void Items(IOrderStub order, Func<List<IOrderRootItem>, IEnumerable<IOrderRootItem>> change)
			=> Change(order, o => o.Items = change(o.Items.ToList()).ToList(), OrderChange.Items);

		public IClientStub CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated)
		{
			var client = new Client { Id = id, Name = name, CardNumber = cardNumber, Phones = phones.Select(p => p.PhoneValue).ToList() };
			CreatedClients.Add(client);
			return new ClientRef { Client = client };
		}

		public INewDeliveryOrderStub CreateDeliveryOrder(Guid? id, DateTime createdTime, string phone, AddressDto address, DateTime expectedDeliverTime, IOrderType orderType, IClientStub client)
		{
			var order = new DeliveryOrder
			{
				Id = id ?? Guid.NewGuid(),
				Created = createdTime,
				Phone = phone,
				Address = address,
				ExpectedDeliverTime = expectedDeliverTime,
				OrderType = orderType ?? throw new ArgumentNullException(nameof(orderType)),
				Client = client as Client ?? (client as ClientRef)?.Client,
				Status = OrderStatus.New
			};
			CreatedOrders.Add(order);
			return order;
		}

		public void ChangeOrderOriginName(string originName, IOrderStub order)
			=> Change(order, o => ((DeliveryOrder)o).OriginName = originName, OrderChange.Data);

		public void ChangeDeliveryComment(string comment, INewDeliveryOrderStub order)
			=> Change(order, o => ((DeliveryOrder)o).Comment = comment, OrderChange.Data);

		public IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order)
		{
			var guest = new GuestStub { Name = name };
			Change(order, o => o.Guests = o.Guests.Concat(new[] { name }).ToList(), OrderChange.Items);
			return guest;
		}

		public IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, int position, decimal? price)
		{
			var item = new ProductItem
			{
				Product = product ?? throw new ArgumentNullException(nameof(product)),
				Size = size,
				Amount = amount,
				Price = price ?? _terminal.GetPrice(product, size, null, DateTime.Now),
				Guest = (guest as GuestStub)?.Name
			};
			Items(order, items => items.Concat(new[] { item }));
			return item;
		}

		public IOrderCompoundItemStub AddOrderCompoundItem(IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size)
		{
			if (product.Template == null)
				throw new InvalidOperationException($"Product '{product.Name}' is not a compound product.");
			var item = new CompoundItem { Product = product, Size = size, Guest = (guest as GuestStub)?.Name };
			Items(order, items => items.Concat(new[] { item }));
			return item;
		}

		public void AddPrimaryComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem, decimal? price)
			=> Items(order, items =>
			{
				var item = (CompoundItem)compoundItem;
				item.PrimaryComponent = new CompoundComponent
				{
					Product = product,
					Amount = 1,
					Price = price ?? _terminal.GetPrice(product, item.Size, null, DateTime.Now)
				};
				return items;
			});

		public void ChangeOrderCookingItemAmount(decimal amount, IOrderItemStub item, IOrderStub order)
			=> Items(order, items =>
			{
				((CookingItem)item).Amount = amount;
				return items;
			});

		public void ChangeOrderItemComment(string comment, IOrderStub order, IOrderItemStub item)
			=> Change(order, o => ((CookingItem)item).Comment = comment, OrderChange.Data);

		private IPaymentItemStub AddPayment(IOrderStub order, PaymentItem item)
		{
			if (item.Type == null)
				throw new ArgumentNullException("paymentType");
			Change(order, o => o.Payments = o.Payments.Concat(new[] { item }).ToList(), OrderChange.Payments);
			return item;
		}

		public IPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessedExternally, string additionalData, IPointOfSale pointOfSale, IPaymentType paymentType, IOrderStub order)
			=> AddPayment(order, new PaymentItem
			{
				Sum = sum,
				Type = paymentType,
				IsProcessedExternally = isProcessedExternally,
				Status = isProcessedExternally ? PaymentStatus.Processed : PaymentStatus.New
			});

		public IPaymentItemStub AddPreliminaryPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrderStub order)
			=> AddPayment(order, new PaymentItem { Sum = sum, Type = paymentType, IsPreliminary = true });

		public IPaymentItemStub AddPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrderStub order)
			=> AddPayment(order, new PaymentItem { Sum = sum, Type = paymentType });

		public void ChangePaymentItemSum(decimal sum, decimal sumWithoutRounding, decimal maxSum, IPaymentItemStub paymentItem, IOrderStub order)
			=> Change(order, o =>
			{
				var item = o.Payments.OfType<PaymentItem>().FirstOrDefault(p => p.Id == (paymentItem as IPaymentItem)?.Id)
					?? throw new InvalidOperationException("Payment item not found in the order.");
				if (item.Status == PaymentStatus.Processed && !item.IsProcessedExternally)
					throw new InvalidOperationException("Cannot change the sum of a processed payment.");
				item.Sum = sum;
			}, OrderChange.Payments);

		public void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order)
			=> Change(order, o =>
			{
				var id = (paymentItem as IPaymentItem)?.Id;
				if (!o.Payments.Any(p => p.Id == id))
					throw new InvalidOperationException("Payment item not found in the order.");
				o.Payments = o.Payments.Where(p => p.Id != id).ToList();
			}, OrderChange.Payments);

		public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order)
			=> Change(order, o =>
			{
				if (discountType == null || !discountType.DiscountByFlexibleSum)
					throw new InvalidOperationException("The discount type is not a flexible sum discount.");
				o.Discounts = o.Discounts.Concat(new[] { new DiscountItem { DiscountType = discountType, Sum = sum } }).ToList();
			}, OrderChange.Discounts);

		public void DeleteDiscount(IDiscountItem discountItem, IOrderStub order)
			=> Change(order, o =>
			{
				var item = o.Discounts.FirstOrDefault(d => d == discountItem)
					?? o.Discounts.FirstOrDefault(d => d.DiscountType.Id == discountItem.DiscountType.Id)
					?? throw new InvalidOperationException("Discount not found in the order.");
				o.Discounts = o.Discounts.Where(d => d != item).ToList();
			}, OrderChange.Discounts);

		public void AddOrderExternalData(string key, string value, IOrderStub order)
			=> Change(order, o =>
			{
				if (o.ExternalData.ContainsKey(key))
					throw new InvalidOperationException($"External data with key '{key}' already exists.");
				var data = o.ExternalData.ToDictionary(p => p.Key, p => p.Value);
				data[key] = value;
				o.ExternalData = data;
			}, OrderChange.ExternalData);

		public void DeleteOrderExternalData(string key, IOrderStub order)
			=> Change(order, o =>
			{
				if (!o.ExternalData.ContainsKey(key))
					throw new InvalidOperationException($"External data with key '{key}' not found.");
				o.ExternalData = o.ExternalData.Where(p => p.Key != key).ToDictionary(p => p.Key, p => p.Value);
			}, OrderChange.ExternalData);
	}

	internal enum OrderChange
	{
		Items,
		Discounts,
		Payments,
		ExternalData,
		Data
	}

	internal class SubmittedEntities : ISubmittedEntities
	{
		public IDeliveryOrder Get(INewDeliveryOrderStub order) => (IDeliveryOrder)order;
		public IPaymentItem Get(IPaymentItemStub paymentItem) => (IPaymentItem)paymentItem;
	}
}
