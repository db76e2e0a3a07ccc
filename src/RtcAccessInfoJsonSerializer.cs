/*
 * Converts RtcAccessInfo to and from JSON using source-generated metadata, with options that
 * include public fields and omit null ones. Deserialize returns null rather than throwing when the
 * JSON is malformed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Velletra.Base.Core;

namespace Velletra.RtcCommon
{
    public static class JsonSerializerHelperRtcAccessInfo
    {
        /// <summary>
        /// IncludeFields is needed because RtcAccessInfo keeps its data in public fields, not
        /// properties. WhenWritingNull leaves null fields out of the output.
        /// </summary>
        private static JsonSerializerOptions ops = new JsonSerializerOptions
        {
            
            TypeInfoResolver = RtcAccessInfoSerializationContext.Default,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            IgnoreReadOnlyProperties = true,
            IgnoreReadOnlyFields = true,
            IncludeFields = true,
            WriteIndented = false,
        };
        
        /// <summary>
        /// Return null on serialization error.
        /// </summary>
        public static RtcAccessInfo Deserialize(string j)
        {
            try
            {
                return JsonSerializer.Deserialize<RtcAccessInfo>(j, ops);
            }
            catch (JsonException)
            {
                // Only the first 40 characters of the input are logged. Exception types other than
                // JsonException are not caught and propagate to the caller.
                DebugOutput.Log($"Failed to parse json of type RtcAccessInfo: ({(j.Length > 40 ? j.Substring(0, 40) : j)}) ");
                return null;
            }
        }

        public static string Serialize(RtcAccessInfo t)
        {
            return JsonSerializer.Serialize(t, ops);
        }
    }


    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, IgnoreReadOnlyFields = true, IgnoreReadOnlyProperties = true, IncludeFields = true, PropertyNameCaseInsensitive = true, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(RtcAccessInfo))]
    internal partial class RtcAccessInfoSerializationContext : JsonSerializerContext
    {
    }
}
