/*
 * Does the same JSON round trip for RtcOutputSink, using RtcOutputSinkSerializationContext with
 * the same options: fields included, read-only members and null values left out, and no
 * indentation.
 */
using Velletra.Base.Net;
using System.Text.Json.Serialization;
using Velletra.Base.Core;

namespace Velletra.RtcCommon
{
    public static class JsonSerializerHelperRtcOutputSink
    {
        static System.Text.Json.JsonSerializerOptions ops = new() { TypeInfoResolver = RtcOutputSinkSerializationContext.Default, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, IgnoreReadOnlyProperties = true, IgnoreReadOnlyFields = true, IncludeFields = true, WriteIndented=false };

        public static RtcOutputSink Deserialize(string j)
        {
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<RtcOutputSink>(j, ops);
            }
            catch (System.Text.Json.JsonException)
            {
                // Bad JSON is logged, cut to 40 characters, and gives null; other exception types
                // pass through.
                DebugOutput.Log($"Failed to parse json of type RtcOutputSink: ({(j.Length > 40 ? j.Substring(0, 40) : j)}) ");
            }
            return null;
        }

        public static string Serialize(RtcOutputSink t)
        {
            return System.Text.Json.JsonSerializer.Serialize(t, ops);
        }
        
    }
}
