// Stand-in for SharePoint: the filter connection interface of Microsoft.SharePoint.WebPartPages.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.SharePoint.WebPartPages
{
    public interface IFilterValues
    {
        string ParameterName { get; }
        ReadOnlyCollection<string> ParameterValues { get; }
        void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters);
    }

    [Flags]
    public enum ConsumerParameterCapabilities
    {
        SupportsSingleValue = 1,
        SupportsMultipleValues = 2,
        SupportsAllValue = 4
    }

    public sealed class ConsumerParameter
    {
        public ConsumerParameter(string name, ConsumerParameterCapabilities capabilities)
        {
            // The capabilities argument is ignored and kept nowhere in this stub; SharePoint's
            // ConsumerParameter exposes it as Capabilities.
            Name = name;
        }

        public string Name { get; private set; }
    }
}
