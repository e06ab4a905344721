// Stand-in for the EWS managed API's folders and items: the contacts folder, the items FindItems
// gives (a Contact for the item class IPM.Contact, else an Item), a contact's name and phone
// numbers, and the paged view (a page size of at least one). Their properties are what the stub
// server's EwsHandler sent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Only Contacts exists in this stub; the EWS managed API's WellKnownFolderName also names
    /// Inbox, Calendar and many other folders.
    /// </summary>
    public enum WellKnownFolderName
    {
        Contacts
    }

    public class ContactsFolder
    {
        private readonly JObject properties;

        private ContactsFolder(JObject properties)
        {
            this.properties = properties;
        }

        public static ContactsFolder Bind(ExchangeService service, WellKnownFolderName name, PropertySet propertySet)
        {
            var request = propertySet.ToJson("GetFolder");
            request["Folder"] = name.ToString();
            return new ContactsFolder((JObject)service.Call(request)["Folder"]);
        }

        /// <summary>Throws when the bind did not ask for it.</summary>
        public int TotalCount => (int)properties["TotalCount"];
    }

    public class ItemId
    {
        public ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }
    }

    public class Item
    {
        internal ExchangeService Service;
        internal JObject Properties;

        internal static Item FromJson(JObject properties, ExchangeService service)
        {
            var item = (string)properties["ItemClass"] == "IPM.Contact" ? new Contact() : new Item();
            item.Service = service;
            item.Properties = properties;
            return item;
        }

        public ItemId Id => new ItemId((string)Properties["Id"]);

        public string WebClientReadFormQueryString => (string)Properties["WebClientReadFormQueryString"];

        /// <summary>Replaces the loaded properties by those of the set.</summary>
        public void Load(PropertySet propertySet)
        {
            Properties = GetItem(Service, Id, propertySet);
        }

        public bool TryGetProperty<T>(PropertyDefinitionBase propertyDefinition, out T propertyValue)
        {
            var value = propertyDefinition.ValueIn(Properties);
            propertyValue = value == null ? default(T) : value.ToObject<T>();
            return value != null;
        }

        internal static JObject GetItem(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            var request = propertySet.ToJson("GetItem");
            request["Id"] = id.UniqueId;
            return (JObject)service.Call(request)["Item"];
        }
    }

    public class Contact : Item
    {
        public static Contact Bind(ExchangeService service, ItemId id)
        {
            return (Contact)FromJson(GetItem(service, id, new PropertySet(BasePropertySet.FirstClassProperties)), service);
        }

        public CompleteName CompleteName => Properties["CompleteName"]?.ToObject<CompleteName>();

        public PhoneNumberDictionary PhoneNumbers => new PhoneNumberDictionary(Properties["PhoneNumbers"]?.ToObject<Dictionary<PhoneNumberKey, string>>());
    }

    public class CompleteName
    {
        public string GivenName { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }
        public string FullName { get; set; }
    }

    public enum PhoneNumberKey
    {
        BusinessPhone,
        HomePhone,
        MobilePhone
    }

    public class PhoneNumberDictionary
    {
        private readonly Dictionary<PhoneNumberKey, string> entries;

        internal PhoneNumberDictionary(Dictionary<PhoneNumberKey, string> entries)
        {
            this.entries = entries ?? new Dictionary<PhoneNumberKey, string>();
        }

        /// <summary>Throws KeyNotFoundException when the contact has no number for the key.</summary>
        public string this[PhoneNumberKey key] => entries[key];
    }

    public class ItemView
    {
        public ItemView(int pageSize)
        {
            if (pageSize <= 0)
                throw new ArgumentException("The page size must be greater than zero.", nameof(pageSize));
            PageSize = pageSize;
        }

        public int PageSize { get; }

        public PropertySet PropertySet { get; set; } = new PropertySet(BasePropertySet.FirstClassProperties);
    }

    /// <summary>
    /// In this stub the results can only be enumerated. The EWS managed API's FindItemsResults also
    /// gives TotalCount, MoreAvailable and NextPageOffset for paging.
    /// </summary>
    public class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        private readonly List<TItem> items;

        internal FindItemsResults(JToken items, ExchangeService service)
        {
            this.items = items.Select(item => (TItem)Item.FromJson((JObject)item, service)).ToList();
        }

        public IEnumerator<TItem> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
