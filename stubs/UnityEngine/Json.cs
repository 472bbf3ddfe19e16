// Stand-in for the engine's JsonUtility. It hands on to Newtonsoft.Json with the engine's field rules: public
// fields and [SerializeField] private ones, of serializable types, no properties; a reference to an engine
// object is written as its instance id and read back as the live object with that id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using StandIn;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        /// <summary>
        /// A top-level array or list is written as a JSON array here, while Unity's ToJson takes
        /// only a class or struct and gives {} for one.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);

        /// <summary>
        /// T can be an engine object type here, which Newtonsoft builds through its constructor,
        /// while Unity's FromJson throws for MonoBehaviour and ScriptableObject types and needs
        /// FromJsonOverwrite for them.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (!string.IsNullOrEmpty(json)) JsonConvert.PopulateObject(json, objectToOverwrite, settings);
        }

        sealed class FieldResolver : DefaultContractResolver
        {
            static readonly ObjectReference reference = new ObjectReference();

            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                Cloner.SerializedFields(objectType)
                    .Where(f => !typeof(Object).IsAssignableFrom(objectType) || f.DeclaringType.Assembly != typeof(Object).Assembly)
                    .Reverse().Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                property.Ignored = false;
                Type type = ((FieldInfo)member).FieldType;
                Type element = type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments()[0] : null;
                if (typeof(Object).IsAssignableFrom(type)) property.Converter = reference;
                else if (element != null && typeof(Object).IsAssignableFrom(element)) property.ItemConverter = reference;
                return property;
            }
        }

        /// <summary>An engine object inside the data is kept by reference, as {"instanceID": id}.</summary>
        sealed class ObjectReference : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(value is Object o && o ? o.GetInstanceID() : 0);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                int id = JObject.Load(reader).Value<int?>("instanceID") ?? 0;
                return id == 0 ? null : Engine.Live.FirstOrDefault(o => o.GetInstanceID() == id && objectType.IsInstanceOfType(o));
            }
        }
    }
}
