/*
 * Holds a parsed element tree in which each node has a name, a text value, attributes and child
 * elements, and offers name lookups and an indented text dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace RaldaNo.HereMap.DataProvider
{
    [DataContract]    
    public class XmlElement
    {
        /// <summary>
        /// Excluded from the data contract, so a deserialized tree has Root unset, and serializing
        /// does not follow it upward.
        /// </summary>
        [IgnoreDataMember] 
        public XmlElement Root { get; set; }

        [DataMember] 
        public string Name { get; set; }

        [DataMember] 
        public string Value { get; set; }
        
        [DataMember]
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        [DataMember]
        public List<XmlElement> SubElements { get; } = new List<XmlElement>();

        public string ReadAttribute(string attrName)        
        {
            foreach (var attr in Attributes)
                if (attr.Key.Equals(attrName, StringComparison.CurrentCultureIgnoreCase)) return attr.Value;
            return null; 
        }

        public string ReadValue(string elementName)
        {
            // Search order: own name with exact case, then direct children ignoring case, then
            // each child's subtree depth first. For r with children p (holding q="1") and q="2",
            // ReadValue("q") gives "2". A matching child ends the search even when its Value is
            // null.
            if (Name == elementName) return Value; 
            foreach (var sub in SubElements)
                if (sub.Name.Equals(elementName, StringComparison.CurrentCultureIgnoreCase)) return sub.Value;
            foreach (var sub in SubElements)
            {
                var v = sub.ReadValue(elementName);
                if (v != null) return v; 
            }
            return null;
        }

        public string AsString(int indent = 0)
        {
            // Elements with a value print as Name:Value. Others print their attributes in
            // brackets, for example "  item (id:7; kind:a):" at indent 2. Children follow two
            // spaces deeper.
            if (!string.IsNullOrEmpty(Value))
                return new string(' ', indent) + Name + ":" + Value + System.Environment.NewLine + GlobalTools.Join(System.Environment.NewLine, SubElements.Select(s => s.AsString(indent + 2)));
            return new string(' ', indent) + Name + " (" + string.Join("; ", Attributes.Select(kv => kv.Key + ":" + kv.Value)) + "):" + System.Environment.NewLine + GlobalTools.Join(System.Environment.NewLine, SubElements.Select(s => s.AsString(indent + 2)));
        }
    }
}
