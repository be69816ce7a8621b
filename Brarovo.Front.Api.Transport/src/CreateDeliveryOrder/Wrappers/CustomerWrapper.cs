/*
 * Holds customer data for order creation. Setters are private, so values are fixed once built from
 * outside the class. No argument is validated, and any of them may be null.
 */
using System;
using Brarovo.Front.Api.Data.Brd;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder.Wrappers
{
    public sealed class CustomerWrapper
    {
        public Guid Id { get; private set; }

        public string Name { get; private set; }

        public string Surname { get; private set; }

        public string Comment { get; private set; }

        /// <summary>
        /// Wrap sets this to DateTime.Now when creating the wrapper.
        /// </summary>
        public DateTime? DateCreated { get; private set; }

        /// <summary>
        /// Optional. Wrap leaves it null unless an address is passed.
        /// </summary>
        public AddressWrapper Address { get; private set; }

        public string Phone { get; private set; }

        public string Email { get; private set; }

        public DateTime? Birthdate { get; private set; }

        /// <summary>
        /// Wrap fills this from ShouldReceiveOrderStatusNotifications, and null stays null.
        /// </summary>
        public bool? ReceivesNotifications { get; private set; }

        public Gender Gender { get; private set; }

        public CustomerWrapper(Guid id, string name, string surname, string comment, DateTime? dateCreated, AddressWrapper address, string phone, string email, DateTime? birthdate, bool? receivesNotifications, Gender gender)
        {
            Id = id;
            Name = name;
            Surname = surname;
            Comment = comment;
            DateCreated = dateCreated;
            Address = address;
            Phone = phone;
            Email = email;
            Birthdate = birthdate;
            ReceivesNotifications = receivesNotifications;
            Gender = gender;
        }
    }
}
