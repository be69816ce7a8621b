/*
 * Maps a transport customer to a CustomerWrapper and converts the transport gender to the stored
 * gender enum.
 */
using System;
using System.ComponentModel;
using braratroTransport.OrdersService.Contracts.Front.Common;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder.Wrappers;
using BrdGender = Brarovo.Front.Api.Data.Brd.Gender;
using TransportGender = braratroTransport.OrdersService.Contracts.Front.Common.Gender;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
    public static class TransportDtoToWrappersConverter
    {
        public static CustomerWrapper Wrap(this ICustomer customer, string phone, AddressWrapper address = null)
        {
            if (customer == null)
            {
                throw new ArgumentNullException(nameof(customer));
            }

            // A missing customer id is replaced with a new Guid, so the wrapper always has an id.
            // DateCreated is the current local time.
            return new CustomerWrapper(customer.Id ?? Guid.NewGuid(), customer.Name, customer.Surname, customer.Comment, DateTime.Now, address, phone, customer.Email, customer.Birthdate, customer.ShouldReceiveOrderStatusNotifications, customer.Gender.Convert());
        }

        private static BrdGender Convert(this TransportGender gender)
        {
            switch (gender)
            {
                case TransportGender.Unknown:
                    return BrdGender.Unknown;
                case TransportGender.Male:
                    return BrdGender.Male;
                case TransportGender.Female:
                    return BrdGender.Female;
                default:
                    // Any gender value without a mapping throws instead of falling back to
                    // Unknown.
                    throw new InvalidEnumArgumentException(nameof(gender), (int)gender, typeof(TransportGender));
            }
        }
    }
}
