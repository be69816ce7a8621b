/*
 * Immutable address passed on by AddressConverter. Street and house are required and every other
 * field may be null. Validity depends on having either a real street or a free-text Line1.
 */
using System;
using Brarovo.Front.Api.Data.Brd;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder.Wrappers
{
    public sealed class AddressWrapper
    {
        public IStreet Street { get; }

        public string House { get; }

        public string Building { get; }

        public string Flat { get; }

        public string Entrance { get; }

        public string Floor { get; }

        public string Doorphone { get; }

        public string Index { get; }

        public string ExternalCartographyId { get; }

        public string AdditionalInfo { get; }

        public IRegion Region { get; }

        public double? Latitude { get; }

        public double? Longitude { get; }

        public string Line1 { get; }

        public AddressWrapper(IStreet street, string house, string building, string flat, string entrance, string floor, string doorphone, string index, string externalCartographyId, string additionalInfo, IRegion region, double? latitude, double? longitude, string line1)
        {
            Street = street ?? throw new ArgumentNullException(nameof(street));
            House = house ?? throw new ArgumentNullException(nameof(house));
            Building = building;
            Flat = flat;
            Entrance = entrance;
            Floor = floor;
            Doorphone = doorphone;
            Index = index;
            ExternalCartographyId = externalCartographyId;
            AdditionalInfo = additionalInfo;
            Region = region;
            Latitude = latitude;
            Longitude = longitude;
            Line1 = line1;
        }

        /// <summary>
        /// Valid when the street is not the placeholder, or when Line1 is not blank. Example: a
        /// coordinates-only address from AddressConverter has the placeholder street and a null
        /// Line1, so it is invalid. This comparison triggers the placeholder's lazy lookup if it
        /// has not run yet.
        /// </summary>
        public bool IsValid()
        {
            if (!Street.Equals(StreetSearcher.EmptyStreet.Value))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(Line1);
        }
    }
}
