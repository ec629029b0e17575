using ProtoBuf;

namespace Downed;

// Sent server -> client so the client runtime can read the server's config
[ProtoContract]
public class ConfigSyncPacket
{
    /// <summary>
    /// Member number 1 is part of the wire format, so server and client must agree on it.
    /// </summary>
    [ProtoMember(1)]
    public DownedConfig Config { get; set; }
}
