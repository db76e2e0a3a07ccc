/*
 * Reads and writes RtcInputSource as compact JSON through the source-generated
 * RtcInputSourceSerializationContext. The options include public fields, skip read-only members,
 * leave out null members when writing, and produce unindented output.
 */
using System.Text.Json.Serialization;
using Velletra.Base.Core;

namespace Velletra.RtcCommon
{
    public static class JsonSerializerHelperRtcInputSource
    {
        static System.Text.Json.JsonSerializerOptions ops = new() { TypeInfoResolver = RtcInputSourceSerializationContext.Default, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, IgnoreReadOnlyProperties = true, IgnoreReadOnlyFields = true, IncludeFields = true, WriteIndented=false };

        public static RtcInputSource Deserialize(string j)
        {
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<RtcInputSource>(j, ops);
            }
            catch (System.Text.Json.JsonException)
            {
                // Only JsonException is caught. The input is logged, cut to its first 40
                // characters, and null is returned in place of an exception.
                DebugOutput.Log($"Failed to parse json of type RtcInputSource: ({(j.Length > 40 ? j.Substring(0, 40) : j)}) ");
            }
            return null;
        }

        public static string Serialize(RtcInputSource t)
        {
            return System.Text.Json.JsonSerializer.Serialize(t, ops);
        }
    }

    [JsonSourceGenerationOptions(IncludeFields = true, GenerationMode = JsonSourceGenerationMode.Metadata, PropertyNameCaseInsensitive = true, IgnoreReadOnlyFields = true, IgnoreReadOnlyProperties = true, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(RtcInputSource))]
    internal partial class RtcInputSourceSerializationContext : JsonSerializerContext
    {
    }
}
