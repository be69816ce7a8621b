/*
 * Builds a fresh in-memory Front and a message queue over a new store file, for the transport
 * tests. Static field initializers run in textual order before the static constructor body, so
 * DataFolder and CloudPort are set before the config that names them is written. The instance
 * constructor fills the Front's collections, then calls Front.Install, then opens the queue.
 * Command pushes a JSON request through IncomingMessageProcessor as an exchange would. Queued
 * reads back the unsent messages that the queue has persisted.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using braratroTransport.Utils;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Xunit;

namespace Brarovo.Tests.Transport
{
    /// <summary>
    /// The Front is one per process (PluginContext), so the plugin's tests run one after another.
    /// </summary>
    [CollectionDefinition("Front", DisableParallelization = true)]
    public class FrontCollection
    {
    }

    /// <summary>
    /// An in-memory Front filled with a terminal group, streets, a client, a courier, order types,
    /// products, a payment type, a delivery order and a table order, and a queue over a fresh store.
    /// </summary>
    public sealed class FrontFixture
    {
        /// <summary>
        /// The GUID suffix gives each process its own folder, so store files and config from
        /// another run are never picked up.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "brarovo-tests", "transport-" + Guid.NewGuid().ToString("N"));

        /// <summary>The loopback port of the cloud stand-in, which the config's bug report URL names.</summary>
        public static readonly int CloudPort = FreePort();

        /// <summary>
        /// Runs once per process, on first use of FrontFixture. It creates the folder, publishes it
        /// through BRAROVO_TRANSPORT_DATA and writes transport.config.json there. The handshake
        /// intervals are set in seconds, from 0.2 to 5 with a default of 0.5, and bug reports are
        /// limited to one every 60 minutes.
        /// </summary>
        static FrontFixture()
        {
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("BRAROVO_TRANSPORT_DATA", DataFolder);
            File.WriteAllText(Path.Combine(DataFolder, "transport.config.json"),
                "{ \"MinHandshakeIntervalSeconds\": 0.2, \"MaxHandshakeIntervalSeconds\": 5, \"DefaultHandshakeIntervalSeconds\": 0.5, " +
                $"\"BugReportIntervalMinutes\": 60, \"BugReportUrl\": \"http://127.0.0.1:{CloudPort}/bugreport\" }}");
        }

        /// <summary>
        /// Port 0 makes the OS pick a free loopback port; the listener is stopped at once so only
        /// the number is kept.
        /// </summary>
        private static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// xUnit creates a new test class instance for each test, and each one builds this fixture
        /// from its field initializer, so every test gets new GUIDs, a new FrontOperations and a
        /// new store file. CourierType, Client and Pizza are assigned before the delivery order
        /// that refers to them.
        /// </summary>
        public FrontFixture()
        {
            var city = new City { Id = Guid.NewGuid(), Name = "Springfield" };
            Front.Cities.Add(city);
            // ExternalId "CL-1" is the value StreetSearcher matches by ClassifierId in
            // AddressAndSearchTests.
            Front.Streets.Add(MainStreet = new Street { Id = Guid.NewGuid(), Name = "Main", City = city, ExternalId = "CL-1" });
            // Created a day back, so that a later client with the same name and phone counts as
            // newer in the CustomerSearcher test.
            Front.Clients.Add(Client = new Client { Id = Guid.NewGuid(), Name = "Ann", Surname = "Lee", Phone = "+100200", DateCreated = DateTime.Now.AddDays(-1) });
            Front.Users.Add(Courier = new User { Id = Guid.NewGuid(), Name = "Bob" });
            Front.OrderTypes.Add(new OrderType { Id = Guid.NewGuid(), Name = "Hall", OrderServiceType = OrderServiceType.Common });
            Front.OrderTypes.Add(CourierType = new OrderType { Id = Guid.NewGuid(), Name = "Courier", OrderServiceType = OrderServiceType.DeliveryByCourier });
            Front.Products.Add(Pizza = new Product { Id = Guid.NewGuid(), Name = "Pizza", Price = 10 });
            Front.PaymentTypes.Add(Card = new PaymentType { Id = Guid.NewGuid(), Name = "Card" });
            Front.TerminalGroup = new TerminalGroup { Id = Guid.NewGuid(), Name = "Main hall" };
            Front.Orders.Add(Delivery = new DeliveryOrder
            {
                Id = Guid.NewGuid(), Number = 1, DeliveryStatus = DeliveryStatus.New, OrderType = CourierType, Client = Client,
                ExpectedDeliverTime = DateTime.Now.AddHours(1), Items = { new OrderItem { Product = Pizza, Amount = 2, Price = 10 } }
            });
            Front.Orders.Add(TableOrder = new Order
            {
                Id = Guid.NewGuid(), Number = 2, Tables = { new Table { Number = 5, RestaurantSection = new RestaurantSection { Name = "Hall" } } },
                Items = { new OrderItem { Product = Pizza, Amount = 1, Price = 10 } }
            });
            // Called only after every collection and the terminal group are filled.
            Front.Install();
            // DataFolder is shared by every fixture, but each fixture gets its own file name, so
            // each test's queue starts empty.
            StoreFile = Path.Combine(DataFolder, Guid.NewGuid().ToString("N") + ".sdf");
            // MessageStoreTests passes 1 here instead of 64 and fills the store past it, which
            // makes it recreate the store.
            Queue = new MessagesQueueManager(StoreFile, 64);
        }

        public FrontOperations Front { get; } = new FrontOperations();
        public Street MainStreet { get; }
        public Client Client { get; }
        public User Courier { get; }
        public OrderType CourierType { get; }
        public Product Pizza { get; }
        public PaymentType Card { get; }
        public DeliveryOrder Delivery { get; }
        public Order TableOrder { get; }
        public string StoreFile { get; }
        public MessagesQueueManager Queue { get; }

        /// <summary>Runs a command the way the exchanges hand it on.</summary>
        public void Command(string route, object request, Guid? correlationId = null)
        {
            // Blocking with GetAwaiter().GetResult() means the command has finished before Command
            // returns. Any exception is rethrown directly, not wrapped in an AggregateException.
            new IncomingMessageProcessor(Queue).ProcessAsync(request.ToJson(), route, null, correlationId ?? Guid.NewGuid(), null).GetAwaiter().GetResult();
        }

        /// <summary>The messages waiting in the store, oldest first.</summary>
        public List<Message> Queued(string route = null)
        {
            // Opens its own SqlCe connection to the store file, so it sees what the queue has
            // persisted. A null route returns every unsent message.
            using (var context = new MessageStorageContext(new SqlCeConnection("Data Source=" + StoreFile)))
                return context.LoadAllNotSentMessages().Where(m => route == null || m.Route == route).ToList();
        }
    }
}
