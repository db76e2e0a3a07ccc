/*
 * Describes an audio output device by Id and Name. It converts to and from JSON through a
 * source-generated serializer context, and to and from a binary stream. Equality and hashing both
 * use Id and Name, so two instances with the same pair compare equal and hash alike.
 */
using System.Text.Json.Serialization;
using Velletra.Base.Net;

namespace Velletra.RtcCommon
{
    [JsonSerializable(typeof(RtcOutputSink))]
    [JsonSourceGenerationOptions(IncludeFields = true,
        GenerationMode = JsonSourceGenerationMode.Metadata,
        UseStringEnumConverter = true,
        PropertyNameCaseInsensitive = true,
        IgnoreReadOnlyFields = true,
        IgnoreReadOnlyProperties = true)]
    internal partial class RtcOutputSinkSerializationContext : JsonSerializerContext
    {

    }


    public class RtcOutputSink : IBinaryStreamSerializable
    {
        public string Id;
        public string Name;

        public override string ToString()
        {
            // A null Name yields an empty string, so display code never receives null from
            // ToString.
            return Name ?? "";
        }

        public static RtcOutputSink FromJson(string j)
        {
            // Null or empty input returns null instead of reaching the deserializer.
            if (string.IsNullOrEmpty(j)) return null;
            return JsonSerializerHelperRtcOutputSink.Deserialize(j);
        }

        public string ToJson()
        {
            return JsonSerializerHelperRtcOutputSink.Serialize(this);
        }

        public RtcOutputSink CloneMe()
        {
            return new RtcOutputSink()
            {
                Id = Id,
                Name = Name,
            };
        }

        public override bool Equals(object o)
        {
            if (!(o is RtcOutputSink os)) return false;
            return os.Id == Id && os.Name == Name;
        }

        public override int GetHashCode()
        {
            // A null Id or Name contributes 0, as in RtcInputSource.
            return (((Id?.GetHashCode() ?? 0) * 17) + (Name?.GetHashCode() ?? 0));
        }

        public void Write(IBinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Name);
        }

        /// <summary>
        /// Read must consume fields in the same order Write emits them, Id then Name, or the two
        /// strings swap.
        /// </summary>
        public void Read(IBinaryReader reader)
        {
            Id = reader.ReadString();
            Name = reader.ReadString();
        }
    }
}
