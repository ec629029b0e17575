/*
 * Writes one audit line per downed-state transition. Each public method chooses an actor string,
 * where an explicit actorLabel wins over describing the entity, and passes it to Write, which
 * formats "victim was verb by actor at x, y, z". Write logs only on the server and skips victims
 * without a world, so calls made on the client are silent.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Downed;

// Audit trail for the downed state. Every transition writes one line to the server's audit log,
// so an admin can tell who downed, revived or executed whom, and where.
public static class DownedAudit
{
    public static void Downed(Entity victim, Entity attacker, EnumDamageType? damageType = null, string actorLabel = null)
    {
        string actor = actorLabel ?? Describe(attacker);
        // Non-player sources also get the damage type appended.
        if (actorLabel == null && damageType.HasValue && attacker is not EntityPlayer)
        {
            // A null attacker also qualifies here, since null is not EntityPlayer: it prints as
            // "the environment" followed by the damage enum name in parentheses.
            actor += $" ({damageType})";
        }

        Write(victim, "downed", "by", actor);
    }

    public static void Revived(Entity victim, Entity reviver, string actorLabel = null)
    {
        Write(victim, "revived", "by", actorLabel ?? Describe(reviver));
    }

    public static void Executed(Entity victim, Entity executor, string actorLabel = null)
    {
        Write(victim, "executed", "by", actorLabel ?? Describe(executor));
    }

    private static void Write(Entity victim, string verb, string connective, string actor)
    {
        if (victim?.World == null || victim.World.Side != EnumAppSide.Server)
        {
            return;
        }

        victim.World.Logger.Audit("{0} was {1} {2} {3} at {4}",
            Describe(victim), verb, connective, actor, Where(victim));
    }

    private static string Describe(Entity entity)
    {
        if (entity == null)
        {
            return "the environment";
        }

        // A player entity with no bound Player falls through to the code-or-name branch below.
        if (entity is EntityPlayer player && player.Player != null)
        {
            return $"{player.Player.PlayerName} ({player.Player.PlayerUID})";
        }

        // When Code is null, the entity's display name is used instead.
        string code = entity.Code?.ToShortString() ?? entity.GetName();
        return $"{code} (entity {entity.EntityId})";
    }

    private static string Where(Entity entity)
    {
        EntityPos pos = entity.Pos;
        // The int casts truncate toward zero, so X = -5.7 prints as -5 rather than the block
        // coordinate -6.
        return $"{(int)pos.X}, {(int)pos.Y}, {(int)pos.Z}";
    }
}
