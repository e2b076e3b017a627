// Stand-in of the terminal's plug-in API (Resto.Front.Api), written from the plug-in's calls only.
// The terminal behind PluginContext is the in-memory one in Terminal/.
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
	public static class PluginContext
	{
		public static IOperationService Operations { get; set; }
		public static INotificationService Notifications { get; set; }
		public static ILog Log { get; set; }
		public static IIntegrationService Integration { get; set; }
	}

	public interface IFrontPlugin : IDisposable
	{
	}

	public interface IReceiptPrinter
	{
	}

	public interface ILog
	{
		void Info(string message);
		void Warn(string message);
		void Error(string message);
		void Error(string message, Exception exception);
	}

	public interface IIntegrationService
	{
		string GetDataStorageDirectoryPath();
	}

	public interface IPaymentProcessor : IDisposable
	{
		string PaymentSystemKey { get; }
		string PaymentSystemName { get; }
		void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
		void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
		void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
		void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
		void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
	}

	public interface IOperationService
	{
		// terminal
		ITerminal GetHostTerminal();
		IHostTerminalSettings GetHostTerminalSettings();
		IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();
		bool IsAllCafeSessionsClosed();
		ICredentials AuthenticateByPin(string pin);
		void AddErrorMessage(string message, string title);

		// plug-in registrations
		IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> action);
		IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> action);
		(Guid buttonId, IDisposable subscription) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder, IOperationService, IViewManager, (Guid buttonId, string caption, bool isChecked, string iconGeometry))> action);
		void UpdatePaymentScreenButtonState(Guid buttonId, string caption, bool? isChecked, bool? isEnabled, string iconGeometry);
		IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);

		// orders
		IOrder GetOrderById(Guid orderId);
		IDeliveryOrder GetDeliveryOrderById(Guid orderId);
		string TryGetOrderExternalDataByKey(IOrder order, string key);
		IEditSession CreateEditSession();
		ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession);
		void CancelBill(ICredentials credentials, IOrder order);

		// catalogue
		IReadOnlyList<IProduct> GetActiveProducts();
		IProduct GetProductById(Guid productId);
		IProduct TryGetProductById(Guid productId);
		IReadOnlyList<IProductGroup> GetProductGroups();
		IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale);
		decimal GetPrice(IProduct product, IProductSize size, IOrderType orderType, DateTime time);
		IReadOnlyDictionary<IProduct, decimal> GetProductsRemainingAmounts();
		byte[] TryGetProductMenuImage(IProduct product);
		IReadOnlyList<IPaymentType> GetPaymentTypes();
		IPaymentType GetPaymentTypeById(Guid paymentTypeId);
		IReadOnlyList<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor);
		IReadOnlyList<IDiscountType> GetDiscountTypes();
		IDiscountType GetDiscountTypeById(Guid discountTypeId);
		IReadOnlyList<IOrderType> GetOrderTypes();

		// delivery
		IFrontDeliverySettings GetFrontDeliverySettings();
		IReadOnlyList<IStreet> SearchStreets(string name);
		IReadOnlyList<IRegion> GetRegions();
		IClient TryGetClientById(Guid clientId);
		IClient TryGetClientByPhone(ICredentials credentials, string phone);
	}

	public interface INotificationService
	{
		IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
		IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
		IObservable<(IOrder Order, IUser User)> BeforeDeleteOrder { get; }
		IObservable<(IOrder Order, IUser User, IOperationService Operations, IViewManager ViewManager)> BeforeOrderBill { get; }
		IObservable<(IOrder Order, IUser User)> OrderBillCancelled { get; }
		IObservable<(IOrder Order, IPointOfSale PointOfSale, IOperationService Operations, IViewManager ViewManager, INavigatingToPaymentScreenOperationContext Context)> NavigatingToPaymentScreen { get; }
		IObservable<IScreen> ScreenChanged { get; }
		IObservable<(IReceiptPrinter Printer, IViewManager ViewManager)> CafeSessionClosing { get; }
		IObservable<(IReceiptPrinter Printer, IViewManager ViewManager)> CafeSessionOpening { get; }
		IChequePrinting<BillCheque> BillChequePrinting { get; }
		IChequePrinting<CashCheque> CashChequePrinting { get; }
	}

	/// <summary>
	/// A printing notification whose handlers answer with additions to the cheque of an order
	/// (null for none).
	/// </summary>
	public interface IChequePrinting<TCheque>
	{
		IDisposable Subscribe(Func<Guid, TCheque> handler);
	}
}

namespace Resto.Front.Api.Attributes
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class PluginLicenseModuleIdAttribute : Attribute
	{
		public PluginLicenseModuleIdAttribute(int moduleId) { }
	}
}

namespace Resto.Framework.Attributes.JetBrains
{
	[AttributeUsage(AttributeTargets.All)]
	public sealed class UsedImplicitlyAttribute : Attribute
	{
	}
}

namespace Resto.Front.Api.OperationContexts
{
	public interface INavigatingToPaymentScreenOperationContext
	{
	}
}

namespace Resto.Front.Api.UI
{
	using Resto.Front.Api.Data.View;

	public interface IViewManager
	{
		void ShowOkPopup(string title, string message);
		void ShowErrorPopup(string message);
		int ShowChooserPopup(string title, List<string> items);
		IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
	}
}

namespace Resto.Front.Api.Exceptions
{
	public class EntityAlreadyInUseException : Exception
	{
		public EntityAlreadyInUseException(string message) : base(message) { }
	}

	public class EntityModifiedException : Exception
	{
		public EntityModifiedException(string message) : base(message) { }
	}

	public class ConstraintViolationException : Exception
	{
		public ConstraintViolationException(string message) : base(message) { }
	}

	public class PaymentActionFailedException : Exception
	{
		public PaymentActionFailedException(string message) : base(message) { }
	}
}
