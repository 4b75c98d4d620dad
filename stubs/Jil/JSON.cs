// Stand-in for the Jil JSON package (not served here): hands on to Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Jil
{
    public class Options
    {
        public static readonly Options Default = new Options(new JsonSerializerSettings { DateFormatHandling = DateFormatHandling.MicrosoftDateFormat });
        public static readonly Options ISO8601 = new Options(new JsonSerializerSettings());
        public static readonly Options CamelCase = new Options(new JsonSerializerSettings
        {
            DateFormatHandling = DateFormatHandling.MicrosoftDateFormat,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });

        internal readonly JsonSerializerSettings Settings;

        private Options(JsonSerializerSettings settings)
        {
            Settings = settings;
        }
    }

    public static class JSON
    {
        public static string Serialize<T>(T data, Options options = null) =>
            JsonConvert.SerializeObject(data, (options ?? Options.Default).Settings);

        /// <summary>
        /// Bad text throws Newtonsoft's JsonReaderException here; Jil throws its own
        /// DeserializationException.
        /// </summary>
        public static T Deserialize<T>(string text, Options options = null) =>
            JsonConvert.DeserializeObject<T>(text, (options ?? Options.Default).Settings);
    }
}
