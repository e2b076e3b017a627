// Stand-in of the terminal's plug-in API (Resto.Front.Api): the edit session. Changes are collected
// and applied together on IOperationService.SubmitChanges (see Terminal/EditSession.cs).
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors.Stubs
{
	/// <summary>An order in an edit session: an existing IOrder or one created in the session.</summary>
	public interface IOrderStub
	{
	}

	public interface INewDeliveryOrderStub : IOrderStub
	{
	}

	public interface IClientStub
	{
	}

	public interface IOrderGuestItemStub
	{
	}

	public interface IOrderItemStub
	{
	}

	public interface IOrderProductItemStub : IOrderItemStub
	{
	}

	public interface IOrderCompoundItemStub : IOrderItemStub
	{
	}

	public interface IPaymentItemStub
	{
	}
}

namespace Resto.Front.Api.Editors
{
	public interface IEditSession
	{
		IClientStub CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated);
		INewDeliveryOrderStub CreateDeliveryOrder(Guid? id, DateTime createdTime, string phone, AddressDto address, DateTime expectedDeliverTime, IOrderType orderType, IClientStub client);
		void ChangeOrderOriginName(string originName, IOrderStub order);
		void ChangeDeliveryComment(string comment, INewDeliveryOrderStub order);
		IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);
		IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size, int position, decimal? price);
		IOrderCompoundItemStub AddOrderCompoundItem(IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size);
		void AddPrimaryComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem, decimal? price);
		void ChangeOrderCookingItemAmount(decimal amount, IOrderItemStub item, IOrderStub order);
		void ChangeOrderItemComment(string comment, IOrderStub order, IOrderItemStub item);
		IPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessedExternally, string additionalData, IPointOfSale pointOfSale, IPaymentType paymentType, IOrderStub order);
		IPaymentItemStub AddPreliminaryPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrderStub order);
		IPaymentItemStub AddPaymentItem(decimal sum, string additionalData, IPaymentType paymentType, IOrderStub order);
		void ChangePaymentItemSum(decimal sum, decimal sumWithoutRounding, decimal maxSum, IPaymentItemStub paymentItem, IOrderStub order);
		void DeletePaymentItem(IPaymentItemStub paymentItem, IOrderStub order);
		void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order);
		void DeleteDiscount(IDiscountItem discountItem, IOrderStub order);
		void AddOrderExternalData(string key, string value, IOrderStub order);
		void DeleteOrderExternalData(string key, IOrderStub order);
	}

	public interface ISubmittedEntities
	{
		IDeliveryOrder Get(INewDeliveryOrderStub order);
		IPaymentItem Get(IPaymentItemStub paymentItem);
	}
}
