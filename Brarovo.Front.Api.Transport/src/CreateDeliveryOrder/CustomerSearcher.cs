/*
 * Finds an existing client for an incoming customer, first by id and then by phone with a matching
 * name, and returns null when both fail. If an id is given but no client has it, the phone search
 * still runs. The phone search is partial, and its hits are kept only when one name set contains
 * the other. When several clients remain, the newest one is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using braratroTransport.OrdersService.Contracts.Front.Common;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Framework.Common;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
    public sealed class CustomerSearcher
    {
        public IClient Search(ICustomer customer, string phone)
        {
            if (customer == null)
            {
                throw new ArgumentNullException(nameof(customer));
            }

            IClient client;
            if (customer.Id != null)
            {
                client = PluginContext.Operations.TryGetClientById(customer.Id.Value);
                if (client != null)
                {
                    PluginContextEx.Log.Info($"Customer found by id: {client.Id}.");
                    return client;
                }
            }

            // Without a phone only the id lookup is tried.
            if (phone != null)
            {
                client = SearchByPhoneAndName(customer, phone);
                if (client != null)
                {
                    PluginContextEx.Log.Info($"Customer found by phone and name: {client.Id}.");
                    return client;
                }
            }

            PluginContextEx.Log.Info("Customer not found.");
            return null;
        }

        private static IClient SearchByPhoneAndName(ICustomer customer, string phone)
        {
            if (customer == null)
            {
                throw new ArgumentNullException(nameof(customer));
            }

            if (phone == null)
            {
                throw new ArgumentNullException(nameof(phone));
            }

            // Name and surname are split on spaces and merged into one token set, and blank tokens
            // are dropped.
            var names = (customer.Name ?? string.Empty).Split(' ').Union((customer.Surname ?? string.Empty).Split(' ')).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
            var foundClients = PluginContext.Operations.SearchClients(phone, PluginContext.Operations.GetCredentials(), SearchType.Partial, ClientFields.Phone).Where(c => AreNamesSetsSame(c.NameSurname().Split(' '), names)).ToArray();
            if (foundClients.Length == 0)
            {
                return null;
            }

            if (foundClients.Length == 1)
            {
                return foundClients[0];
            }

            // With several matches the most recently created client wins, and ties go to the
            // smallest Id.
            return foundClients.OrderByDescending(c => c.DateCreated).ThenBy(c => c.Id).First();
        }

        /// <summary>
        /// True when either set is contained in the other, ignoring case under the current culture.
        /// Example: ["Ann","Lee"] against ["ann"] gives 1 in common, which is not 2 but equals the
        /// second count, so the result is true. An empty names2 therefore matches every client
        /// found by phone.
        /// </summary>
        private static bool AreNamesSetsSame(ICollection<string> names1, ICollection<string> names2)
        {
            var commonCount = names1.Intersect(names2, StringComparer.CurrentCultureIgnoreCase).Count();
            if (names1.Count != commonCount)
            {
                return names2.Count == commonCount;
            }

            return true;
        }
    }
}
