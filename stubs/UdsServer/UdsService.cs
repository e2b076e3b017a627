// Stand-in of the UDS loyalty service's HTTP API: only the endpoints the plug-in calls, each answer
// computed from the request and the in-memory state. It listens on loopback only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UdsServer
{
	public class UdsService : IDisposable
	{
		private readonly object _sync = new object();
		private readonly HttpListener _listener = new HttpListener();
		private readonly Dictionary<string, JObject> _operationsByNonce = new Dictionary<string, JObject>();
		private readonly Dictionary<long, Operation> _operations = new Dictionary<long, Operation>();
		private readonly Dictionary<string, byte[]> _images = new Dictionary<string, byte[]>();
		private long _lastOperationId = 5000;
		private int _lastGoodId = 100;
		private int _lastImage;
		private int _lastVoucher;

		private class Operation
		{
			public Participant Participant;
			public decimal Total;
			public decimal PointsWrittenOff;
			public decimal Cashback;
			public decimal Refunded;
			public JObject Response;
		}

		public UdsService(UdsState state)
		{
			State = state;
			_lastGoodId = Math.Max(_lastGoodId, state.Goods.Select(g => g.Id).DefaultIfEmpty().Max());
		}

		public UdsState State { get; }
		public string Prefix { get; private set; }
		/// <summary>Requests as "METHOD path?query body", for a look at what the plug-in asked.</summary>
		private List<string> Requests { get; } = new List<string>();

		public string[] RequestLog()
		{
			lock (_sync) return Requests.ToArray();
		}

		public void Start(string prefix)
		{
			Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
			_listener.Prefixes.Add(Prefix);
			_listener.Start();
			new Thread(Listen) { IsBackground = true, Name = "UDS stand-in" }.Start();
		}

		public void Dispose() => _listener.Close();

		private void Listen()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				new Thread(() => Serve(context)) { IsBackground = true }.Start();
			}
		}

		private class Reply : Exception
		{
			public Reply(int status, string errorCode, string message) : base(message)
			{
				Status = status;
				ErrorCode = errorCode;
			}

			public int Status { get; }
			public string ErrorCode { get; }
		}

		private void Serve(HttpListenerContext context)
		{
			var request = context.Request;
			var path = request.Url.AbsolutePath.Trim('/');
			int status = 200;
			object body;
			try
			{
				var bytes = new MemoryStream();
				request.InputStream.CopyTo(bytes);
				lock (_sync)
				{
					Requests.Add($"{request.HttpMethod} {request.Url.PathAndQuery} {(path.StartsWith("uploads/") ? "" : Encoding.UTF8.GetString(bytes.ToArray()))}");
					body = Route(request.HttpMethod, path, request.QueryString, bytes.ToArray(), request.Headers["Authorization"]);
				}
			}
			catch (Reply reply)
			{
				status = reply.Status;
				body = new JObject { ["errorCode"] = reply.ErrorCode, ["message"] = reply.Message };
			}
			catch (Exception e) when (e is JsonException || e is FormatException || e is NullReferenceException || e is InvalidCastException)
			{
				status = 400;
				body = new JObject { ["errorCode"] = "badRequest", ["message"] = e.Message };
			}
			catch (Exception e)
			{
				status = 500;
				body = new JObject { ["errorCode"] = "internalError", ["message"] = e.Message };
			}
			var answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
			try
			{
				context.Response.StatusCode = status;
				context.Response.ContentType = "application/json; charset=utf-8";
				context.Response.ContentLength64 = answer.Length;
				context.Response.OutputStream.Write(answer, 0, answer.Length);
				context.Response.Close();
			}
			catch (Exception)
			{
				// the client has gone
			}
		}

		private object Route(string method, string path, System.Collections.Specialized.NameValueCollection query, byte[] bytes, string authorization)
		{
			var segments = path.Split('/');
			// The upload URL handed out by image-upload-url carries its own permission, as a signed URL does.
			if (method == "PUT" && segments.Length == 2 && segments[0] == "uploads" && _images.ContainsKey(segments[1]))
			{
				_images[segments[1]] = bytes;
				return new JObject();
			}
			var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{State.Login}:{State.Password}"));
			if (authorization != expected)
				throw new Reply(401, "unauthorized", "Unauthorized: wrong company id or API key");
			var content = Encoding.UTF8.GetString(bytes);
			var json = string.IsNullOrWhiteSpace(content) ? new JObject() : JObject.Parse(content);
			switch (method + " " + segments[0])
			{
				case "GET settings": return Settings();
				case "GET customers" when segments.Length == 2 && segments[1] == "find": return FindCustomer(query);
				case "POST operations" when segments.Length == 1: return Purchase(json);
				case "POST operations" when segments.Length == 2 && segments[1] == "voucher": return Voucher(json);
				case "POST operations" when segments.Length == 3 && segments[2] == "refund": return Refund(long.Parse(segments[1]), json);
				case "GET orders" when segments.Length == 1: return NewOrders(query["state"]);
				case "POST orders" when segments.Length == 2 && segments[1] == "processed": return Processed(json);
				case "POST goods-orders" when segments.Length == 3 && segments[2] == "complete": return Complete(long.Parse(segments[1]));
				case "GET goods" when segments.Length == 1: return GoodsList(query["nodeId"], query["max"], query["offset"]);
				case "POST goods" when segments.Length == 1: return AddGood(json);
				case "PUT goods" when segments.Length == 2: return UpdateGood(int.Parse(segments[1]), json);
				case "DELETE goods" when segments.Length == 2: return DeleteGood(int.Parse(segments[1]));
				case "POST image-upload-url": return ImageUploadUrl();
				default: throw new Reply(404, "notFound", $"No such endpoint: {method} /{path}");
			}
		}

		private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
		private static decimal Floor(decimal value) => Math.Floor(value * 100) / 100;
		private static decimal Number(JToken token) => token == null || token.Type == JTokenType.Null ? 0 : token.Value<decimal>();
		private static decimal Number(string text) => string.IsNullOrEmpty(text) ? 0 : decimal.Parse(text, CultureInfo.InvariantCulture);

		#region company and customers

		private JObject TierJson(Tier tier) => new JObject
		{
			["uid"] = tier.Uid,
			["name"] = tier.Name,
			["rate"] = tier.Rate,
			["maxScoresDiscount"] = tier.MaxScoresDiscount
		};

		/// <summary>
		/// purchaseByPhone and writeInvoice are fixed here, while the real service reports the
		/// company's own settings. Only tiers held by some participant are listed, so a tier nobody
		/// holds is missing.
		/// </summary>
		private JObject Settings() => new JObject
		{
			["id"] = State.Company.Id,
			["name"] = State.Company.Name,
			["baseDiscountPolicy"] = State.Company.BaseDiscountPolicy,
			["purchaseByPhone"] = true,
			["writeInvoice"] = false,
			["currency"] = State.Company.Currency,
			["slug"] = State.Company.Name?.ToLowerInvariant().Replace(' ', '-'),
			["loyaltyProgramSettings"] = new JObject
			{
				["maxScoresDiscount"] = State.Company.MaxScoresDiscount,
				["baseMembershipTier"] = TierJson(State.Company.BaseTier),
				["membershipTiers"] = new JArray(State.Participants.Where(p => p.Tier != null).Select(p => p.Tier.Uid).Distinct()
					.Select(uid => TierJson(State.Participants.First(p => p.Tier?.Uid == uid).Tier)))
			}
		};

		private Participant ByCode(string code)
		{
			code = code ?? "";
			var participant = State.Participants.FirstOrDefault(p => p.Codes.Contains(code))
				?? throw new Reply(404, "notFound", "Code not found or already used");
			return NotBlocked(participant);
		}

		private static Participant NotBlocked(Participant participant)
			=> participant.Blocked ? throw new Reply(400, "participantIsBlocked", "Participant is blocked") : participant;

		private Participant ByPhone(string phone)
			=> State.Participants.FirstOrDefault(p => p.Phone == phone);

		private JObject UserJson(Participant p) => new JObject
		{
			["uid"] = p.Uid,
			["displayName"] = p.DisplayName,
			["phone"] = p.Phone,
			["participant"] = new JObject
			{
				["id"] = p.Id,
				["points"] = p.Points,
				["discountRate"] = p.DiscountRate,
				["cashbackRate"] = p.CashbackRate,
				["dateCreated"] = p.DateCreated,
				["membershipTier"] = TierJson(p.Tier ?? State.Company.BaseTier)
			}
		};

		/// <summary>
		/// The purchase for a total: the discount from the discount rate on the total less the
		/// skipped part; points the guest may pay with, bounded by his balance and the programme's
		/// share; the cash left and the cashback accrued on it.
		/// </summary>
		private JObject PurchaseJson(Participant p, decimal total, decimal skip)
		{
			var loyaltyTotal = Math.Max(0, total - skip);
			var discount = Round(loyaltyTotal * p.DiscountRate / 100);
			var share = (p.Tier?.MaxScoresDiscount ?? State.Company.MaxScoresDiscount) / 100;
			var maxPoints = Math.Min(Floor(p.Points), Floor((loyaltyTotal - discount) * share));
			var cash = total - discount;
			var cashBack = Round(Math.Max(0, cash - skip) * p.CashbackRate / 100);
			return new JObject
			{
				["total"] = total,
				["skipLoyaltyTotal"] = skip,
				["maxPoints"] = Math.Max(0, maxPoints),
				["discountAmount"] = discount,
				["discountPercent"] = p.DiscountRate,
				["points"] = 0m,
				["pointsPercent"] = 0m,
				["netDiscount"] = discount,
				["netDiscountPercent"] = total == 0 ? 0 : Round(discount * 100 / total),
				["cash"] = cash,
				["cashTotal"] = cash,
				["cashBack"] = cashBack,
				["extras"] = new JObject { ["delivery"] = 0 }
			};
		}

		private JObject FindCustomer(System.Collections.Specialized.NameValueCollection query)
		{
			var total = Number(query["total"]);
			var skip = Number(query["skipLoyaltyTotal"]);
			Participant participant;
			string code = null;
			if (query["code"] != null)
			{
				participant = ByCode(query["code"]);
				code = query["code"];
			}
			else
			{
				participant = NotBlocked(ByPhone(query["phone"]) ?? throw new Reply(404, "notFound", $"Participant with phone '{query["phone"]}' not found"));
			}
			return new JObject { ["user"] = UserJson(participant), ["code"] = code, ["purchase"] = PurchaseJson(participant, total, skip) };
		}

		#endregion

		#region operations

		private JObject Purchase(JObject request)
		{
			var nonce = (string)request["nonce"];
			if (nonce != null && _operationsByNonce.TryGetValue(nonce, out var repeated))
				return repeated;
			var receipt = (JObject)request["receipt"] ?? throw new Reply(400, "badRequest", "receipt is required");
			Participant participant;
			var code = (string)request["code"];
			var phone = (string)(request["participant"] as JObject)?["phone"];
			if (!string.IsNullOrEmpty(code))
				participant = ByCode(code);
			else if (!string.IsNullOrEmpty(phone))
				participant = NotBlocked(ByPhone(phone) ?? Register(phone));
			else
				throw new Reply(400, "badRequest", "code or participant is required");

			var total = Number(receipt["total"]);
			var cash = Number(receipt["cash"]);
			var points = Number(receipt["points"]);
			var skip = Number(receipt["skipLoyaltyTotal"]);
			if (points < 0 || points > participant.Points)
				throw new Reply(400, "insufficientFunds", $"Not enough points: {participant.Points} available, {points} requested");
			var cashback = Round(Math.Max(0, cash - skip) * participant.CashbackRate / 100);
			participant.Points = participant.Points - points + cashback;

			var operation = new Operation { Participant = participant, Total = total, PointsWrittenOff = points, Cashback = cashback };
			operation.Response = new JObject
			{
				["id"] = ++_lastOperationId,
				["dateCreated"] = DateTime.UtcNow,
				["action"] = "PURCHASE",
				["state"] = "NORMAL",
				["customer"] = new JObject { ["id"] = participant.Id, ["uid"] = participant.Uid, ["displayName"] = participant.DisplayName },
				["cashier"] = request["cashier"],
				["receiptNumber"] = receipt["number"],
				["total"] = total,
				["cash"] = cash,
				["points"] = cashback - points
			};
			_operations[_lastOperationId] = operation;
			if (nonce != null)
				_operationsByNonce[nonce] = operation.Response;
			return operation.Response;
		}

		private Participant Register(string phone)
		{
			var participant = new Participant
			{
				Id = State.Participants.Select(p => p.Id).DefaultIfEmpty(1000UL).Max() + 1,
				Uid = Guid.NewGuid().ToString(),
				DisplayName = phone,
				Phone = phone,
				CashbackRate = State.Company.BaseTier.Rate
			};
			State.Participants.Add(participant);
			return participant;
		}

		/// <summary>
		/// A whole refund (no partialAmount) returns what the operation has not returned yet; a
		/// partial one returns that share of the total. The points written off come back and the
		/// cashback goes, in the same share.
		/// </summary>
		private JObject Refund(long id, JObject request)
		{
			if (!_operations.TryGetValue(id, out var operation))
				throw new Reply(404, "notFound", $"Operation {id} not found");
			var left = operation.Total - operation.Refunded;
			var amount = request["partialAmount"] == null || request["partialAmount"].Type == JTokenType.Null ? left : Number(request["partialAmount"]);
			if (left <= 0)
				throw new Reply(400, "operationAlreadyRefunded", $"Operation {id} is already refunded");
			if (amount <= 0 || amount > left)
				throw new Reply(400, "badRequest", $"Refund of {amount} exceeds the {left} left of operation {id}");
			var share = operation.Total == 0 ? 1 : amount / operation.Total;
			var points = Round(operation.PointsWrittenOff * share);
			var cashback = Round(operation.Cashback * share);
			operation.Participant.Points += points - cashback;
			operation.Refunded += amount;
			return new JObject
			{
				["id"] = ++_lastOperationId,
				["dateCreated"] = DateTime.UtcNow,
				["action"] = "REFUND",
				["origin"] = new JObject { ["id"] = id },
				["total"] = -amount,
				["points"] = points - cashback
			};
		}

		/// <summary>A voucher for a guest without the app: the base tier's cashback on the total less the skipped part.</summary>
		private JObject Voucher(JObject request)
		{
			var receipt = (JObject)request["receipt"] ?? throw new Reply(400, "badRequest", "receipt is required");
			var total = Number(receipt["total"]);
			var skip = Number(receipt["skipLoyaltyTotal"]);
			var code = $"V{DateTime.UtcNow:MMdd}{++_lastVoucher:D6}";
			return new JObject
			{
				["code"] = code,
				["qrCodeText"] = $"uds://qr/{code}",
				["expiresIn"] = DateTime.UtcNow.AddHours(24),
				["points"] = Round(Math.Max(0, total - skip) * State.Company.BaseTier.Rate / 100)
			};
		}

		#endregion

		#region delivery orders

		private JObject FindOrder(long id)
			=> State.DeliveryOrders.FirstOrDefault(o => (long)o["id"] == id) ?? throw new Reply(404, "notFound", $"Order {id} not found");

		private static string StateOf(JObject row) => (string)row["order"]["state"];

		private JObject NewOrders(string state)
		{
			var wanted = (state ?? "new").ToUpperInvariant();
			return new JObject { ["rows"] = new JArray(State.DeliveryOrders.Where(o => StateOf(o) == wanted)) };
		}

		private JObject Processed(JObject request)
		{
			var accepted = new JArray();
			foreach (var id in request["id"]?.Values<long>() ?? Enumerable.Empty<long>())
			{
				var row = State.DeliveryOrders.FirstOrDefault(o => (long)o["id"] == id);
				if (row == null || StateOf(row) != "NEW")
					continue;
				row["order"]["state"] = "PROCESSED";
				accepted.Add(id);
			}
			return new JObject { ["accepted"] = accepted };
		}

		private JObject Complete(long id)
		{
			var row = FindOrder(id);
			if (StateOf(row) != "PROCESSED")
				throw new Reply(400, "badRequest", $"Order {id} is {StateOf(row)}, not processed");
			row["order"]["state"] = "COMPLETED";
			return new JObject { ["transaction"] = new JObject { ["id"] = ++_lastOperationId }, ["order"] = row["order"] };
		}

		#endregion

		#region goods

		private JObject GoodJson(Good good) => new JObject
		{
			["id"] = good.Id,
			["name"] = good.Name,
			["externalId"] = good.ExternalId,
			["nodeId"] = good.NodeId,
			["data"] = good.Data
		};

		private JObject GoodsList(string nodeId, string max, string offset)
		{
			int? parent = string.IsNullOrEmpty(nodeId) ? (int?)null : int.Parse(nodeId);
			var rows = State.Goods.Where(g => g.NodeId == parent).ToList();
			var limit = string.IsNullOrEmpty(max) ? rows.Count : int.Parse(max);
			var skip = string.IsNullOrEmpty(offset) ? 0 : int.Parse(offset);
			return new JObject { ["rows"] = new JArray(rows.Skip(skip).Take(limit).Select(GoodJson)), ["total"] = rows.Count };
		}

		private int Depth(int? nodeId)
		{
			var depth = 0;
			for (var node = State.Goods.FirstOrDefault(g => g.Id == nodeId); node != null; node = State.Goods.FirstOrDefault(g => g.Id == node.NodeId))
				depth++;
			return depth;
		}

		private Good ReadGood(Good good, JObject request)
		{
			var nodeId = request["nodeId"]?.Type == JTokenType.Integer ? (int?)request["nodeId"] : null;
			if (nodeId.HasValue && State.Goods.All(g => g.Id != nodeId || (string)g.Data["type"] != "CATEGORY"))
				throw new Reply(400, "badRequest", $"Category {nodeId} not found");
			var data = (JObject)request["data"] ?? throw new Reply(400, "badRequest", "data is required");
			var type = (string)data["type"];
			if (type != "CATEGORY" && type != "ITEM" && type != "VARYING_ITEM")
				throw new Reply(400, "badRequest", $"Unknown type '{type}'");
			if (type == "CATEGORY" && Depth(nodeId) >= 2)
				throw new Reply(400, "badRequest", "Maximum number of subcategories exceeded");
			var name = (string)request["name"];
			if (string.IsNullOrWhiteSpace(name))
				throw new Reply(400, "badRequest", "name is required");
			if (type != "CATEGORY" && type != (string)good.Data?["type"] && good.Data != null)
				throw new Reply(400, "badRequest", "The type of a good cannot be changed");
			good.Name = name;
			good.ExternalId = (string)request["externalId"];
			good.NodeId = nodeId;
			good.Data = data;
			return good;
		}

		private JObject AddGood(JObject request)
		{
			var good = ReadGood(new Good(), request);
			good.Id = ++_lastGoodId;
			State.Goods.Add(good);
			return GoodJson(good);
		}

		private JObject UpdateGood(int id, JObject request)
			=> GoodJson(ReadGood(State.Goods.FirstOrDefault(g => g.Id == id) ?? throw new Reply(404, "notFound", $"Good {id} not found"), request));

		/// <summary>Deleting a category deletes what it holds.</summary>
		private JObject DeleteGood(int id)
		{
			var good = State.Goods.FirstOrDefault(g => g.Id == id) ?? throw new Reply(404, "notFound", $"Good {id} not found");
			State.Goods.Remove(good);
			foreach (var child in State.Goods.Where(g => g.NodeId == id).ToList())
				DeleteGood(child.Id);
			return new JObject();
		}

		private JObject ImageUploadUrl()
		{
			var imageId = $"img-{++_lastImage}";
			_images[imageId] = null;
			return new JObject { ["imageId"] = imageId, ["url"] = $"{Prefix}uploads/{imageId}" };
		}

		public bool HasImage(string imageId)
		{
			lock (_sync) return _images.TryGetValue(imageId, out var bytes) && bytes != null;
		}

		#endregion
	}
}
