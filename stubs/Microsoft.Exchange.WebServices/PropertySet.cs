// Stand-in for the EWS managed API's property sets and schemas: which properties a call asks the
// stub server's EwsHandler for, sent as its shape, property names and extended property tags.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum BasePropertySet
    {
        IdOnly,
        FirstClassProperties
    }

    public enum MapiPropertyType
    {
        Binary
    }

    public abstract class PropertyDefinitionBase
    {
        /// <summary>The property's value in an item or folder the handler sent, or null.</summary>
        internal abstract JToken ValueIn(JObject properties);
    }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        internal override JToken ValueIn(JObject properties) => properties[Name];
    }

    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
        {
            Tag = tag;
        }

        internal int Tag { get; }

        internal override JToken ValueIn(JObject properties) => properties["ExtendedProperties"]?[Tag.ToString()];
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition TotalCount = new PropertyDefinition("TotalCount");
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition StoreEntryId = new PropertyDefinition("StoreEntryId");
        public static readonly PropertyDefinition WebClientReadFormQueryString = new PropertyDefinition("WebClientReadFormQueryString");
    }

    public class PropertySet
    {
        private readonly BasePropertySet basePropertySet;
        private readonly List<PropertyDefinitionBase> additionalProperties = new List<PropertyDefinitionBase>();

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            this.basePropertySet = basePropertySet;
            this.additionalProperties.AddRange(additionalProperties);
        }

        public void Add(PropertyDefinitionBase property)
        {
            additionalProperties.Add(property);
        }

        /// <summary>A request for the handler: its operation and the properties to send back.</summary>
        internal JObject ToJson(string operation) => new JObject
        {
            ["Operation"] = operation,
            ["Shape"] = basePropertySet.ToString(),
            ["Properties"] = new JArray(additionalProperties.OfType<PropertyDefinition>().Select(p => p.Name)),
            ["ExtendedProperties"] = new JArray(additionalProperties.OfType<ExtendedPropertyDefinition>().Select(p => p.Tag.ToString()))
        };
    }
}
