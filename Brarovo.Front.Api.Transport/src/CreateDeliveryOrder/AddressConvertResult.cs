/*
 * Pairs a converted address with a flag that is true when an optional field was too long and was
 * dropped. The constructor rejects a null address, so Address is never null.
 */
using System;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder.Wrappers;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
    public sealed class AddressConvertResult
    {
        public AddressWrapper Address { get; }

        public bool AdditionalFieldsConversionProblem { get; }

        public AddressConvertResult(AddressWrapper address, bool additionalFieldsConversionProblem)
        {
            Address = address ?? throw new ArgumentNullException(nameof(address));
            AdditionalFieldsConversionProblem = additionalFieldsConversionProblem;
        }
    }
}
