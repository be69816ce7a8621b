/*
 * Loads a JSON data file into the in-memory Front, creates the transport plugin against it and
 * reads console commands until input ends. Load turns the file's flat records into Front objects
 * and resolves cities, products, order types, clients and streets by id, so those collections are
 * filled before orders are built. The commands list the Front's orders or change one and notify
 * the Front, while the plugin's workers run until the using block disposes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.Transport;
using Brarovo.Front.Localization.Resources;
using Newtonsoft.Json;

namespace FrontHost
{
    /// <summary>
    /// Plays the Front: fills the in-memory Front from a JSON data file, creates the plugin and runs
    /// until standard input closes or an empty line. "status" clicks the plugin's button,
    /// "orders" lists the orders, "problem N TEXT" marks delivery order N as a problem at the Front.
    /// Usage: FrontHost.exe [DATA.json]
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Without an argument, the data file is front-data.json next to the executable.
            var file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "front-data.json");
            var front = Load(JsonConvert.DeserializeObject<FrontData>(File.ReadAllText(file)));
            // Install runs before the plugin is created, because the plugin's constructor already
            // logs and starts its workers.
            front.Install();

            // Leaving the using block disposes the plugin, which cancels its workers and waits up
            // to ten seconds for them.
            using (new TransportPlugin())
            {
                string line;
                // ReadLine gives null when input is closed, so the loop ends both at end of input
                // and on an empty line.
                while (!string.IsNullOrEmpty(line = Console.ReadLine()))
                {
                    // The line splits into at most three parts, so the problem text keeps its
                    // spaces: "problem 12 courier late" gives problem, 12 and "courier late".
                    var words = line.Split(new[] { ' ' }, 3);
                    if (words[0] == "status")
                        front.ClickButton(TransportLocalResources.TransportButton);
                    else if (words[0] == "orders")
                        foreach (var order in front.Orders)
                            Console.WriteLine($"ORDER {order.Number} {order.Id} {order.Status} {(order as DeliveryOrder)?.DeliveryStatus} sum {order.ResultSum:F2} " +
                                              $"courier {(order as DeliveryOrder)?.Courier?.Name} problem {(order as DeliveryOrder)?.ProblemComment}");
                    else if (words[0] == "problem" && words.Length == 3 && front.Orders.FirstOrDefault(o => o.Number.ToString() == words[1]) is DeliveryOrder changed)
                    {
                        // Reached only for an order number that belongs to a delivery order. The
                        // first order whose number matches is changed, and any other input prints
                        // the help line.
                        changed.HasProblem = true;
                        changed.ProblemComment = words[2];
                        front.NotifyChanged(changed);
                    }
                    else
                        Console.WriteLine("Commands: status, orders, problem N TEXT; an empty line stops.");
                }
            }
        }

        private static FrontOperations Load(FrontData data)
        {
            var front = new FrontOperations
            {
                TerminalGroup = data.TerminalGroup,
                Restaurant = data.Restaurant ?? new Restaurant(),
                TransportSettings = new TransportSettings { ServerUri = data.TransportServerUri },
                OrganizationFingerprint = data.OrganizationFingerprint ?? new byte[0]
            };
            // Catalogs are added before orders, since building an order looks up its products,
            // order type, client and street in them.
            front.Users.AddRange(data.Users);
            front.Cities.AddRange(data.Cities);
            front.Regions.AddRange(data.Regions);
            front.OrderTypes.AddRange(data.OrderTypes);
            front.Products.AddRange(data.Products);
            front.PaymentTypes.AddRange(data.PaymentTypes);
            // Each street's city is looked up in the file's cities by CityId; a missing or unknown
            // id leaves City null.
            front.Streets.AddRange(data.Streets.Select(s => new Street { Id = s.Id, Name = s.Name, ExternalId = s.ExternalId, City = data.Cities.FirstOrDefault(c => c.Id == s.CityId) }));
            front.Clients.AddRange(data.Clients);
            foreach (var order in data.Orders)
            {
                // Prices come from the product catalog, not the file: 2 of a product priced 3.50
                // gives an item with amount 2 and price 3.50.
                var items = order.Items.Select(i => new OrderItem { Product = front.GetProductById(i.ProductId), Amount = i.Amount, Price = front.GetProductById(i.ProductId).Price }).ToList();
                // Orders without an order type become table orders in a section named Hall, with
                // one table per number in Tables.
                if (order.OrderTypeId == null)
                {
                    front.Orders.Add(new Order { Id = order.Id, Number = order.Number, Items = items, Tables = order.Tables.Select(n => new Table { Number = n, RestaurantSection = new RestaurantSection { Name = "Hall" } }).ToList() });
                    continue;
                }
                // First throws if the order type id is not among the loaded order types. The
                // expected delivery time is set one hour after loading.
                front.Orders.Add(new DeliveryOrder
                {
                    Id = order.Id, Number = order.Number, Items = items, DeliveryStatus = order.DeliveryStatus, Phone = order.Phone,
                    OrderType = front.OrderTypes.First(t => t.Id == order.OrderTypeId), Client = front.TryGetClientById(order.ClientId ?? Guid.Empty),
                    ExpectedDeliverTime = DateTime.Now.AddHours(1),
                    Address = new DeliveryAddress { Street = front.TryGetStreetById(order.StreetId ?? Guid.Empty), House = order.House }
                });
            }
            return front;
        }

        /// <summary>
        /// Shape of the data file. The lists start empty, so arrays absent from the JSON give empty
        /// collections.
        /// </summary>
        private sealed class FrontData
        {
            public string TransportServerUri { get; set; }
            public byte[] OrganizationFingerprint { get; set; }
            public TerminalGroup TerminalGroup { get; set; }
            public Restaurant Restaurant { get; set; }
            public List<User> Users { get; set; } = new List<User>();
            public List<City> Cities { get; set; } = new List<City>();
            public List<Region> Regions { get; set; } = new List<Region>();
            public List<StreetData> Streets { get; set; } = new List<StreetData>();
            public List<Client> Clients { get; set; } = new List<Client>();
            public List<OrderType> OrderTypes { get; set; } = new List<OrderType>();
            public List<Product> Products { get; set; } = new List<Product>();
            public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
            public List<OrderData> Orders { get; set; } = new List<OrderData>();
        }

        private sealed class StreetData
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public Guid? CityId { get; set; }
            public string ExternalId { get; set; }
        }

        private sealed class OrderData
        {
            public Guid Id { get; set; }
            public int Number { get; set; }
            public Guid? OrderTypeId { get; set; }
            public Guid? ClientId { get; set; }
            public string Phone { get; set; }
            public Guid? StreetId { get; set; }
            public string House { get; set; }
            public DeliveryStatus DeliveryStatus { get; set; }
            public int[] Tables { get; set; } = new int[0];
            public List<ItemData> Items { get; set; } = new List<ItemData>();
        }

        private sealed class ItemData
        {
            public Guid ProductId { get; set; }
            public decimal Amount { get; set; }
        }
    }
}
