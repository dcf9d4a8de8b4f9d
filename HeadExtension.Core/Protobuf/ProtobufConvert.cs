/*
 * Converts objects to and from protobuf byte arrays with protobuf-net, holding one lock across
 * every call so an instance runs one conversion at a time.
 */
using System.IO;
using HeadExtension.Core.Services;
using ProtoBuf;

namespace HeadExtension.Core.Protobuf
{
    public class ProtobufConvert
    {
        private object _serializerLock = new object();

        public ProtobufConvert(IPlatform platform)
        {
            // Serializers for these three types are built up front only when the platform can emit
            // code at runtime.
            if (platform.IsReflectionEmitSupported)
            {
                Serializer.PrepareSerializer<TalkStatus>();
                Serializer.PrepareSerializer<CommsEndpoint>();
                Serializer.PrepareSerializer<SessionInfo>();
            }
        }

        public byte[] ToProtobuf<T>(T value)
        {
            lock (_serializerLock)
            {
                using (var stream = new MemoryStream())
                {
                    Serializer.Serialize(stream, value);
                    return stream.ToArray();
                }
            }
        }

        public T FromProtobuf<T>(byte[] protoBuf)
        {
            lock (_serializerLock)
            {
                // Null is treated as an empty message instead of reaching MemoryStream, whose
                // constructor rejects null.
                if (protoBuf == null)
                {
                    protoBuf = new byte[0];
                }

                using (var stream = new MemoryStream(protoBuf))
                {
                    return Serializer.Deserialize<T>(stream);
                }
            }
        }
    }
}
