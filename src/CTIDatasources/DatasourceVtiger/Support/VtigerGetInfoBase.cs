/*
 * Holds a resource selector whose one enum member, Info, is written as the string info rather than
 * a number. Newtonsoft's StringEnumConverter does this by reading the EnumMember value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.Vtiger.RUS2015.Support
{
    class VtigerGetInfoBase
    {
        public VtigerGetInfoResource Resource { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    enum VtigerGetInfoResource
    {
        [EnumMember(Value = "info")]
        Info
    }
}
