/*
 * Turns an incoming delivery point into an AddressWrapper by one of three paths: coordinates only,
 * a free-text Line1, or a structured street looked up through StreetSearcher. Optional fields are
 * trimmed and checked against a length limit. A field that is too long becomes null and sets the
 * conversion-problem flag, and conversion carries on. When the street cannot be resolved or a
 * field was dropped, the raw address text can be copied into the additional info so it is not
 * lost. The raw text is left out when the host restaurant uses the new address format. The
 * delivery point comment always goes first in the additional info.
 */
using System;
using System.Text;
using braratroTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using braratroTransport.Utils;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder.Wrappers;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Framework.Common;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
    public sealed class AddressConverter
    {
        /// <summary>
        /// Used whenever no house is given, because AddressWrapper rejects a null house.
        /// </summary>
        private const string DefaultHouse = "0";

        private readonly StreetSearcher streetSearcher = new StreetSearcher();

        /// <summary>
        /// autoCreateStreet is passed to StreetSearcher and lets it create a street that is missing
        /// in a matched city.
        /// </summary>
        public AddressConvertResult Convert(DeliveryPoint deliveryPoint, bool autoCreateStreet)
        {
            if (deliveryPoint == null)
            {
                throw new ArgumentNullException(nameof(deliveryPoint));
            }

            var addressDto = deliveryPoint.Address;
            var coordinates = deliveryPoint.Coordinates;
            PluginContextEx.Log.Info($"Request address: {deliveryPoint.Address.ToJson()}");
            // Without an address, coordinates are required. The result gets the empty placeholder
            // street and house "0", only the comment goes into additional info, and the flag is
            // false.
            if (addressDto == null)
            {
                if (coordinates == null)
                {
                    throw new NullReferenceException("deliveryPoint.Address or deliveryPoint.Coordinates must be defined.");
                }

                var additionalInfo = CreateAddressAdditionalInfo(addressDto: null, flushRaw: false, comment: deliveryPoint.Comment);
                var emptyAddress = new AddressWrapper(StreetSearcher.EmptyStreet.Value, DefaultHouse, null, null, null, null, null, null, null, additionalInfo, null, coordinates.Latitude, coordinates.Longitude, null);
                return new AddressConvertResult(emptyAddress, false);
            }

            PluginContextEx.Log.Info($"Incoming address: {addressDto.ToJson()}");
            // This flag builds up over every length check below, so a single failure marks the
            // result without stopping conversion.
            var additionalFieldsConversionProblem = false;

            string flat;
            // The limits are 10 characters for flat, entrance, floor, doorphone and building, 255
            // for index and 100 for the cartography id. Example: the flat " 12345678901 " trims to
            // 11 characters, so flat becomes null and the flag becomes true.
            if (!CheckTrimmedAddressFieldLength(addressDto.Flat, 10, out flat))
            {
                additionalFieldsConversionProblem = true;
            }

            string entrance;
            if (!CheckTrimmedAddressFieldLength(addressDto.Entrance, 10, out entrance))
            {
                additionalFieldsConversionProblem = true;
            }

            string floor;
            if (!CheckTrimmedAddressFieldLength(addressDto.Floor, 10, out floor))
            {
                additionalFieldsConversionProblem = true;
            }

            string doorphone;
            if (!CheckTrimmedAddressFieldLength(addressDto.Doorphone, 10, out doorphone))
            {
                additionalFieldsConversionProblem = true;
            }

            string index;
            if (!CheckTrimmedAddressFieldLength(addressDto.Index, 255, out index))
            {
                additionalFieldsConversionProblem = true;
            }

            string externalCartographyId;
            if (!CheckTrimmedAddressFieldLength(deliveryPoint.ExternalCartographyId, 100, out externalCartographyId))
            {
                additionalFieldsConversionProblem = true;
            }

            // The region stays null when no RegionId is given.
            IRegion region = null;
            if (addressDto.RegionId != null)
            {
                region = PluginContext.Operations.GetRegionById(addressDto.RegionId.Value);
            }

            // A non-blank Line1 takes priority: the street search is skipped and building is never
            // read or checked. Raw address text goes into additional info only if an earlier check
            // failed.
            if (!string.IsNullOrWhiteSpace(addressDto.Line1))
            {
                var additionalInfo = CreateAddressAdditionalInfo(addressDto, additionalFieldsConversionProblem, deliveryPoint.Comment);
                var line1Address = new AddressWrapper(StreetSearcher.EmptyStreet.Value, DefaultHouse, building: null, flat, entrance, floor, doorphone, index, externalCartographyId, additionalInfo, region, coordinates?.Latitude, coordinates?.Longitude, addressDto.Line1);
                PluginContextEx.Log.Info($"Result line1 address: {line1Address.ToJson()}");
                return new AddressConvertResult(line1Address, additionalFieldsConversionProblem);
            }

            PluginContextEx.Log.Info("Start street search.");
            // This throws ArgumentNullException when the structured path is reached with a null
            // Street.
            var street = streetSearcher.SearchOrCreate(addressDto.Street, autoCreateStreet);
            PluginContextEx.Log.Info("Finish street search.");

            var house = addressDto.House ?? DefaultHouse;
            string building;
            if (!CheckTrimmedAddressFieldLength(addressDto.Building, 10, out building))
            {
                additionalFieldsConversionProblem = true;
            }

            // Example: if the street is not found, the raw text such as "Town, Main St, 5, 2" is
            // kept twice, once in additional info (old format only) and once as the composed
            // Line1.
            var flushRaw = street == null || additionalFieldsConversionProblem;
            var addressAdditionalInfo = CreateAddressAdditionalInfo(addressDto, flushRaw, deliveryPoint.Comment);
            // A composed Line1 is set only when the street is unresolved, so
            // AddressWrapper.IsValid can still succeed with the placeholder street.
            var composedLine1 = street == null ? CreateLine1Address(addressDto) : null;
            var address = new AddressWrapper(street ?? StreetSearcher.EmptyStreet.Value, house, building, flat, entrance, floor, doorphone, index, externalCartographyId, addressAdditionalInfo, region, coordinates?.Latitude, coordinates?.Longitude, composedLine1);
            PluginContextEx.Log.Info($"Result address: {address.ToJson()}");
            return new AddressConvertResult(address, additionalFieldsConversionProblem);
        }

        /// <summary>
        /// Builds the same "City, Street, House, Building" text as MakeStringAddress and caps it at
        /// 500 characters via TrimWithEllipsis. A null result becomes an empty string.
        /// </summary>
        private static string CreateLine1Address(Address addressDto)
        {
            StringBuilder stringBuilder = new StringBuilder();
            MakeStringAddress(addressDto, stringBuilder);
            return stringBuilder.ToString().TrimWithEllipsis(500) ?? string.Empty;
        }

        /// <summary>
        /// Returns null instead of an empty string when there is neither a comment nor raw address
        /// text to store.
        /// </summary>
        private static string CreateAddressAdditionalInfo(Address addressDto, bool flushRaw, string comment)
        {
            var stringBuilder = new StringBuilder();
            // The raw address is added only when all three hold: the old address format is in use,
            // flushRaw was requested, and an address exists.
            if (!PluginContext.Operations.GetHostRestaurant().AddressShowTypeSettings.UseNewFormat && flushRaw && addressDto != null)
            {
                MakeStringAddress(addressDto, stringBuilder);
            }

            if (!StringExtensions.IsNullOrWhiteSpace(comment))
            {
                var environmentNewLine = stringBuilder.Length > 0 ? Environment.NewLine : string.Empty;
                // The comment is put in front of the text already built, and a newline is added
                // only when address text is present. Example: "Ring twice" + "Main St, 5" gives
                // "Ring twice" on one line and "Main St, 5" on the next.
                stringBuilder.Insert(0, comment.Trim() + environmentNewLine);
            }

            var strAdditionalInfo = stringBuilder.ToString().TrimWithEllipsis(500) ?? string.Empty;
            if (strAdditionalInfo.Length <= 0)
            {
                return null;
            }

            return strAdditionalInfo;
        }

        /// <summary>
        /// City and street name are skipped when empty, but the house is always written, even as an
        /// empty string when it is null. Example: no city, name "Main", house "5", building "2"
        /// gives "Main, 5, 2". A null house with name "Main" leaves "Main, " with a trailing
        /// separator.
        /// </summary>
        private static void MakeStringAddress(Address addressDto, StringBuilder sb)
        {
            if (addressDto.Street != null)
            {
                if (!StringExtensions.IsNullOrEmpty(addressDto.Street.City))
                {
                    sb.AppendFormat("{0}, ", addressDto.Street.City.TrimSafe());
                }

                if (!StringExtensions.IsNullOrEmpty(addressDto.Street.Name))
                {
                    sb.AppendFormat("{0}, ", addressDto.Street.Name.TrimSafe());
                }
            }

            sb.AppendFormat("{0}", addressDto.House?.Trim());
            if (!StringExtensions.IsNullOrEmpty(addressDto.Building))
            {
                sb.AppendFormat(", {0}", addressDto.Building.TrimSafe());
            }
        }

        /// <summary>
        /// Null passes as null. Whitespace-only input trims to "" and also passes. Only a trimmed
        /// length above maxLength returns false, with trimmed set to null.
        /// </summary>
        private static bool CheckTrimmedAddressFieldLength(string str, int maxLength, out string trimmed)
        {
            if (str == null)
            {
                trimmed = null;
                return true;
            }

            var text = str.Trim();
            if (text.Length <= maxLength)
            {
                trimmed = text;
                return true;
            }

            trimmed = null;
            return false;
        }
    }
}
