/*
 * Tests how the front handles incoming order commands sent through a FrontFixture: creating
 * delivery orders, printing bills, and changing courier, courier service, delivery status and
 * payments. Each test sends a command by route name, then checks the front's in-memory data, its
 * printed or notified output lines, and the outgoing messages queued per route. Rejected commands
 * throw OrderValidationException and queue an OrderError or nothing at all. The aliases separate
 * the front's status enums from the contract's DeliveryStatus used in requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using braratroTransport.OrdersService.Contracts.Front.Common;
using braratroTransport.OrdersService.Contracts.Front.Incoming;
using braratroTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using braratroTransport.Utils;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Newtonsoft.Json.Linq;
using Xunit;
using FrontDeliveryStatus = Brarovo.Front.Api.Data.Brd.DeliveryStatus;
using FrontOrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;

namespace Brarovo.Tests.Transport
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel with each other.
    /// </summary>
    [Collection("Front")]
    public class CommandTests
    {
        /// <summary>
        /// Created again for each test, because xUnit makes one class instance per test, so changes
        /// that one test makes to orders and settings don't reach another.
        /// </summary>
        private readonly FrontFixture f = new FrontFixture();

        /// <summary>
        /// Each call makes fresh order and delivery ids, so orders never collide unless a test sets
        /// the id. The defaults order three of the fixture's pizza for Ann Lee on Main street,
        /// house 5.
        /// </summary>
        private CreateOrderRequest NewOrder(Address address = null, Customer customer = null) => new CreateOrderRequest
        {
            Id = Guid.NewGuid(),
            DeliveryId = Guid.NewGuid(),
            Phone = "+100200",
            Customer = customer ?? new Customer { Name = "Ann", Surname = "Lee" },
            DeliveryPoint = new DeliveryPoint { Address = address ?? new Address { Street = new Street { City = "springfield", Name = "Main" }, House = "5" }, Comment = "Ring twice" },
            CompleteBefore = new DateTime(2030, 1, 1, 12, 0, 0),
            Items = new List<OrderItem> { new OrderItem { ProductId = f.Pizza.Id, Amount = 3 } }
        };

        [Fact]
        public void CreateDeliveryOrder_BuildsTheOrderAndUploadsIt()
        {
            var request = NewOrder();

            f.Command("Orders/CreateDeliveryOrder", request);

            var order = f.Front.TryGetDeliveryOrderById(request.Id);
            // The order is expected to reuse the fixture's client and Main street objects, and the
            // delivery point comment becomes the address's additional info.
            Assert.Same(f.Client, order.Client);
            Assert.Same(f.MainStreet, order.Address.Street);
            Assert.Equal("Ring twice", order.Address.AdditionalInfo);
            // Three pizzas are expected to give a result sum of 30.
            Assert.Equal(30m, order.ResultSum);
            Assert.Equal(request.CompleteBefore, order.ExpectedDeliverTime);
            // Exactly one DeliveryOrderCreated message is queued, and its JSON Data carries the
            // request's Id.
            Assert.Equal(request.Id, (Guid)JObject.Parse(Assert.Single(f.Queued(OutgoingRoutes.DeliveryOrderCreated)).Data)["Id"]);
            Assert.Contains(f.Front.Output, line => line.StartsWith("NOTIFICATION") && line.Contains($"Delivery order {order.Number} was created"));
        }

        [Fact]
        public void CreateDeliveryOrder_ADuplicateRequestResendsTheSavedOrder()
        {
            var request = NewOrder();
            var correlationId = Guid.NewGuid();
            f.Command("Orders/CreateDeliveryOrder", request, correlationId);

            // Repeating the request with the same correlation id re-queues the saved order instead
            // of creating another: two created messages, one order.
            f.Command("Orders/CreateDeliveryOrder", request, correlationId);

            Assert.Equal(2, f.Queued(OutgoingRoutes.DeliveryOrderCreated).Count);
            Assert.Single(f.Front.GetDeliveryOrders(), o => o.Id == request.Id);
        }

        [Fact]
        public void CreateDeliveryOrder_AnExistingIdOrAnInvalidRequestUploadsAnError()
        {
            var duplicate = NewOrder();
            // Taking the fixture delivery's id makes this request a duplicate.
            duplicate.Id = f.Delivery.Id;
            var noItems = NewOrder();
            noItems.Items.Clear();
            var unknownProduct = NewOrder();
            unknownProduct.Items[0].ProductId = Guid.NewGuid();

            // Each request fails validation. The three OrderError messages are expected in send
            // order with matching codes, and no order is saved for the request without items.
            foreach (var request in new[] { duplicate, noItems, unknownProduct })
                Assert.Throws<OrderValidationException>(() => f.Command("Orders/CreateDeliveryOrder", request));

            var errors = f.Queued(OutgoingRoutes.OrderError).Select(m => m.Data.FromJson<OrderErrorInfo>()).ToList();
            Assert.Equal(new[] { ErrorCode.OrderDuplicateId, ErrorCode.InvalidRequest, ErrorCode.ProductNotFound }, errors.Select(e => e.ErrorCode).ToArray());
            Assert.Null(f.Front.TryGetOrderById(noItems.Id));
        }

        [Fact]
        public void CreateDeliveryOrder_ANewCustomerAndStreetAreCreated()
        {
            // The Elm street and the customer Carl are new, so both are expected to be created and
            // added to the front's lists; the client's phone comes from the request.
            var request = NewOrder(new Address { Street = new Street { City = "Springfield", Name = "Elm" }, House = "7" },
                new Customer { Name = "Carl", Surname = "New", Email = "carl@example.com", Gender = Gender.Male });

            f.Command("Orders/CreateDeliveryOrder", request);

            var order = f.Front.TryGetDeliveryOrderById(request.Id);
            Assert.Equal("Elm", order.Address.Street.Name);
            Assert.Contains(f.Front.Streets, s => s.Name == "Elm");
            Assert.Equal(new[] { "Carl", "New", "+100200" }, new[] { order.Client.Name, order.Client.Surname, order.Client.Phone });
            Assert.Contains(f.Front.Clients, c => c.Name == "Carl");
        }

        [Fact]
        public void PrintBill_PrintsItemsAndBillAndUploadsTheTableOrder()
        {
            // The table order moves to Bill, the kitchen ticket and the bill are printed, and one
            // TableOrderUpdated message is queued.
            f.Command("Orders/PrintBill", new PrintBillRequest { OrderId = f.TableOrder.Id });

            Assert.Equal(FrontOrderStatus.Bill, f.TableOrder.Status);
            Assert.Contains(f.Front.Output, line => line.StartsWith("PRINT KITCHEN: order 2"));
            Assert.Contains(f.Front.Output, line => line.StartsWith("PRINT BILL: order 2"));
            Assert.Single(f.Queued(OutgoingRoutes.TableOrderUpdated));
        }

        [Fact]
        public void PrintBill_AClosedOrderIsRejected()
        {
            // A closed order fails with IncorrectOrderStatus, and nothing is queued.
            f.TableOrder.Status = FrontOrderStatus.Closed;

            var error = Assert.Throws<OrderValidationException>(() => f.Command("Orders/PrintBill", new PrintBillRequest { OrderId = f.TableOrder.Id }));

            Assert.Equal(ErrorCode.IncorrectOrderStatus, error.ErrorCode);
            Assert.Empty(f.Queued());
        }

        [Fact]
        public void PrintDeliveryBill_PrintsAndUploadsTheDeliveryOrder()
        {
            f.Command("Orders/PrintDeliveryBill", new PrintDeliveryBillRequest { OrderId = f.Delivery.Id });

            Assert.Contains(f.Front.Output, line => line.StartsWith("PRINT DELIVERY BILL: order 1"));
            Assert.Single(f.Queued(OutgoingRoutes.DeliveryOrderUpdated));
        }

        [Fact]
        public void UpdateDeliveryCourier_ChangesTheCourier()
        {
            // The queued update's JSON carries the new courier id.
            f.Command("Orders/UpdateDeliveryCourier", new UpdateOrderCourierRequest { OrderId = f.Delivery.Id, CourierId = f.Courier.Id });

            Assert.Same(f.Courier, f.Delivery.Courier);
            Assert.Equal(f.Courier.Id, (Guid)JObject.Parse(Assert.Single(f.Queued(OutgoingRoutes.DeliveryOrderUpdated)).Data)["CourierId"]);
        }

        [Fact]
        public void UpdateDeliveryCourier_AFailureSetsTheProblemFlag()
        {
            // An unknown courier id makes the command throw. The delivery is then flagged with the
            // courier-update problem text, and nothing is queued.
            Assert.ThrowsAny<Exception>(() => f.Command("Orders/UpdateDeliveryCourier", new UpdateOrderCourierRequest { OrderId = f.Delivery.Id, CourierId = Guid.NewGuid() }));

            Assert.True(f.Delivery.HasProblem);
            Assert.Equal(Brarovo.Front.Localization.Resources.TransportLocalResources.ProblemUpdateDeliveryCourier, f.Delivery.ProblemComment);
            Assert.Empty(f.Queued());
        }

        [Fact]
        public void UpdateDeliveryEcs_ChangesTheExternalCourierService()
        {
            var serviceId = Guid.NewGuid();

            // Both the service id and the service name are stored on the delivery.
            f.Command("Orders/UpdateDeliveryEcs", new UpdateOrderEcsRequest { OrderId = f.Delivery.Id, ServiceId = serviceId, ServiceName = "Fast" });

            Assert.Equal(serviceId, f.Delivery.ExternalCourierServiceId);
            Assert.Equal("Fast", f.Delivery.ExternalCourierServiceName);
            Assert.Single(f.Queued(OutgoingRoutes.DeliveryOrderUpdated));
        }

        [Fact]
        public void UpdateDeliveryStatus_OnWayPreparesAndSendsTheDelivery()
        {
            // Requesting OnWay maps to the front's Sent status and also prints the kitchen ticket.
            f.Command("Orders/UpdateDeliveryStatus", new UpdateDeliveryStatusRequest { OrderId = f.Delivery.Id, DeliveryStatus = DeliveryStatus.OnWay });

            Assert.Equal(FrontDeliveryStatus.Sent, f.Delivery.DeliveryStatus);
            Assert.Contains(f.Front.Output, line => line.StartsWith("PRINT KITCHEN: order 1"));
            Assert.Single(f.Queued(OutgoingRoutes.DeliveryOrderUpdated));
        }

        /// <summary>
        /// OnWay gives Sent from NextSms, Waiting, Closed or Sent, Closed gives Closed, and New
        /// leaves an Unconfirmed order as it is. ActualDeliverTime is expected only when Closed is
        /// requested, taken from DeliveryDate, and the problem flag stays clear.
        /// </summary>
        [Theory]
        [InlineData(FrontDeliveryStatus.New, DeliveryStatus.Waiting, FrontDeliveryStatus.Waiting)]
        [InlineData(FrontDeliveryStatus.NextSms, DeliveryStatus.OnWay, FrontDeliveryStatus.Sent)]
        [InlineData(FrontDeliveryStatus.Waiting, DeliveryStatus.OnWay, FrontDeliveryStatus.Sent)]
        [InlineData(FrontDeliveryStatus.Sent, DeliveryStatus.Closed, FrontDeliveryStatus.Closed)]
        [InlineData(FrontDeliveryStatus.Closed, DeliveryStatus.OnWay, FrontDeliveryStatus.Sent)]
        [InlineData(FrontDeliveryStatus.Sent, DeliveryStatus.OnWay, FrontDeliveryStatus.Sent)]
        [InlineData(FrontDeliveryStatus.Unconfirmed, DeliveryStatus.New, FrontDeliveryStatus.Unconfirmed)]
        public void UpdateDeliveryStatus_FollowsTheTransitionTable(FrontDeliveryStatus current, DeliveryStatus requested, FrontDeliveryStatus expected)
        {
            f.Delivery.DeliveryStatus = current;

            f.Command("Orders/UpdateDeliveryStatus", new UpdateDeliveryStatusRequest { OrderId = f.Delivery.Id, DeliveryStatus = requested, DeliveryDate = new DateTime(2030, 1, 1) });

            Assert.Equal(expected, f.Delivery.DeliveryStatus);
            Assert.Equal(requested == DeliveryStatus.Closed ? new DateTime(2030, 1, 1) : (DateTime?)null, f.Delivery.ActualDeliverTime);
            Assert.False(f.Delivery.HasProblem);
        }

        /// <summary>
        /// Closing without a DeliveryDate fails with DeliveryDateNotSpecified. OnWay on a cancelled
        /// order, or Waiting on an order already waiting, fails with
        /// OrderStatusChangedInBraratroFront. Each time the status stays as it was and the problem
        /// flag is set.
        /// </summary>
        [Theory]
        [InlineData(FrontDeliveryStatus.Sent, DeliveryStatus.Closed, false, ErrorCode.DeliveryDateNotSpecified)]
        [InlineData(FrontDeliveryStatus.Cancelled, DeliveryStatus.OnWay, true, ErrorCode.OrderStatusChangedInBraratroFront)]
        [InlineData(FrontDeliveryStatus.Waiting, DeliveryStatus.Waiting, true, ErrorCode.OrderStatusChangedInBraratroFront)]
        public void UpdateDeliveryStatus_RejectsWhatTheTableDoesNotAllow(FrontDeliveryStatus current, DeliveryStatus requested, bool withDate, ErrorCode expected)
        {
            f.Delivery.DeliveryStatus = current;

            var error = Assert.Throws<OrderValidationException>(() => f.Command("Orders/UpdateDeliveryStatus",
                new UpdateDeliveryStatusRequest { OrderId = f.Delivery.Id, DeliveryStatus = requested, DeliveryDate = withDate ? DateTime.Now : (DateTime?)null }));

            Assert.Equal(expected, error.ErrorCode);
            Assert.Equal(current, f.Delivery.DeliveryStatus);
            Assert.True(f.Delivery.HasProblem);
        }

        [Fact]
        public void UpdateDeliveryStatus_PaysBeforeSendingWhenTheSettingsSaySo()
        {
            // With payment before sending, the order is closed as it is sent, and no "DELIVERY
            // PREPARED" line is printed.
            f.Front.DeliverySettings.DeliveryPaymentTimeOption = Brarovo.Front.Api.Data.Brd.DeliveryPaymentTimeOption.BeforeSending;

            f.Command("Orders/UpdateDeliveryStatus", new UpdateDeliveryStatusRequest { OrderId = f.Delivery.Id, DeliveryStatus = DeliveryStatus.OnWay });

            Assert.Equal(FrontOrderStatus.Closed, f.Delivery.Status);
            Assert.Equal(FrontDeliveryStatus.Sent, f.Delivery.DeliveryStatus);
            Assert.DoesNotContain(f.Front.Output, line => line.StartsWith("DELIVERY PREPARED"));
        }

        [Fact]
        public void UpdateOrderPayments_AddsAndProcessesThePrepayments()
        {
            // Both items become processed prepayments in request order. Exactly one PREPAY
            // PROCESSED line is expected for the two, and one update is queued.
            f.Command("Orders/UpdateOrderPayments", new UpdateOrderPaymentsRequest
            {
                OrderId = f.Delivery.Id,
                PaymentItems = new List<PaymentItem>
                {
                    new PaymentItem { PaymentTypeId = f.Card.Id, Sum = 15 },
                    new PaymentItem { PaymentTypeId = f.Card.Id, Sum = 5, IsProcessedExternally = true }
                }
            });

            Assert.Equal(new[] { 15m, 5m }, f.Delivery.Payments.Select(p => p.Sum));
            Assert.All(f.Delivery.Payments, p => Assert.True(p.IsProcessed && p.IsPrepay));
            Assert.Single(f.Front.Output, line => line.StartsWith("PREPAY PROCESSED"));
            Assert.Single(f.Queued(OutgoingRoutes.DeliveryOrderUpdated));
        }

        [Fact]
        public void UpdateOrderPayments_WithNothingToAddChangesNothing()
        {
            // An empty payment list adds nothing, queues nothing and produces no notification.
            f.Command("Orders/UpdateOrderPayments", new UpdateOrderPaymentsRequest { OrderId = f.TableOrder.Id, PaymentItems = new List<PaymentItem>() });

            Assert.Empty(f.TableOrder.Payments);
            Assert.Empty(f.Queued());
            Assert.DoesNotContain(f.Front.Output, line => line.StartsWith("NOTIFICATION"));
        }

        [Fact]
        public void UnknownRouteIsRejected()
        {
            // A route with no handler throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => f.Command("Orders/Nothing", new PrintBillRequest()));
        }
    }
}
