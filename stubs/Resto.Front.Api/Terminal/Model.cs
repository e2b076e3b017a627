// Stand-in of the terminal: the in-memory entities behind the API's interfaces. The catalogue ones
// are read from the host's JSON data file (see TerminalData); orders are built by Terminal.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Terminal
{
	public class User : IUser
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
	}

	public class Credentials : ICredentials
	{
		public Credentials(IUser user) { User = user; }
		public IUser User { get; }
	}

	public class NamedEntity
	{
		public Guid Id { get; set; }
		public string Name { get; set; }
		public override string ToString() => Name;
	}

	public class TerminalInfo : NamedEntity, ITerminal, IHostTerminalSettings
	{
		public bool IsMainTerminal { get; set; } = true;
		[JsonProperty("culture")]
		public string CultureName { get; set; } = "ru-RU";
		[JsonIgnore]
		public CultureInfo Culture => new CultureInfo(CultureName);
	}

	public class PointOfSale : NamedEntity, IPointOfSale { }
	public class Street : NamedEntity, IStreet { }
	public class Region : NamedEntity, IRegion { }
	public class ProductScale : NamedEntity, IProductScale
	{
		public List<ProductSize> Sizes { get; set; } = new List<ProductSize>();
	}

	public class ProductSize : NamedEntity, IProductSize
	{
		public int MenuIndex { get; set; }
		/// <summary>The price of the product in this size.</summary>
		public decimal Price { get; set; }
	}

	public class CompoundTemplate : NamedEntity, ICompoundItemTemplate { }

	public class Product : NamedEntity, IProduct
	{
		public Guid? GroupId { get; set; }
		public decimal Price { get; set; }
		public string Description { get; set; } = "";
		public string DescriptionForeign { get; set; } = "";
		public bool IsActive { get; set; } = true;
		/// <summary>Remaining amount in stock; null when the stock is not tracked.</summary>
		public decimal? Remain { get; set; }
		/// <summary>Whether the product has a menu image.</summary>
		public bool Image { get; set; }
		public ProductScale Scale { get; set; }
		public CompoundTemplate Compound { get; set; }
		IProductScale IProduct.Scale => Scale;
		ICompoundItemTemplate IProduct.Template => Compound;
	}

	public class ProductGroup : NamedEntity, IProductGroup
	{
		public Guid? ParentId { get; set; }
		[JsonIgnore]
		public TerminalData Data { get; set; }
		public IReadOnlyList<IProductGroup> GetChildGroups() => Data.Groups.Where(g => g.ParentId == Id).ToList();
		public IReadOnlyList<IProduct> GetChildProducts() => Data.Products.Where(p => p.GroupId == Id).ToList();
		public IProductGroup TryGetParent() => Data.Groups.FirstOrDefault(g => g.Id == ParentId);
	}

	public class PaymentType : NamedEntity, IPaymentType
	{
		public PaymentTypeKind Kind { get; set; }
		public bool IsEnabled { get; set; } = true;
		/// <summary>For an external type: the key of the payment system that processes it.</summary>
		public string PaymentSystemKey { get; set; }
	}

	public class DiscountType : NamedEntity, IDiscountType
	{
		public bool IsActive { get; set; } = true;
		public bool DiscountByFlexibleSum { get; set; }
	}

	public class OrderType : NamedEntity, IOrderType
	{
		public OrderServiceTypes OrderServiceType { get; set; }
		public bool IsActive { get; set; } = true;
		public bool IsDefaultForServiceType { get; set; } = true;
	}

	public class DeliverySettings : IFrontDeliverySettings
	{
		public int? CourierMinutes { get; set; }
		public int? PickupMinutes { get; set; }
		public TimeSpan? CourierDeliveryDuration => CourierMinutes.HasValue ? TimeSpan.FromMinutes(CourierMinutes.Value) : (TimeSpan?)null;
		public TimeSpan? SelfServiceDeliveryDuration => PickupMinutes.HasValue ? TimeSpan.FromMinutes(PickupMinutes.Value) : (TimeSpan?)null;
	}

	public class Client : NamedEntity, IClient
	{
		public List<string> Phones { get; set; } = new List<string>();
		public string CardNumber { get; set; }
	}

	// ---- orders ----

	public class ModifierItem : IOrderModifierItem
	{
		public IProduct Product { get; set; }
		public decimal Amount { get; set; }
		public decimal Price { get; set; }
		public decimal ResultSum => Amount * Price;
	}

	/// <summary>What product and compound items share: a cooked product with its amount and comment.</summary>
	public abstract class CookingItem : IOrderRootItem
	{
		public Guid Id { get; } = Guid.NewGuid();
		public IProduct Product { get; set; }
		public IProductSize Size { get; set; }
		public string Guest { get; set; }
		public string Comment { get; set; }
		public bool Deleted { get; set; }
		public abstract decimal Amount { get; set; }
	}

	public class ProductItem : CookingItem, IOrderProductItem
	{
		public override decimal Amount { get; set; }
		public decimal Price { get; set; }
		public decimal ResultSum => Amount * Price;
		public List<ModifierItem> Modifiers { get; set; } = new List<ModifierItem>();
		public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
	}

	public class CompoundComponent : IOrderCompoundItemComponent
	{
		public IProduct Product { get; set; }
		public decimal Price { get; set; }
		public decimal Amount { get; set; }
		public decimal ResultSum => Amount * Price;
		public IReadOnlyList<IOrderModifierItem> Modifiers { get; set; } = new List<IOrderModifierItem>();
	}

	public class CompoundItem : CookingItem, IOrderCompoundItem
	{
		public override decimal Amount
		{
			get => PrimaryComponent?.Amount ?? 0;
			set { if (PrimaryComponent != null) PrimaryComponent.Amount = value; }
		}
		public CompoundComponent PrimaryComponent { get; set; }
		IOrderCompoundItemComponent IOrderCompoundItem.PrimaryComponent => PrimaryComponent;
		/// <summary>
		/// Always null in this stub, and CommonModifiers below is always empty, so a compound item
		/// here never has a second half or shared modifiers. In the terminal, a compound item can
		/// be split into primary and secondary components and carry modifiers common to both.
		/// </summary>
		public IOrderCompoundItemComponent SecondaryComponent => null;
		public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; } = new List<IOrderModifierItem>();
	}

	public class DiscountItem : IDiscountItem
	{
		public IDiscountType DiscountType { get; set; }
		public decimal Sum { get; set; }
	}

	public class AppliedDiscount : IAppliedDiscount
	{
		public IDiscountItem Discount { get; set; }
		public decimal DiscountSum { get; set; }
	}

	public class PaymentItem : IPaymentItem
	{
		public Guid Id { get; } = Guid.NewGuid();
		public decimal Sum { get; set; }
		public IPaymentType Type { get; set; }
		public PaymentStatus Status { get; set; }
		public bool IsPreliminary { get; set; }
		public bool IsProcessedExternally { get; set; }
		public Guid TransactionId { get; } = Guid.NewGuid();
	}

	public class Order : IOrder
	{
		public Guid Id { get; set; } = Guid.NewGuid();
		public int Number { get; set; }
		public OrderStatus Status { get; set; }
		public IOrderType OrderType { get; set; }
		public IUser Cashier { get; set; }
		public IUser Waiter { get; set; }
		public DateTime Created { get; set; } = DateTime.Now;
		public bool WasPrepaid { get; set; }
		public Guid? StornedOrderId { get; set; }
		public Guid LastChangedTerminalId { get; set; }
		public List<string> Guests { get; set; } = new List<string>();

		// Lists are replaced on every change, so a reader always enumerates a complete state.
		public IReadOnlyList<IOrderRootItem> Items { get; set; } = new List<IOrderRootItem>();
		public IReadOnlyList<IDiscountItem> Discounts { get; set; } = new List<IDiscountItem>();
		public IReadOnlyList<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
		public IReadOnlyDictionary<string, string> ExternalData { get; set; } = new Dictionary<string, string>();

		public decimal ItemsSum => Items.Where(i => !i.Deleted).Sum(ItemSum);

		/// <summary>Flexible sums are applied in order, each at most what is left of the items' sum.</summary>
		public IReadOnlyList<IAppliedDiscount> AppliedDiscounts
		{
			get
			{
				var left = ItemsSum;
				var applied = new List<IAppliedDiscount>();
				foreach (var discount in Discounts)
				{
					var sum = Math.Min(discount.Sum, left);
					left -= sum;
					applied.Add(new AppliedDiscount { Discount = discount, DiscountSum = sum });
				}
				return applied;
			}
		}

		public decimal ResultSum => ItemsSum - AppliedDiscounts.Sum(d => d.DiscountSum);

		private static decimal ItemSum(IOrderRootItem item)
		{
			switch (item)
			{
				case IOrderProductItem p: return p.ResultSum + p.AssignedModifiers.Sum(m => m.ResultSum);
				case IOrderCompoundItem c: return (c.PrimaryComponent?.ResultSum ?? 0) + c.CommonModifiers.Sum(m => m.ResultSum);
				default: return 0;
			}
		}
	}

	public class DeliveryOrder : Order, IDeliveryOrder, INewDeliveryOrderStub
	{
		public Guid DeliveryId { get; set; } = Guid.NewGuid();
		public string Phone { get; set; }
		public string OriginName { get; set; }
		public string Comment { get; set; }
		public DeliveryStatus DeliveryStatus { get; set; } = DeliveryStatus.New;
		public Client Client { get; set; }
		public AddressDto Address { get; set; }
		public DateTime ExpectedDeliverTime { get; set; }
	}

	public class Screen : IOrderEditScreen
	{
	}

	public class PayScreen : Screen, IOrderPayScreen
	{
	}
}
