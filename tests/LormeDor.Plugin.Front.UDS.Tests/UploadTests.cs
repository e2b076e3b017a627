/*
 * Checks how the nomenclature sender mirrors terminal groups and products onto the goods of the
 * in-process UDS service. Each test waits for the automatic first run, then edits the terminal
 * data and runs a sender by hand. A finally block restores the data so the other tests on the
 * shared fixture see the original menu. The tests then check the service's goods and request log.
 */
using System;
using System.Linq;
using LormeDor.Plugin.Front.UDS.NomenclatureSendingService;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Terminal;
using UdsServer;
using Xunit;

namespace LormeDor.Plugin.Front.UDS.Tests
{
	/// <summary>The terminal's groups and products mirrored onto the UDS goods catalogue.</summary>
	public class UploadTests : PluginTest
	{
		public UploadTests(PluginFixture host) : base(host) { }

		/// <summary>
		/// Returns null when no good has the name, which the tests use to check that something was
		/// not uploaded or is no longer there.
		/// </summary>
		private Good Good(string name) => Host.Uds.State.Goods.SingleOrDefault(g => g.Name == name);

		private ProductGroup Group(string name) => T.Data.Groups.Single(g => g.Name == name);

		/// <summary>The first run, 5 seconds after the start.</summary>
		private void FirstUpload() => WaitUntil(() => T.LogLines.ToArray().Any(l => l.EndsWith("[Nomenclature Sender] Done.")), 60);

		[Fact]
		public void MenuUpload_MirrorsTheGroups_AndALaterRunAppliesTheChanges()
		{
			// Waiting for the automatic run means the goods exist before they are checked.
			FirstUpload();
			var kitchen = Good("Кухня");
			// A top-level group has no parent node, and a nested group points at its parent's
			// good.
			Assert.Null(kitchen.NodeId);
			Assert.Equal(kitchen.Id, Good("Пицца").NodeId);
			Assert.Null(Good("Упаковка"));
			Assert.Null(Good("Пакет"));
			Assert.Null(Good("Доставка (delivery)"));

			var borscht = Good("Борщ");
			// A plain product becomes a piece item that carries its price and has its group's good
			// as parent.
			Assert.Equal(("ITEM", "PIECE", 250m, kitchen.Id), ((string)borscht.Data["type"], (string)borscht.Data["measurement"], (decimal)borscht.Data["price"], borscht.NodeId.Value));
			Assert.True(Host.Uds.HasImage((string)borscht.Data["photos"].Single()));
			var cheese = Good("Сыр весовой").Data;
			Assert.Equal(("GRAM", 500m, 100m, 1.2m), ((string)cheese["measurement"], (decimal)cheese["minQuantity"], (decimal)cheese["increment"], (decimal)cheese["price"]));
			var pizza = Good("Маргарита").Data;
			Assert.Equal("VARYING_ITEM", (string)pizza["type"]);
			// A product with sizes becomes a varying item with one variant per size, in the listed
			// order.
			Assert.Equal(new[] { "25 см:450", "30 см:550" }, pizza["variants"].Select(v => $"{v["name"]}:{(decimal)v["price"]}"));
			Assert.Equal(0, (int)Good("Кофе").Data["inventory"]["inStock"]);
			Assert.Equal(JTokenType.Null, Good("Морс").Data["inventory"]["inStock"].Type);

			var bar = Group("Бар");
			var tea = (Product)T.FindProduct("Чай");
			var lemonade = (Product)T.FindProduct("Лимонад");
			// The ids are taken before the edits, so the checks below can tell a good updated in
			// place from one that was recreated.
			var (barId, teaId, pizzaId, morsId, lemonadeId) = (Good("Бар").Id, Good("Чай").Id, Good("Маргарита").Id, Good("Морс").Id, Good("Лимонад").Id);
			var pizzasId = Good("Пицца").Id;
			// Only requests after this count belong to the manual run.
			var requests = Host.Uds.RequestLog().Length;
			bar.Name = "Напитки";
			Group("Пицца").ParentId = bar.Id;
			T.FindProduct("Морс").Price = 110;
			var largePizza = new ProductSize { Id = Guid.NewGuid(), Name = "35 см", MenuIndex = 2, Price = 650 };
			((Product)T.FindProduct("Маргарита")).Scale.Sizes.Add(largePizza);
			tea.Scale = new ProductScale { Id = Guid.NewGuid(), Name = "Объём", Sizes = { new ProductSize { Id = Guid.NewGuid(), Name = "0.3 л", Price = 80 }, new ProductSize { Id = Guid.NewGuid(), Name = "0.5 л", MenuIndex = 1, Price = 120 } } };
			T.Data.Products.Remove(lemonade);
			try
			{
				new NomenclatureSender().Start();
			}
			finally
			{
				bar.Name = "Бар";
				Group("Пицца").ParentId = Group("Кухня").Id;
				T.FindProduct("Морс").Price = 100;
				((Product)T.FindProduct("Маргарита")).Scale.Sizes.Remove(largePizza);
				tea.Scale = null;
				T.Data.Products.Add(lemonade);
			}

			Assert.Equal(barId, Good("Напитки").Id);
			Assert.Equal(barId, Good("Пицца").NodeId);
			Assert.Equal((morsId, 110m), (Good("Морс").Id, (decimal)Good("Морс").Data["price"]));
			// Giving tea a scale turns it from an item into a varying item. The expected requests
			// show it deleted and created anew, hence the new id.
			Assert.NotEqual(teaId, Good("Чай").Id);
			Assert.Equal("VARYING_ITEM", (string)Good("Чай").Data["type"]);
			Assert.Null(Good("Лимонад"));
			Assert.Equal(pizzaId, Good("Маргарита").Id);
			Assert.Equal(new[] { "25 см:450", "30 см:550", "35 см:650" }, Good("Маргарита").Data["variants"].Select(v => $"{v["name"]}:{(decimal)v["price"]}"));
			// Keeps each entry up to its second space, which is the method and path of a PUT or
			// DELETE.
			var changes = Host.Uds.RequestLog().Skip(requests).Where(r => r.StartsWith("PUT /goods") || r.StartsWith("DELETE")).Select(r => r.Substring(0, r.IndexOf(' ', r.IndexOf(' ') + 1)));
			// Both sides are sorted, so order doesn't matter, but the set must match exactly:
			// goods left unchanged get no PUT.
			Assert.Equal(new[] { $"DELETE /goods/{teaId}", $"DELETE /goods/{lemonadeId}", $"PUT /goods/{barId}", $"PUT /goods/{pizzasId}", $"PUT /goods/{pizzaId}", $"PUT /goods/{morsId}" }.OrderBy(c => c), changes.OrderBy(c => c));
		}

		[Fact]
		public void MenuUpload_ReadsACategoryOfMoreThanAPage_PageByPage()
		{
			FirstUpload();
			var pastry = new ProductGroup { Id = Guid.NewGuid(), Name = "Выпечка", ParentId = Group("Бар").Id, Data = T.Data };
			var buns = Enumerable.Range(1, 51).Select(i => new Product { Id = Guid.NewGuid(), Name = $"Булочка {i}", GroupId = pastry.Id, Price = 50 }).ToArray();
			T.Data.Groups.Add(pastry);
			T.Data.Products.AddRange(buns);
			try
			{
				new NomenclatureSender().Start();
				new NomenclatureSender().Start();
				// The second run must read back all 51 goods from the first run. A count above 51
				// would mean goods it failed to read were created again.
				Assert.Equal(51, Host.Uds.State.Goods.Count(g => g.NodeId == Good("Выпечка").Id));
			}
			finally
			{
				T.Data.Groups.Remove(pastry);
				buns.ToList().ForEach(p => T.Data.Products.Remove(p));
				// This run removes the category from the service, so no leftovers reach later
				// tests.
				new NomenclatureSender().Start();
			}
			Assert.Null(Good("Выпечка"));
		}

		[Fact]
		public void MenuUpload_ReportsAndSkipsInvalidProducts_AndATooDeepCategory()
		{
			FirstUpload();
			var bar = Group("Бар").Id;
			var pizza = Group("Пицца").Id;
			var mini = new ProductGroup { Id = Guid.NewGuid(), Name = "Мини-пиццы", ParentId = pizza, Data = T.Data };
			// Each product breaks one rule: an unknown measurement, a minimum that is not a
			// multiple of the increment, a zero increment, a price below the minimum, a zero
			// price, or a group at a third level.
			var invalid = new[]
			{
				new Product { Id = Guid.NewGuid(), Name = "Квас", GroupId = bar, Price = 90, DescriptionForeign = "measurement: BARREL" },
				new Product { Id = Guid.NewGuid(), Name = "Орехи", GroupId = bar, Price = 900, DescriptionForeign = "measurement: KILOGRAM minQuantity: 0.5 increment: 0.3" },
				new Product { Id = Guid.NewGuid(), Name = "Крупа", GroupId = bar, Price = 300, DescriptionForeign = "measurement: KILOGRAM minQuantity: 0.5 increment: 0" },
				new Product { Id = Guid.NewGuid(), Name = "Специи", GroupId = bar, Price = 5, DescriptionForeign = "measurement: KILOGRAM minQuantity: 0.1 increment: 0.1" },
				new Product { Id = Guid.NewGuid(), Name = "Вода", GroupId = bar, Price = 0 },
				new Product { Id = Guid.NewGuid(), Name = "Мини-маргарита", GroupId = mini.Id, Price = 200 }
			};
			// Messages before this count belong to earlier runs.
			var messages = T.Messages.Count;
			T.Data.Groups.Add(mini);
			T.Data.Products.AddRange(invalid);
			try
			{
				new NomenclatureSender().Start();
			}
			finally
			{
				T.Data.Groups.Remove(mini);
				invalid.ToList().ForEach(p => T.Data.Products.Remove(p));
			}

			var reported = MessagesSince(messages);
			Assert.Contains("[UDS Plugin] Unable to convert 'BARREL' in 'Квас'. Check foreign description of product in Iiko Office.", reported);
			Assert.Contains("[UDS Plugin] MinQuantity must be multiply increment in 'Орехи'.", reported);
			Assert.Contains("[UDS Plugin] MinQuantity must be multiply increment in 'Крупа'.", reported);
			Assert.Contains("[UDS Plugin] Price of 'Специи' in description is lower than minimum price '10'.", reported);
			Assert.Contains("[UDS Plugin] Не удалось добавить категорию. Допустимая глубина вложенности категорий на сайте - 2 уровня.", reported);
			// None of the rejected products, and not the too-deep group either, reached the
			// service.
			Assert.All(invalid.Select(p => p.Name).Concat(new[] { mini.Name }), name => Assert.Null(Good(name)));
		}
	}
}
