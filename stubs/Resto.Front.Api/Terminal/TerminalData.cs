// Stand-in of the terminal: its catalogue and settings, read from the host's JSON data file.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Resto.Front.Api.Terminal
{
	public class TerminalData
	{
		public TerminalInfo Terminal { get; set; } = new TerminalInfo();
		public List<PointOfSale> PointsOfSale { get; set; } = new List<PointOfSale>();
		public List<User> Users { get; set; } = new List<User>();
		public List<ProductGroup> Groups { get; set; } = new List<ProductGroup>();
		public List<Product> Products { get; set; } = new List<Product>();
		public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
		public List<DiscountType> DiscountTypes { get; set; } = new List<DiscountType>();
		public List<OrderType> OrderTypes { get; set; } = new List<OrderType>();
		public List<Street> Streets { get; set; } = new List<Street>();
		public List<Region> Regions { get; set; } = new List<Region>();
		public DeliverySettings DeliverySettings { get; set; } = new DeliverySettings();
		public List<Client> Clients { get; set; } = new List<Client>();

		public static TerminalData Load(string path)
		{
			var data = JsonConvert.DeserializeObject<TerminalData>(File.ReadAllText(path));
			data.Groups.ForEach(g => g.Data = data);
			return data;
		}
	}
}
