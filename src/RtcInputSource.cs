/*
 * Describes a media input by Id and Name. It converts to JSON through
 * JsonSerializerHelperRtcInputSource and to a binary stream through IBinaryStreamSerializable.
 * Equality and hashing use both fields, so a CloneMe copy equals its source.
 */
using Velletra.Base.Net;

namespace Velletra.RtcCommon
{
    public class RtcInputSource : IBinaryStreamSerializable
    {

        public static readonly string BlankVideoSourceId = "black";

        public string Id;
        public string Name;

        public override string ToString()
        {
            return Name ?? "";
        }
 
        public static RtcInputSource FromJson(string j)
        {
            // Null or empty text gives null without logging. Other unparsable text is logged by
            // the helper and also gives null.
            if (string.IsNullOrEmpty(j))
                return null;
            return JsonSerializerHelperRtcInputSource.Deserialize(j);
        }
        
        public string ToJson()
        {
            return JsonSerializerHelperRtcInputSource.Serialize(this);
        }

        public RtcInputSource CloneMe()
        {
            return new RtcInputSource()
            { 
                Id = Id, Name = Name,
            };
        }

        public override bool Equals(object o)
        { 
            var compare = o as RtcInputSource;
            return compare != null 
                   && compare.Id == Id
                   && compare.Name == Name
                ;
        }

        public override int GetHashCode()
        {
            // A null field counts as 0, so a source with both fields null hashes to 0.
            return ((Id?.GetHashCode() ?? 0) * 17) + (Name?.GetHashCode() ?? 0)
                ;
        }

        public void Write(IBinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Name);
        }

        /// <summary>
        /// Fields are read back in the same order Write puts them.
        /// </summary>
        public void Read(IBinaryReader reader)
        {
            Id = reader.ReadString();
            Name = reader.ReadString();
        }
    }
}
