/*
 * Maps an incoming street description to a stored street using the first key that is present:
 * classifier id, then street id, then the city and name pair. If the chosen key finds nothing, the
 * result is null and the later keys are not tried. With autoCreateStreet, a street that is not
 * found by city and name is created in the first matching city. The class also exposes the
 * placeholder street that AddressConverter and AddressWrapper use for "no street".
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using braratroTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using braratroTransport.Utils;
using Brarovo.Framework.Common;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
    public sealed class StreetSearcher
    {
        private static readonly Guid EmptyStreetId = new Guid("F8AAF1EC-8F46-907F-9357-E4C27BAB5F78");

        /// <summary>
        /// Fetched on first access and then cached for the whole process, because the field is
        /// static.
        /// </summary>
        public static readonly Lazy<IStreet> EmptyStreet = new Lazy<IStreet>(() => PluginContext.Operations.GetStreetById(EmptyStreetId));

        public IStreet SearchOrCreate(Street street, bool autoCreateStreet)
        {
            if (street == null)
            {
                throw new ArgumentNullException(nameof(street));
            }

            if (!StringExtensions.IsNullOrEmpty(street.ClassifierId))
            {
                PluginContextEx.Log.Info("Trying to find street by classifierId.");
                // Precise search on the external id field, taking the first hit or null.
                return PluginContext.Operations.SearchStreets(street.ClassifierId, SearchType.Precise, StreetFields.ExternalId, null).FirstOrDefault();
            }

            if (street.Id != null)
            {
                PluginContextEx.Log.Info("Trying to find street by streetId.");
                return PluginContext.Operations.TryGetStreetById(street.Id.Value);
            }

            if (!StringExtensions.IsNullOrEmpty(street.City) && !StringExtensions.IsNullOrEmpty(street.Name))
            {
                PluginContextEx.Log.Info("Trying to find street by streetCity - streetName pair.");
                // Every city whose name equals the given city, ignoring case, is included in the
                // street search.
                var cities = PluginContext.Operations.GetCities().Where(c => c.Name.Equals(street.City, StringComparison.OrdinalIgnoreCase)).ToList();
                PluginContextEx.Log.Info("Found cities: " + cities.ToJson());
                if (cities.Any())
                {
                    var streetObj = PluginContext.Operations.SearchStreets(street.Name, SearchType.Precise, StreetFields.Name, cities).FirstOrDefault();
                    PluginContextEx.Log.Info("Found street: " + streetObj.ToJson());
                    // A new street gets a fresh Guid and is created in the first matched city with
                    // the current credentials.
                    if (streetObj == null && autoCreateStreet)
                    {
                        PluginContextEx.Log.Info("Start create street: " + street.Name);
                        ICredentials credentials = PluginContext.Operations.GetCredentials();
                        streetObj = PluginContext.Operations.CreateStreet(Guid.NewGuid(), street.Name, cities.First(), credentials);
                        PluginContextEx.Log.Info("Created street: " + streetObj.ToJson());
                    }

                    return streetObj;
                }
            }

            // Reached when the city or street name is empty, or when no city matched.
            return null;
        }
    }
}
