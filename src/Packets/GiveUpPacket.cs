/*
 * Field-less ProtoBuf message; receiving it is the whole signal.
 */
using ProtoBuf;

namespace Downed
{
    [ProtoContract]
    public class GiveUpPacket
    {
    }
}
