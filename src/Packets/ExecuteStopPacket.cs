/*
 * Carries no fields, so only its type conveys meaning.
 */
using ProtoBuf;

namespace Downed
{
    [ProtoContract]
    public class ExecuteStopPacket
    {
    }
}
