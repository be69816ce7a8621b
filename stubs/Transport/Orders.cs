// Stand-in for the maker's transport libraries (braratroTransport.*): the order service's commands
// to the Front, as the cloud sends them.
using System;
using System.Collections.Generic;

namespace braratroTransport.OrdersService.Contracts.Front.Common
{
    public enum Gender
    {
        Unknown = 0,
        Male = 1,
        Female = 2
    }

    public enum DeliveryStatus
    {
        New = 0,
        Waiting = 1,
        OnWay = 2,
        Closed = 3,
        Cancelled = 4
    }

    public interface ICustomer
    {
        Guid? Id { get; }
        string Name { get; }
        string Surname { get; }
        string Comment { get; }
        string Email { get; }
        DateTime? Birthdate { get; }
        bool? ShouldReceiveOrderStatusNotifications { get; }
        Gender Gender { get; }
    }

    public sealed class Customer : ICustomer
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Comment { get; set; }
        public string Email { get; set; }
        public DateTime? Birthdate { get; set; }
        public bool? ShouldReceiveOrderStatusNotifications { get; set; }
        public Gender Gender { get; set; }
    }
}

namespace braratroTransport.OrdersService.Contracts.Front.Incoming.CreateOrder
{
    public sealed class Street
    {
        public string ClassifierId { get; set; }
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
    }

    public sealed class Address
    {
        public Street Street { get; set; }
        public string House { get; set; }
        public string Building { get; set; }
        public string Flat { get; set; }
        public string Entrance { get; set; }
        public string Floor { get; set; }
        public string Doorphone { get; set; }
        public string Index { get; set; }
        public Guid? RegionId { get; set; }
        public string Line1 { get; set; }
    }

    public sealed class Coordinates
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public sealed class DeliveryPoint
    {
        public Address Address { get; set; }
        public Coordinates Coordinates { get; set; }
        public string Comment { get; set; }
        public string ExternalCartographyId { get; set; }
    }

    public sealed class OrderItem
    {
        public Guid ProductId { get; set; }
        public decimal Amount { get; set; }
        public decimal? Price { get; set; }
        public string Comment { get; set; }
    }
}

namespace braratroTransport.OrdersService.Contracts.Front.Incoming
{
    using braratroTransport.OrdersService.Contracts.Front.Common;
    using braratroTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;

    public sealed class CreateOrderRequest
    {
        public Guid Id { get; set; }
        public Guid? DeliveryId { get; set; }
        public Guid? OrderTypeId { get; set; }
        public string Phone { get; set; }
        public Customer Customer { get; set; }
        public DeliveryPoint DeliveryPoint { get; set; }
        public DateTime? CompleteBefore { get; set; }
        public string Comment { get; set; }
        public int? PersonsCount { get; set; }
        public List<OrderItem> Items { get; set; }
        public object DiscountsInfo { get; set; }
    }

    public sealed class PrintBillRequest
    {
        public Guid OrderId { get; set; }
    }

    public sealed class PrintDeliveryBillRequest
    {
        public Guid OrderId { get; set; }
    }

    public sealed class UpdateOrderCourierRequest
    {
        public Guid OrderId { get; set; }
        public Guid CourierId { get; set; }
    }

    public sealed class UpdateOrderEcsRequest
    {
        public Guid OrderId { get; set; }
        public Guid? ServiceId { get; set; }
        public string ServiceName { get; set; }
    }

    public sealed class UpdateDeliveryStatusRequest
    {
        public Guid OrderId { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public DateTime? DeliveryDate { get; set; }
    }

    public sealed class PaymentItem
    {
        public Guid PaymentTypeId { get; set; }
        public decimal Sum { get; set; }
        public bool IsProcessedExternally { get; set; }
    }

    public sealed class UpdateOrderPaymentsRequest
    {
        public Guid OrderId { get; set; }
        public List<PaymentItem> PaymentItems { get; set; }
    }

    public sealed class MobileOrdersSyncRequest
    {
        public List<Guid> OrderIds { get; set; }
    }
}
