// Stand-in of the terminal's plug-in API (Resto.Front.Api): the data the terminal hands to plug-ins.
// Only the members the plug-in reads; the in-memory terminal in Terminal/ implements them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Common
{
	public enum EntityEventType
	{
		Created,
		Updated,
		Removed
	}

	public class EntityChangedEventArgs<T>
	{
		public EntityChangedEventArgs(EntityEventType eventType, T entity)
		{
			EventType = eventType;
			Entity = entity;
		}

		public EntityEventType EventType { get; }
		public T Entity { get; }
	}
}

namespace Resto.Front.Api.Data.Security
{
	public interface IUser
	{
		Guid Id { get; }
		string Name { get; }
	}

	public interface ICredentials
	{
		IUser User { get; }
	}
}

namespace Resto.Front.Api.Data.Organization
{
	public enum OrderServiceTypes
	{
		Common,
		DeliveryByCourier,
		DeliveryPickup,
		/// <summary>The guest collects the delivery order himself: the same service as DeliveryPickup.</summary>
		DeliveryByClient = DeliveryPickup
	}

	public interface ITerminal
	{
		Guid Id { get; }
	}

	public interface IHostTerminalSettings
	{
		bool IsMainTerminal { get; }
		CultureInfo Culture { get; }
	}
}

namespace Resto.Front.Api.Data.Assortment
{
	public interface IProduct
	{
		Guid Id { get; }
		string Name { get; }
		decimal Price { get; }
		string Description { get; }
		string DescriptionForeign { get; }
		bool IsActive { get; }
		IProductScale Scale { get; }
		ICompoundItemTemplate Template { get; }
	}

	public interface IProductGroup
	{
		Guid Id { get; }
		string Name { get; }
		IReadOnlyList<IProductGroup> GetChildGroups();
		IReadOnlyList<IProduct> GetChildProducts();
		IProductGroup TryGetParent();
	}

	public interface IProductScale
	{
	}

	public interface IProductSize
	{
		string Name { get; }
		int MenuIndex { get; }
	}

	/// <summary>The template of a compound (pizza-like) product.</summary>
	public interface ICompoundItemTemplate
	{
	}
}

namespace Resto.Front.Api.Data.Payments
{
	public enum PaymentTypeKind
	{
		Cash,
		Card,
		External
	}

	public enum PaymentStatus
	{
		New,
		Processed
	}

	public interface IPaymentType
	{
		Guid Id { get; }
		string Name { get; }
		PaymentTypeKind Kind { get; }
		bool IsEnabled { get; }
	}

	public interface IPaymentDataContext
	{
	}
}

namespace Resto.Front.Api.Data.Orders
{
	public enum OrderStatus
	{
		New,
		Bill,
		Closed,
		Deleted
	}

	public interface IPointOfSale
	{
	}

	public interface IOrderType
	{
		string Name { get; }
		OrderServiceTypes OrderServiceType { get; }
		bool IsActive { get; }
		bool IsDefaultForServiceType { get; }
	}

	public interface IDiscountType
	{
		Guid Id { get; }
		string Name { get; }
		bool IsActive { get; }
		bool DiscountByFlexibleSum { get; }
	}

	public interface IDiscountItem
	{
		IDiscountType DiscountType { get; }
		decimal Sum { get; }
	}

	public interface IAppliedDiscount
	{
		IDiscountItem Discount { get; }
		decimal DiscountSum { get; }
	}

	public interface IPaymentItem : IPaymentItemStub
	{
		Guid Id { get; }
		decimal Sum { get; }
		IPaymentType Type { get; }
		PaymentStatus Status { get; }
		bool IsPreliminary { get; }
		bool IsProcessedExternally { get; }
	}

	public interface IOrderModifierItem
	{
		IProduct Product { get; }
		decimal ResultSum { get; }
	}

	public interface IOrderRootItem
	{
		bool Deleted { get; }
	}

	public interface IOrderProductItem : IOrderRootItem, IOrderProductItemStub
	{
		IProduct Product { get; }
		decimal ResultSum { get; }
		IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
	}

	public interface IOrderCompoundItemComponent
	{
		IProduct Product { get; }
		decimal ResultSum { get; }
		IReadOnlyList<IOrderModifierItem> Modifiers { get; }
	}

	public interface IOrderCompoundItem : IOrderRootItem, IOrderCompoundItemStub
	{
		IOrderCompoundItemComponent PrimaryComponent { get; }
		IOrderCompoundItemComponent SecondaryComponent { get; }
		IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
	}

	public interface IOrder : IOrderStub
	{
		Guid Id { get; }
		int Number { get; }
		OrderStatus Status { get; }
		IOrderType OrderType { get; }
		IUser Cashier { get; }
		IUser Waiter { get; }
		IReadOnlyList<IOrderRootItem> Items { get; }
		IReadOnlyList<IDiscountItem> Discounts { get; }
		IReadOnlyList<IAppliedDiscount> AppliedDiscounts { get; }
		IReadOnlyList<IPaymentItem> Payments { get; }
		decimal ResultSum { get; }
		bool WasPrepaid { get; }
		Guid? StornedOrderId { get; }
		Guid LastChangedTerminalId { get; }
	}

	public interface IDeliveryOrder : IOrder
	{
		Guid DeliveryId { get; }
		string Phone { get; }
		string OriginName { get; }
		DeliveryStatus DeliveryStatus { get; }
	}
}

namespace Resto.Front.Api.Data.Brd
{
	public enum DeliveryStatus
	{
		New,
		Closed
	}

	public interface IClient : IClientStub
	{
	}

	public interface IStreet
	{
		Guid Id { get; }
	}

	public interface IRegion
	{
		Guid Id { get; }
	}

	public interface IFrontDeliverySettings
	{
		TimeSpan? CourierDeliveryDuration { get; }
		TimeSpan? SelfServiceDeliveryDuration { get; }
	}

	public class PhoneDto
	{
		public string PhoneValue { get; set; }
		public bool IsMain { get; set; }
	}

	public class AddressDto
	{
		public Guid StreetId { get; set; }
		public Guid RegionId { get; set; }
		public string House { get; set; }
		public string Building { get; set; }
		public string Flat { get; set; }
	}
}

namespace Resto.Front.Api.Data.Cheques
{
	public class BillCheque
	{
		/// <summary>Printed after the bill's footer: a "doc" of "center" lines.</summary>
		public XElement AfterFooter { get; set; }
	}

	public class CashCheque
	{
		/// <summary>Printed after the cash cheque: a "doc" of "center" and "qrcode" elements.</summary>
		public XElement AfterCheque { get; set; }
	}
}

namespace Resto.Front.Api.Data.Screens
{
	using Resto.Front.Api.Data.Orders;

	public interface IScreen
	{
	}

	public interface IOrderEditScreen : IScreen
	{
	}

	public interface IOrderPayScreen : IOrderEditScreen
	{
	}
}

namespace Resto.Front.Api.Data.View
{
	public interface IInputDialogResult
	{
	}

	public class PhoneInputDialogResult : IInputDialogResult
	{
		public PhoneInputDialogResult(string phoneNumber) { PhoneNumber = phoneNumber; }
		public string PhoneNumber { get; }
	}

	public class StringInputDialogResult : IInputDialogResult
	{
		public StringInputDialogResult(string result) { Result = result; }
		public string Result { get; }
	}

	public class NumberInputDialogResult : IInputDialogResult
	{
		public NumberInputDialogResult(long number) { Number = number; }
		public long Number { get; }
	}

	public class CardInputDialogResult : IInputDialogResult
	{
		public CardInputDialogResult(string track2) { Track2 = track2; }
		public string Track2 { get; }
	}

	public class BarcodeInputDialogResult : IInputDialogResult
	{
		public BarcodeInputDialogResult(string barcode) { Barcode = barcode; }
		public string Barcode { get; }
	}

	public class ExtendedInputDialogSettings
	{
		public bool EnablePhone { get; set; }
		public string TabTitlePhone { get; set; }
		public bool EnableNumericString { get; set; }
		public string TabTitleNumericString { get; set; }
		public bool EnableCardSlider { get; set; }
		public bool EnableBarcode { get; set; }
		public string TabTitleBarcode { get; set; }
	}
}
