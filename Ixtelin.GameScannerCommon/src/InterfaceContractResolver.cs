using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Need this custom resolver to only serialise the base class properties and not the ones in the sub classes.
    /// </summary>
    public class InterfaceContractResolver<TType> : DefaultContractResolver
        where TType : class
    {
        /// <summary>
        /// Keeps a member only if TType, or one of its interfaces, declares a public property with
        /// the same name; subclass-only members are still in the contract but never written.
        /// </summary>
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);
            var propertyInfo = typeof(TType).GetProperty(prop.UnderlyingName);
            if (propertyInfo == null)
            {
                // Not implemented directly, need to iterate through all interfaces
                foreach (var inter in typeof(TType).GetInterfaces())
                {
                    // The first interface in GetInterfaces order that has the name wins.
                    propertyInfo = inter.GetProperty(prop.UnderlyingName);
                    if (propertyInfo != null)
                    {
                        break;
                    }
                }
            }

            // The result is worked out once per member and captured, so the check does not depend
            // on the instance.
            prop.ShouldSerialize = instance => propertyInfo != null;

            return prop;
        }
    }
}
