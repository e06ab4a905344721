/*
 * Holds one phone-number record: five fixed text fields plus a list of named popup items. It
 * renders the record either as comma text or as a JSON object. The list is protected and exposed
 * as an IEnumerable, so the get and set methods below work only on items already in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.BridelixComDll;
using Newtonsoft.Json;

namespace BravaLor.Datasources.Support
{
    public class NumberReplicationDataRecord
    {

        public string PhoneNumber { get; set; }
        public string PhoneLabel { get; set; }
        public string Identifier { get; set; }
        public string DisplayName { get; set; }
        public string Type { get; set; }

        protected List<PopUpItem> popUpItems = new List<PopUpItem>();

        public IEnumerable<PopUpItem> PopUpItems
        {
            get { return popUpItems; }
        }

        /// <summary>
        /// Name matching is case-sensitive; the first item with the name wins, and a missing name
        /// makes First throw InvalidOperationException.
        /// </summary>
        public string GetPopupItem(string Item)
        {
            return popUpItems
                .First(x => x.Name == Item)
                .Value;
        }

        /// <summary>
        /// Changes the existing item in place; it never adds one, so an unknown name throws just as
        /// in GetPopupItem.
        /// </summary>
        public void SetPopUpItem(string Name, string Value)
        {
            popUpItems
                .First(x => x.Name == Name)
                .Value = Value;
        }

        /// <summary>
        /// Names are dropped, so fields line up by position only: five fixed fields plus two popup
        /// items give seven entries.
        /// </summary>
        public string AsCommaText()
        {
            List<string> temp = new List<string>();
            temp.Add(PhoneNumber);
            temp.Add(PhoneLabel);
            temp.Add(Identifier);
            temp.Add(DisplayName);
            temp.Add(Type);
            foreach (PopUpItem item in PopUpItems)
            {
                temp.Add(item.Value);
            }
            return BridelixSupport.listToCommaText(temp); 
        }

        /// <summary>
        /// One JSON object: the five fixed fields, then the popup values by name.
        /// </summary>
        public string AsJSON()
        {
            var result = new Dictionary<string, string>
            {
                { "PhoneNumber", PhoneNumber },
                { "PhoneLabel", PhoneLabel },
                { "Identifier", Identifier },
                { "DisplayName", DisplayName },
                { "Type", Type }
            };
            foreach (PopUpItem item in PopUpItems)
            {
                // The indexer overwrites rather than throws, so a popup named "Type" replaces the
                // fixed Type value, and a later duplicate name replaces an earlier one.
                result[item.Name] = item.Value;
            }
            return JsonConvert.SerializeObject(result);
        }
    }
}
