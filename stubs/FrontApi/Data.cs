// Stand-in for the Front program's plugin API: the data the Front keeps (orders, delivery orders,
// tables and sections, clients, streets, cities, regions, users, order types, settings). Plain
// classes that the in-memory Front (Operations.cs) fills and changes.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Data.Security
{
    public interface ICredentials
    {
        IUser User { get; }
    }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Brd
{
    public enum DeliveryPaymentTimeOption
    {
        BeforeSending,
        AfterDelivery
    }
    public enum Gender
    {
        Unknown,
        Male,
        Female
    }

    public enum DeliveryStatus
    {
        Unconfirmed,
        New,
        NextSms,
        Waiting,
        Sent,
        Delivered,
        Closed,
        Cancelled
    }

    public interface ICity
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IRegion
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IStreet
    {
        Guid Id { get; }
        string Name { get; }
        ICity City { get; }
        string ExternalId { get; }
    }

    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        string Surname { get; }
        string Phone { get; }
        string Email { get; }
        string Comment { get; }
        DateTime? DateCreated { get; }
        DateTime? Birthdate { get; }
        Gender Gender { get; }
        bool? ReceivesOrderStatusNotifications { get; }
    }

    /// <summary>A delivery address as the Front keeps it.</summary>
    public sealed class DeliveryAddress
    {
        public IStreet Street { get; set; }
        public string House { get; set; }
        public string Building { get; set; }
        public string Flat { get; set; }
        public string Entrance { get; set; }
        public string Floor { get; set; }
        public string Doorphone { get; set; }
        public string Index { get; set; }
        public string ExternalCartographyId { get; set; }
        public string AdditionalInfo { get; set; }
        public IRegion Region { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string Line1 { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    using Brarovo.Front.Api.Data.Brd;
    public enum OrderServiceType
    {
        Common,
        DeliveryByCourier,
        DeliveryPickUp
    }

    public interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
        OrderServiceType OrderServiceType { get; }
    }

    public sealed class AddressShowTypeSettings
    {
        public bool UseNewFormat { get; set; }
    }

    public sealed class Restaurant
    {
        public string CompanyName { get; set; }
        public AddressShowTypeSettings AddressShowTypeSettings { get; set; } = new AddressShowTypeSettings();
    }

    public sealed class DeliverySettings
    {
        public DeliveryPaymentTimeOption DeliveryPaymentTimeOption { get; set; } = DeliveryPaymentTimeOption.AfterDelivery;
        public bool BeepOnDeliveriesUpdate { get; set; }
    }

    public sealed class TransportSettings
    {
        public string ServerUri { get; set; }
    }

    public sealed class TerminalGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class Product
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public sealed class PaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class PaymentItem
    {
        public Guid Id { get; set; }
        public PaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsExternal { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsProcessed { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public sealed class RestaurantSection
    {
        public string Name { get; set; }
        public bool FiscalChequeBeforePaymentEnabled { get; set; }
    }

    public sealed class Table
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public RestaurantSection RestaurantSection { get; set; }
    }

    public sealed class OrderItem
    {
        public Product Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public string Comment { get; set; }
        public bool IsPrinted { get; set; }
        public decimal Sum => Amount * Price;
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        bool IsFiscalizedBeforePayment { get; }
        IReadOnlyList<Table> Tables { get; }
        IReadOnlyList<OrderItem> Items { get; }
        IReadOnlyList<PaymentItem> Payments { get; }
        decimal ResultSum { get; }
        decimal DiscountSum { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        Guid? DeliveryId { get; }
        DeliveryStatus DeliveryStatus { get; }
        DateTime ExpectedDeliverTime { get; }
        DateTime? ActualDeliverTime { get; }
        IOrderType OrderType { get; }
        IClient Client { get; }
        string Phone { get; }
        DeliveryAddress Address { get; }
        string Comment { get; }
        IUser Courier { get; }
        bool HasProblem { get; }
        string ProblemComment { get; }
        Guid? ExternalCourierServiceId { get; }
        string ExternalCourierServiceName { get; }
    }
}

namespace Brarovo.Front.Api.Data.Search
{
    public enum SearchType
    {
        Precise,
        Partial
    }

    [Flags]
    public enum ClientFields
    {
        Name = 1,
        Phone = 2
    }

    [Flags]
    public enum StreetFields
    {
        Name = 1,
        ExternalId = 2
    }
}

namespace Brarovo.Front.Api.CloudApi.Client.Contracts
{
    public enum CloudApiConnectionStatus
    {
        Active,
        Disconnected
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>What the Front throws for an operation it refuses.</summary>
    public class FrontOperationException : Exception
    {
        public FrontOperationException(string message) : base(message) { }
    }
}

namespace Brarovo.Front.Api.Extensions
{
    using Brarovo.Front.Api.Data.Brd;

    public static class ClientExtensions
    {
        public static string NameSurname(this IClient client) => string.Join(" ", new[] { client.Name, client.Surname }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }
}

namespace Brarovo.Front.Api.InMemory
{
    using Brarovo.Front.Api.Data.Orders;
    using Brarovo.Front.Api.Data.Organization;
    using Brarovo.Front.Api.Data.Security;

    public sealed class User : IUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class Credentials : ICredentials
    {
        public IUser User { get; set; }
    }

    public sealed class City : ICity
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class Region : IRegion
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class Street : IStreet
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ICity City { get; set; }
        public string ExternalId { get; set; }
    }

    public sealed class Client : IClient
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Comment { get; set; }
        public DateTime? DateCreated { get; set; }
        public DateTime? Birthdate { get; set; }
        public Gender Gender { get; set; }
        public bool? ReceivesOrderStatusNotifications { get; set; }
    }

    public sealed class OrderType : IOrderType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public OrderServiceType OrderServiceType { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public bool IsFiscalizedBeforePayment { get; set; }
        public List<Table> Tables { get; set; } = new List<Table>();
        public List<OrderItem> Items { get; set; } = new List<OrderItem>();
        public List<PaymentItem> Payments { get; set; } = new List<PaymentItem>();
        public decimal DiscountSum { get; set; }
        public decimal ResultSum => Items.Sum(i => i.Sum) - DiscountSum;
        IReadOnlyList<Table> IOrder.Tables => Tables;
        IReadOnlyList<OrderItem> IOrder.Items => Items;
        IReadOnlyList<PaymentItem> IOrder.Payments => Payments;
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public Guid? DeliveryId { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public DateTime ExpectedDeliverTime { get; set; }
        public DateTime? ActualDeliverTime { get; set; }
        public IOrderType OrderType { get; set; }
        public IClient Client { get; set; }
        public string Phone { get; set; }
        public DeliveryAddress Address { get; set; }
        public string Comment { get; set; }
        public IUser Courier { get; set; }
        public bool HasProblem { get; set; }
        public string ProblemComment { get; set; }
        public Guid? ExternalCourierServiceId { get; set; }
        public string ExternalCourierServiceName { get; set; }
    }
}
