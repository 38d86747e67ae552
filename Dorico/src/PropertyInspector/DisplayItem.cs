/*
 * Describes one option of an inspector drop-down: InternalName is the value kept as a selection
 * and Name is the text shown. The JSON names match the property names, and items order by
 * InternalName through CompareTo.
 */
using System;
using Newtonsoft.Json;

namespace Dorico.PropertyInspector
{
    public class DisplayItem:IComparable
    {
        [JsonProperty(PropertyName = "Name")]
        public string Name { get;set;}

        [JsonProperty(PropertyName = "InternalName")]
        public string InternalName { get; set; }

        [JsonProperty(PropertyName = "OptGroup")]
        public string OptGroup { get; set; }

        [JsonProperty(PropertyName = "Disabled")]
        public bool Disabled { get; set; }

        /// <summary>
        /// The internal name comes first, then the display name. Items start enabled, with an empty
        /// option group by default.
        /// </summary>
        public DisplayItem(string internalName, string name ,string optgroup = "")
        {
            this.Name = name;
            this.InternalName = internalName;
            this.OptGroup = optgroup;
            this.Disabled = false;
        }


        public override string ToString()
        {
            return Name;
        }

        public int CompareTo(object obj)
        {
            // Uses the culture-aware string comparison. Any other object goes to
            // string.CompareTo(object), which returns 1 for null and throws ArgumentException for
            // a non-string.
            if (obj is DisplayItem other) return InternalName.CompareTo(other.InternalName);
            return InternalName.CompareTo(obj);
        }
    }
}
