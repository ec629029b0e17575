/*
 * ProtoBuf message carrying the id of the entity to execute.
 */
using ProtoBuf;

namespace Downed
{
    [ProtoContract]
    public class ExecuteStartPacket
    {
        [ProtoMember(1)] public long TargetEntityId { get; set; }
    }
}
