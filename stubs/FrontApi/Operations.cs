// Stand-in for the Front program's plugin API: PluginContext, the operation service, edit sessions
// and notifications. An in-memory Front that a host (examples/FrontHost, a test) fills with data;
// edit sessions stage changes and apply them on SubmitChanges; printing, notifications and messages
// go to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api
{
    /// <summary>A plugin the Front creates at start and disposes at shutdown.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetApplicationVersion();
    }

    /// <summary>The Front's services, set by the host before it creates the plugin.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    public interface INotificationService
    {
        event Action<IDeliveryOrder> DeliveryOrderChanged;
        event Action<IOrder> TableOrderChanged;
        event Action<IClient> ClientChanged;
    }

    public interface IPluginsMenu
    {
        IDisposable Add(string caption, Action<IOperationService> onClick);
    }

    public sealed class SubmittedEntities
    {
        public SubmittedEntities(IReadOnlyList<object> entities) { Entities = entities; }

        public IReadOnlyList<object> Entities { get; }
    }

    public interface IOperationService
    {
        IPluginsMenu PluginsMenu { get; }
        ICredentials GetCredentials();
        IUser GetUser(ICredentials credentials);
        IUser GetUserById(Guid id);
        Restaurant GetHostRestaurant();
        TerminalGroup GetHostTerminalGroup();
        DeliverySettings GetHostDeliverySettings();
        TransportSettings GetTransportSettings();
        byte[] GetOrganizationFingerprint();
        void InvokeExternalNotification(string subscriptionName, string value);
        void AddNotificationMessage(string message, string caption, TimeSpan? timeout = null);
        void AddWarningMessage(string message, string caption, TimeSpan? timeout = null);
        void AddErrorMessage(string message, string caption, TimeSpan? timeout = null);
        IOrder TryGetOrderById(Guid id);
        IDeliveryOrder TryGetDeliveryOrderById(Guid id);
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders();
        IReadOnlyList<IOrderType> GetOrderTypes();
        Product GetProductById(Guid id);
        PaymentType GetPaymentTypeById(Guid id);
        IClient TryGetClientById(Guid id);
        IEnumerable<IClient> SearchClients(string text, ICredentials credentials, SearchType searchType, ClientFields fields);
        IReadOnlyList<ICity> GetCities();
        IRegion GetRegionById(Guid id);
        IStreet GetStreetById(Guid id);
        IStreet TryGetStreetById(Guid id);
        IEnumerable<IStreet> SearchStreets(string text, SearchType searchType, StreetFields fields, IEnumerable<ICity> cities);
        IStreet CreateStreet(Guid id, string name, ICity city, ICredentials credentials);
        IEditSession CreateEditSession();
        SubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials);
        void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<OrderItem> items);
        void PrintBillCheque(IOrder order, ICredentials credentials);
        void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool printBill, ICredentials credentials);
        void PrintDeliveryBill(IDeliveryOrder order, ICredentials credentials);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials);
        void ProcessPrepay(ICredentials credentials, IOrder order, PaymentItem paymentItem);
        void PrepareDeliveryForSending(IDeliveryOrder order, ICredentials credentials, bool printBill);
        void SendDelivery(IDeliveryOrder order, ICredentials credentials);
    }
}

namespace Brarovo.Front.Api.V9Preview7
{
    public static class PluginsMenuExtensions
    {
        /// <summary>Adds a button to the plugins menu; disposing the result removes it.</summary>
        public static IDisposable AddButtonToPluginsMenu(this IOperationService operations, string caption, Action<IOperationService> onClick)
        {
            return operations.PluginsMenu.Add(caption, onClick);
        }
    }
}

namespace Brarovo.Front.Api.Editors
{
    /// <summary>Changes staged for the Front; nothing changes until the session is submitted.</summary>
    public interface IEditSession
    {
        IClient CreateClient(Guid id, string name, string surname, string phone, string email, string comment, DateTime? birthdate, Gender gender, bool? receivesNotifications);
        IDeliveryOrder CreateDeliveryOrder(Guid id, Guid? deliveryId, IOrderType orderType, DateTime expectedDeliverTime, string phone, IClient client, DeliveryAddress address, string comment);
        void AddOrderItem(Product product, decimal amount, decimal price, string comment, IOrder order);
        PaymentItem AddPaymentItem(decimal sum, PaymentType paymentType, bool isExternal, bool isPrepay, bool isProcessed, IOrder order);
        void ChangeDeliveryCourier(bool notify, IDeliveryOrder order, IUser courier);
        void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrder order);
        void ChangeDeliveryProblemComment(string comment, IDeliveryOrder order);
        void ChangeDeliveryExternalCourierService(Guid serviceId, string serviceName, IDeliveryOrder order);
        void ChangeDeliveryActualDeliverTime(DateTime? time, IDeliveryOrder order);
        void SetDeliveryDelivered(IDeliveryOrder order);
        void SetDeliveryUndelivered(IDeliveryOrder order);
    }
}

namespace Brarovo.Front.Api.InMemory
{
    /// <summary>The in-memory Front: the host fills its lists, the plugin works through IOperationService.</summary>
    public sealed class FrontOperations : IOperationService, INotificationService, IPluginsMenu, ILog, IIntegrationService
    {
        private readonly object sync = new object();
        private readonly Dictionary<string, Action<IOperationService>> buttons = new Dictionary<string, Action<IOperationService>>();

        public List<Order> Orders { get; } = new List<Order>();
        public List<Client> Clients { get; } = new List<Client>();
        public List<City> Cities { get; } = new List<City>();
        /// <summary>Starts with the Front's own empty street (no name, no city), which the Front always holds.</summary>
        public List<Street> Streets { get; } = new List<Street> { new Street { Id = new Guid("F8AAF1EC-8F46-907F-9357-E4C27BAB5F78"), Name = "" } };
        public List<Region> Regions { get; } = new List<Region>();
        public List<User> Users { get; } = new List<User>();
        public List<OrderType> OrderTypes { get; } = new List<OrderType>();
        public List<Product> Products { get; } = new List<Product>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public Restaurant Restaurant { get; set; } = new Restaurant();
        public TerminalGroup TerminalGroup { get; set; } = new TerminalGroup();
        public DeliverySettings DeliverySettings { get; set; } = new DeliverySettings();
        public TransportSettings TransportSettings { get; set; } = new TransportSettings();
        public byte[] OrganizationFingerprint { get; set; } = new byte[0];
        public string ApplicationVersion { get; set; } = "1.0";
        public User CurrentUser { get; set; } = new User { Id = Guid.NewGuid(), Name = "Operator" };
        /// <summary>Everything the Front showed or printed, in order, as it went to standard output.</summary>
        public List<string> Output { get; } = new List<string>();

        public event Action<IDeliveryOrder> DeliveryOrderChanged;
        public event Action<IOrder> TableOrderChanged;
        public event Action<IClient> ClientChanged;

        /// <summary>Makes this Front the plugin's context.</summary>
        public void Install()
        {
            PluginContext.Operations = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
            PluginContext.Notifications = this;
        }

        /// <summary>Clicks a plugins-menu button; false when there is none with that caption.</summary>
        public bool ClickButton(string caption)
        {
            Action<IOperationService> onClick;
            lock (sync)
                if (!buttons.TryGetValue(caption, out onClick))
                    return false;
            onClick(this);
            return true;
        }

        public IReadOnlyList<string> ButtonCaptions { get { lock (sync) return buttons.Keys.ToList(); } }

        private void Write(string kind, string text)
        {
            lock (sync)
                Output.Add(kind + ": " + text);
            Console.WriteLine("[Front] {0}: {1}", kind, text);
        }

        public IPluginsMenu PluginsMenu => this;

        IDisposable IPluginsMenu.Add(string caption, Action<IOperationService> onClick)
        {
            lock (sync)
                buttons[caption] = onClick;
            Write("BUTTON ADDED", caption);
            return new Removal(() => { lock (sync) buttons.Remove(caption); Write("BUTTON REMOVED", caption); });
        }

        public void Debug(string message) => Write("LOG DEBUG", message);
        public void Info(string message) => Write("LOG INFO", message);
        public void Warn(string message) => Write("LOG WARN", message);
        public void Error(string message) => Write("LOG ERROR", message);
        public string GetApplicationVersion() => ApplicationVersion;

        public ICredentials GetCredentials() => new Credentials { User = CurrentUser };
        public IUser GetUser(ICredentials credentials) => credentials.User;
        public IUser GetUserById(Guid id) => Users.FirstOrDefault(u => u.Id == id) ?? throw new FrontOperationException($"User {id} not found.");
        public Restaurant GetHostRestaurant() => Restaurant;
        public TerminalGroup GetHostTerminalGroup() => TerminalGroup;
        public DeliverySettings GetHostDeliverySettings() => DeliverySettings;
        public TransportSettings GetTransportSettings() => TransportSettings;
        public byte[] GetOrganizationFingerprint() => OrganizationFingerprint;
        public void InvokeExternalNotification(string subscriptionName, string value) => Write("EXTERNAL NOTIFICATION", subscriptionName + " = " + value);
        public void AddNotificationMessage(string message, string caption, TimeSpan? timeout = null) => Write("NOTIFICATION", $"[{caption}] {message}");
        public void AddWarningMessage(string message, string caption, TimeSpan? timeout = null) => Write("WARNING", $"[{caption}] {message}");
        public void AddErrorMessage(string message, string caption, TimeSpan? timeout = null) => Write("ERROR", $"[{caption}] {message}");

        public IOrder TryGetOrderById(Guid id) { lock (sync) return Orders.FirstOrDefault(o => o.Id == id); }
        public IDeliveryOrder TryGetDeliveryOrderById(Guid id) => TryGetOrderById(id) as IDeliveryOrder;
        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders() { lock (sync) return Orders.OfType<IDeliveryOrder>().ToList(); }
        public IReadOnlyList<IOrderType> GetOrderTypes() => OrderTypes;
        public Product GetProductById(Guid id) => Products.FirstOrDefault(p => p.Id == id);
        public PaymentType GetPaymentTypeById(Guid id) => PaymentTypes.FirstOrDefault(p => p.Id == id);
        public IClient TryGetClientById(Guid id) { lock (sync) return Clients.FirstOrDefault(c => c.Id == id); }

        public IEnumerable<IClient> SearchClients(string text, ICredentials credentials, SearchType searchType, ClientFields fields)
        {
            lock (sync)
                return Clients.Where(c =>
                    (fields.HasFlag(ClientFields.Phone) && Matches(c.Phone, text, searchType)) ||
                    (fields.HasFlag(ClientFields.Name) && Matches(c.Name + " " + c.Surname, text, searchType))).ToList();
        }

        public IReadOnlyList<ICity> GetCities() => Cities;
        public IRegion GetRegionById(Guid id) => Regions.FirstOrDefault(r => r.Id == id);
        public IStreet GetStreetById(Guid id) => TryGetStreetById(id) ?? throw new FrontOperationException($"Street {id} not found.");
        public IStreet TryGetStreetById(Guid id) { lock (sync) return Streets.FirstOrDefault(s => s.Id == id); }

        public IEnumerable<IStreet> SearchStreets(string text, SearchType searchType, StreetFields fields, IEnumerable<ICity> cities)
        {
            var cityIds = cities?.Select(c => c.Id).ToList();
            lock (sync)
                return Streets.Where(s => (cityIds == null || (s.City != null && cityIds.Contains(s.City.Id))) &&
                    ((fields.HasFlag(StreetFields.Name) && Matches(s.Name, text, searchType)) ||
                     (fields.HasFlag(StreetFields.ExternalId) && Matches(s.ExternalId, text, searchType)))).ToList();
        }

        public IStreet CreateStreet(Guid id, string name, ICity city, ICredentials credentials)
        {
            var street = new Street { Id = id, Name = name, City = city };
            lock (sync)
                Streets.Add(street);
            Write("STREET CREATED", $"{name} ({city.Name})");
            return street;
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public SubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            var session = (EditSession)editSession;
            var changed = new List<object>();
            lock (sync)
            {
                foreach (var change in session.Changes)
                    changed.Add(change());
                session.Changes.Clear();
            }
            foreach (var entity in changed.Distinct())
            {
                if (entity is DeliveryOrder deliveryOrder)
                    DeliveryOrderChanged?.Invoke(deliveryOrder);
                else if (entity is Order order)
                    TableOrderChanged?.Invoke(order);
                else if (entity is Client client)
                    ClientChanged?.Invoke(client);
            }
            return new SubmittedEntities(changed);
        }

        /// <summary>Raises the change event of an order the host changed itself.</summary>
        public void NotifyChanged(Order order)
        {
            if (order is DeliveryOrder deliveryOrder)
                DeliveryOrderChanged?.Invoke(deliveryOrder);
            else
                TableOrderChanged?.Invoke(order);
        }

        public void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<OrderItem> items)
        {
            foreach (var item in items)
                item.IsPrinted = true;
            Write("PRINT KITCHEN", $"order {order.Number}: " + string.Join(", ", items.Select(i => $"{i.Product?.Name} x{i.Amount}")));
        }

        public void PrintBillCheque(IOrder order, ICredentials credentials)
        {
            RequireOpen(order);
            ((Order)order).Status = OrderStatus.Bill;
            Write("PRINT BILL", $"order {order.Number}, sum {order.ResultSum:F2}");
        }

        public void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool printBill, ICredentials credentials)
        {
            RequireOpen(order);
            ((Order)order).IsFiscalizedBeforePayment = true;
            Write("PRINT FISCAL CHEQUE BEFORE PAYMENT", $"order {order.Number}, sum {order.ResultSum:F2}");
        }

        public void PrintDeliveryBill(IDeliveryOrder order, ICredentials credentials)
        {
            RequireOpen(order);
            Write("PRINT DELIVERY BILL", $"order {order.Number}, {order.Address?.Street?.Name} {order.Address?.House}, sum {order.ResultSum:F2}");
        }

        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials)
        {
            RequireOpen(order);
            ((Order)order).Status = OrderStatus.Closed;
            Write("ORDER PAID", $"order {order.Number}, sum {order.ResultSum:F2}");
        }

        public void ProcessPrepay(ICredentials credentials, IOrder order, PaymentItem paymentItem)
        {
            if (paymentItem.IsProcessed)
                throw new FrontOperationException("The payment is already processed.");
            paymentItem.IsProcessed = true;
            Write("PREPAY PROCESSED", $"order {order.Number}, {paymentItem.Type?.Name} {paymentItem.Sum:F2}");
        }

        public void PrepareDeliveryForSending(IDeliveryOrder order, ICredentials credentials, bool printBill)
        {
            ((DeliveryOrder)order).DeliveryStatus = DeliveryStatus.Waiting;
            Write("DELIVERY PREPARED", $"order {order.Number}");
            DeliveryOrderChanged?.Invoke(order);
        }

        public void SendDelivery(IDeliveryOrder order, ICredentials credentials)
        {
            ((DeliveryOrder)order).DeliveryStatus = DeliveryStatus.Sent;
            Write("DELIVERY SENT", $"order {order.Number}");
            DeliveryOrderChanged?.Invoke(order);
        }

        private static void RequireOpen(IOrder order)
        {
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                throw new FrontOperationException($"Order {order.Number} is {order.Status}.");
        }

        private static bool Matches(string value, string text, SearchType searchType) =>
            value != null && (searchType == SearchType.Precise
                ? string.Equals(value, text, StringComparison.OrdinalIgnoreCase)
                : value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);

        private sealed class Removal : IDisposable
        {
            private Action remove;
            public Removal(Action remove) { this.remove = remove; }
            public void Dispose() { remove?.Invoke(); remove = null; }
        }

        /// <summary>Each change is a step that, on submit, changes the Front and returns the entity it changed.</summary>
        private sealed class EditSession : IEditSession
        {
            private readonly FrontOperations front;

            public EditSession(FrontOperations front) { this.front = front; }

            public List<Func<object>> Changes { get; } = new List<Func<object>>();

            private void Stage(IOrder order, Action<DeliveryOrder> change) => Changes.Add(() => { change((DeliveryOrder)order); return order; });

            public IClient CreateClient(Guid id, string name, string surname, string phone, string email, string comment, DateTime? birthdate, Gender gender, bool? receivesNotifications)
            {
                var client = new Client { Id = id, Name = name, Surname = surname, Phone = phone, Email = email, Comment = comment, Birthdate = birthdate, Gender = gender, ReceivesOrderStatusNotifications = receivesNotifications, DateCreated = DateTime.Now };
                Changes.Add(() => { front.Clients.Add(client); return client; });
                return client;
            }

            public IDeliveryOrder CreateDeliveryOrder(Guid id, Guid? deliveryId, IOrderType orderType, DateTime expectedDeliverTime, string phone, IClient client, DeliveryAddress address, string comment)
            {
                var order = new DeliveryOrder { Id = id, DeliveryId = deliveryId, OrderType = orderType, ExpectedDeliverTime = expectedDeliverTime, Phone = phone, Client = client, Address = address, Comment = comment, DeliveryStatus = DeliveryStatus.New };
                Changes.Add(() =>
                {
                    if (front.Orders.Any(o => o.Id == id))
                        throw new FrontOperationException($"Order {id} already exists.");
                    order.Number = front.Orders.Select(o => o.Number).DefaultIfEmpty(0).Max() + 1;
                    front.Orders.Add(order);
                    return order;
                });
                return order;
            }

            public void AddOrderItem(Product product, decimal amount, decimal price, string comment, IOrder order) =>
                Changes.Add(() => { ((Order)order).Items.Add(new OrderItem { Product = product, Amount = amount, Price = price, Comment = comment }); return order; });

            public PaymentItem AddPaymentItem(decimal sum, PaymentType paymentType, bool isExternal, bool isPrepay, bool isProcessed, IOrder order)
            {
                var item = new PaymentItem { Id = Guid.NewGuid(), Sum = sum, Type = paymentType, IsExternal = isExternal, IsPrepay = isPrepay, IsProcessed = isProcessed };
                Changes.Add(() =>
                {
                    RequireOpen(order);
                    ((Order)order).Payments.Add(item);
                    return order;
                });
                return item;
            }

            public void ChangeDeliveryCourier(bool notify, IDeliveryOrder order, IUser courier) => Stage(order, o => o.Courier = courier);
            public void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrder order) => Stage(order, o => o.HasProblem = hasProblem);
            public void ChangeDeliveryProblemComment(string comment, IDeliveryOrder order) => Stage(order, o => o.ProblemComment = comment);
            public void ChangeDeliveryExternalCourierService(Guid serviceId, string serviceName, IDeliveryOrder order) =>
                Stage(order, o => { o.ExternalCourierServiceId = serviceId; o.ExternalCourierServiceName = serviceName; });
            public void ChangeDeliveryActualDeliverTime(DateTime? time, IDeliveryOrder order) => Stage(order, o => o.ActualDeliverTime = time);
            public void SetDeliveryDelivered(IDeliveryOrder order) => Stage(order, o => o.DeliveryStatus = DeliveryStatus.Closed);
            public void SetDeliveryUndelivered(IDeliveryOrder order) => Stage(order, o => o.DeliveryStatus = DeliveryStatus.Sent);
        }
    }
}
