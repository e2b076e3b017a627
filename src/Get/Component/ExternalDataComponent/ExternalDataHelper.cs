using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Get.Component.ExternalDataComponent
{
	/// <summary>
	/// Keeps values in the order's external data as JSON under a key, through the terminal's
	/// operations. A refusal of the terminal becomes an ExternalDataComponentException with its message.
	/// </summary>
	public static class ExternalDataHelper
	{
		public static IOrder GetUpdatedOrder(this IOrder order) => PluginContext.Operations.GetOrderById(order.Id);

		public static bool ExternalDataContains(this IOrder order, string key)
			=> PluginContext.Operations.TryGetOrderExternalDataByKey(order, key) != null;

		/// <summary>
		/// False, with the default value, when the key is missing or its value does not read as T.
		/// </summary>
		public static bool ExternalDataTryGetByKey<T>(this IOrder order, string key, out T value)
		{
			value = default(T);
			var json = PluginContext.Operations.TryGetOrderExternalDataByKey(order, key);
			if (json == null)
				return false;
			try
			{
				value = JsonConvert.DeserializeObject<T>(json);
				return true;
			}
			catch (JsonException)
			{
				return false;
			}
		}

		/// <summary>
		/// Writes the value under the key, replacing the one stored there.
		/// </summary>
		public static void ExternalDataAddOrUpdate<T>(this IOrder order, IOperationService operationService, ICredentials credentials, string key, T value)
			=> Submit(order, operationService, credentials, key, JsonConvert.SerializeObject(value));

		public static void ExternalDataDelete(this IOrder order, IOperationService operationService, ICredentials credentials, string key)
			=> Submit(order, operationService, credentials, key, null);

		/// <summary>
		/// The awaitable form of ExternalDataAddOrUpdate; the value is written before it returns.
		/// </summary>
		public static Task ExternalDataTryAdd<T>(this IOrder order, ICredentials credentials, string key, T value)
		{
			ExternalDataAddOrUpdate(order, PluginContext.Operations, credentials, key, value);
			return Task.CompletedTask;
		}

		public static Task ExternalDataTryDelete(this IOrder order, ICredentials credentials, string key)
		{
			ExternalDataDelete(order, PluginContext.Operations, credentials, key);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Deletes the stored value, if any, and adds the new one unless it is null, in one edit session.
		/// </summary>
		private static void Submit(IOrder order, IOperationService operationService, ICredentials credentials, string key, string json)
		{
			try
			{
				var session = operationService.CreateEditSession();
				if (ExternalDataContains(order, key))
					session.DeleteOrderExternalData(key, order);
				if (json != null)
					session.AddOrderExternalData(key, json, order);
				operationService.SubmitChanges(credentials, session);
			}
			catch (Exception e)
			{
				throw new ExternalDataComponentException(e.Message, e);
			}
		}
	}

	public class ExternalDataComponentException : Exception
	{
		public ExternalDataComponentException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
