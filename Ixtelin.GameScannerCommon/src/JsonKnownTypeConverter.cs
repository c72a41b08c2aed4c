/*
 * Lets Json.NET deserialize into interface or abstract types by creating the first listed known
 * type that implements them and then filling it from the JSON. CanConvert accepts only such types.
 * ReadJson buffers the object into a JObject so Create can pick the type before Populate copies
 * the values in. Writing is not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtelin.GameScannerCommon
{
    /// <remarks>
    /// http://stackoverflow.com/questions/10611008/how-do-i-tell-json-net-to-serialize-a-specific-interface-type-for-a-member
    /// </remarks>
    public class JsonKnownTypeConverter : JsonConverter
    {
        /// <summary>
        /// Order matters: when several known types fit, the first one wins.
        /// </summary>
        private readonly IEnumerable<Type> knownTypes;

        public JsonKnownTypeConverter(IEnumerable<Type> knownTypes)
        {
            this.knownTypes = knownTypes;
        }

        public override bool CanConvert(Type objectType)
        {
            if (knownTypes == null)
            {
                return false;
            }

            // Concrete types are left to Json.NET's default handling, even when they appear in
            // knownTypes.
            return (objectType.IsInterface || objectType.IsAbstract) 
                && knownTypes.Any(objectType.IsAssignableFrom);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            JObject jObject = JObject.Load(reader);
            object target = Create(objectType, jObject);
            serializer.Populate(jObject.CreateReader(), target);
            return target;
        }

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        protected object Create(Type objectType, JObject jObject)
        {
            if (objectType.IsInterface || objectType.IsAbstract)
            {
                var type = knownTypes.FirstOrDefault(objectType.IsAssignableFrom);
                if (type != null)
                {
                    // Activator.CreateInstance needs a public parameterless constructor on the
                    // chosen known type.
                    return Activator.CreateInstance(type);
                }

                throw new InvalidOperationException("No supported type");
            }
            else if (objectType.IsClass)
            {
                // Used only when the converter is asked for a concrete class, which also needs a
                // public parameterless constructor.
                return Activator.CreateInstance(objectType);
            }

            throw new InvalidOperationException("No supported type");
        }
    }
}
