/*
 * Json.NET contract resolver that leaves out of serialized output every property whose JSON name
 * is in the given set.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Schedules.Helpers
{
    public class IgnorePropertiesContractResolver : DefaultContractResolver
    {
        public HashSet<string> Properties { get; }
        public IgnorePropertiesContractResolver(IEnumerable<string> properties) => Properties = new HashSet<string>(properties);
        public IgnorePropertiesContractResolver(params string[] properties) => Properties = new HashSet<string>(properties);

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            // The check uses the JSON name, so renamed properties must be listed by that name,
            // case-sensitively. ShouldSerialize affects writing only, so deserialization still
            // fills these properties.
            property.ShouldSerialize = o => !Properties.Contains(property.PropertyName);
            return property;
        }
    }
}
