/*
 * Turns a create-order request into a delivery order in the Front. All changes go through one edit
 * session that is submitted with the host credentials only at the end, so an exception thrown
 * earlier means nothing is submitted. Products are looked up here without a null check, so
 * requests should first pass OrderRequestValidator, which rejects unknown products.
 */
using System;
using System.Linq;
using braratroTransport.OrdersService.Contracts.Front.Incoming;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder.Wrappers;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
    /// <summary>
    /// Builds the delivery order of a create request through one edit session: the client (an
    /// existing one, else a new one), the address, the items and the expected time.
    /// </summary>
    public sealed class OrderConverter
    {
        /// <summary>
        /// Applies when the request has no CompleteBefore: a request taken at 12:10 is expected at
        /// 13:10.
        /// </summary>
        private static readonly TimeSpan DefaultDeliveryDuration = TimeSpan.FromHours(1);

        private readonly CustomerSearcher customerSearcher = new CustomerSearcher();
        private readonly AddressConverter addressConverter = new AddressConverter();

        public IDeliveryOrder Convert(CreateOrderRequest request, IOrderType orderType)
        {
            var editSession = PluginContext.Operations.CreateEditSession();

            // The delivery point is converted only when present. An address that fails IsValid
            // stops the order with InvalidAddress before any client is looked up or created.
            var address = request.DeliveryPoint == null ? null : addressConverter.Convert(request.DeliveryPoint, autoCreateStreet: true);
            if (address != null && !address.Address.IsValid())
            {
                throw new OrderValidationException(request.Id, ErrorCode.InvalidAddress, $"Invalid delivery address of order {request.Id}.", TransportLocalResources.InvalidDeliveryAddress);
            }

            // Stays null when the request has no customer, and the order is then created without a
            // client.
            IClient client = null;
            if (request.Customer != null)
            {
                // An existing client found from the customer data and phone is reused; only when
                // none is found is a new client created in the edit session, with the delivery
                // address passed to the wrapper.
                client = customerSearcher.Search(request.Customer, request.Phone);
                if (client == null)
                {
                    var customer = request.Customer.Wrap(request.Phone, address?.Address);
                    client = editSession.CreateClient(customer.Id, customer.Name, customer.Surname, customer.Phone, customer.Email,
                        customer.Comment, customer.Birthdate, customer.Gender, customer.ReceivesNotifications);
                }
            }

            // CompleteBefore takes precedence; without it, the time is local now plus
            // DefaultDeliveryDuration.
            var expectedDeliverTime = request.CompleteBefore ?? DateTime.Now.Add(DefaultDeliveryDuration);
            var order = editSession.CreateDeliveryOrder(request.Id, request.DeliveryId, orderType, expectedDeliverTime, request.Phone, client,
                ToDeliveryAddress(address?.Address), request.Comment);

            // A null item list is treated as empty.
            foreach (var item in request.Items ?? Enumerable.Empty<braratroTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem>())
            {
                var product = PluginContext.Operations.GetProductById(item.ProductId);
                // An item's own price overrides the product's; when it is null, product.Price is
                // used.
                editSession.AddOrderItem(product, item.Amount, item.Price ?? product.Price, item.Comment, order);
            }

            // The order returned is the object created in this edit session, submitted with the
            // credentials from GetCredentials.
            PluginContext.Operations.SubmitChanges(editSession, PluginContext.Operations.GetCredentials());
            return order;
        }

        /// <summary>
        /// Copies the wrapper's fields one to one; null stays null, so an order without a delivery
        /// point gets no address.
        /// </summary>
        private static DeliveryAddress ToDeliveryAddress(AddressWrapper address)
        {
            if (address == null)
                return null;
            return new DeliveryAddress
            {
                Street = address.Street,
                House = address.House,
                Building = address.Building,
                Flat = address.Flat,
                Entrance = address.Entrance,
                Floor = address.Floor,
                Doorphone = address.Doorphone,
                Index = address.Index,
                ExternalCartographyId = address.ExternalCartographyId,
                AdditionalInfo = address.AdditionalInfo,
                Region = address.Region,
                Latitude = address.Latitude,
                Longitude = address.Longitude,
                Line1 = address.Line1
            };
        }
    }
}
