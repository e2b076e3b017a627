// Stand-in of the UDS loyalty service: its state (company, participants, delivery orders, goods),
// seeded from the JSON data file and then kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UdsServer
{
	public class UdsState
	{
		public string Login { get; set; }
		public string Password { get; set; }
		public Company Company { get; set; } = new Company();
		public List<Participant> Participants { get; set; } = new List<Participant>();
		/// <summary>Orders in the shape of the service's "orders" rows: { id, date_created, order: { ... } }.</summary>
		public List<JObject> DeliveryOrders { get; set; } = new List<JObject>();
		public List<Good> Goods { get; set; } = new List<Good>();

		public static UdsState Load(string path) => JsonConvert.DeserializeObject<UdsState>(File.ReadAllText(path));
	}

	public class Company
	{
		public long Id { get; set; }
		public string Name { get; set; }
		public string Currency { get; set; } = "RUB";
		/// <summary>APPLY_DISCOUNT or CHARGE_SCORES.</summary>
		public string BaseDiscountPolicy { get; set; } = "CHARGE_SCORES";
		/// <summary>The share of a purchase, in per cent, that points may pay at most.</summary>
		public decimal MaxScoresDiscount { get; set; } = 50;
		public Tier BaseTier { get; set; } = new Tier();
	}

	public class Tier
	{
		public string Uid { get; set; } = "base";
		public string Name { get; set; } = "Базовый";
		/// <summary>Cashback (CHARGE_SCORES) or discount (APPLY_DISCOUNT) rate in per cent.</summary>
		public decimal Rate { get; set; } = 5;
		public decimal? MaxScoresDiscount { get; set; }
	}

	public class Participant
	{
		public ulong Id { get; set; }
		public string Uid { get; set; }
		public string DisplayName { get; set; }
		public string Phone { get; set; }
		/// <summary>Codes the guest shows (as digits or in a QR link); each finds this participant.</summary>
		public List<string> Codes { get; set; } = new List<string>();
		public decimal Points { get; set; }
		public decimal DiscountRate { get; set; }
		public decimal CashbackRate { get; set; }
		public Tier Tier { get; set; }
		public bool Blocked { get; set; }
		public DateTime DateCreated { get; set; } = DateTime.UtcNow;
	}

	public class Good
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public string ExternalId { get; set; }
		public int? NodeId { get; set; }
		public JObject Data { get; set; }
	}
}
