// Replacement for the maker's serialization library: stores and loads [DataContract] objects as JSON files in the program's application data folder.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Albeno.Serialization.Json
{
    /// <summary>
    /// Follows the data contract rules: only [DataMember] members are written; loading runs no
    /// constructor but runs [OnDeserializing], and a get-only array member is filled element by
    /// element into the array that [OnDeserializing] built.
    /// </summary>
    public static class JsonSerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DataContractResolver(),
            Formatting = Formatting.Indented
        };

        public static void StoreApplicationData(string fileName, object value)
        {
            File.WriteAllText(GetPath(fileName), JsonConvert.SerializeObject(value, Settings));
        }

        /// <summary>
        /// False when the file is missing or does not hold JSON of the type.
        /// </summary>
        public static bool TryLoadApplicationData<T>(string fileName, out T value)
        {
            value = default(T);
            var path = GetPath(fileName);
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                value = JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Settings);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// The folder is named after the entry assembly, or this library when there is none.
        /// </summary>
        private static string GetPath(string fileName)
        {
            var program = (Assembly.GetEntryAssembly() ?? typeof(JsonSerializer).Assembly).GetName().Name;
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), program);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }

        private sealed class DataContractResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                contract.DefaultCreator = () => FormatterServices.GetUninitializedObject(objectType);
                contract.DefaultCreatorNonPublic = false;
                return contract;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (property.Readable && !property.Writable && property.PropertyType.IsArray)
                {
                    property.Writable = true;
                    property.Converter = new ExistingElementsConverter();
                    property.ValueProvider = new GetOnlyValueProvider(property.ValueProvider);
                }

                return property;
            }
        }

        /// <summary>
        /// Populates the elements of the array the member already holds.
        /// </summary>
        private sealed class ExistingElementsConverter : JsonConverter
        {
            public override bool CanWrite => false;

            public override bool CanConvert(Type objectType) => objectType.IsArray;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
            {
                var array = (Array)existingValue;
                var items = JArray.Load(reader);
                for (var i = 0; i < Math.Min(items.Count, array.Length); i++)
                {
                    using (var itemReader = items[i].CreateReader())
                    {
                        serializer.Populate(itemReader, array.GetValue(i));
                    }
                }

                return array;
            }

            public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reads the member; setting it is a no-op, since the converter filled its array in place.
        /// </summary>
        private sealed class GetOnlyValueProvider : IValueProvider
        {
            private readonly IValueProvider _inner;

            public GetOnlyValueProvider(IValueProvider inner)
            {
                _inner = inner;
            }

            public object GetValue(object target) => _inner.GetValue(target);

            public void SetValue(object target, object value)
            {
            }
        }
    }
}
