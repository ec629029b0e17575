// Stand-in for the Combat Overhaul library (overhaullib): its animation behaviors count the frames
// they animate, its action listener calls the subscriptions for an action, and its melee weapon types.
// Not the library; written from what the Downed mod looks up.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CombatOverhaul.Animations;
using CombatOverhaul.Inputs;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace CombatOverhaul
{
    // Animates the local player each client tick and listens to its actions.
    public class CombatOverhaulSystem : ModSystem
    {
        public readonly FirstPersonAnimationsBehavior FirstPerson = new FirstPersonAnimationsBehavior();
        public readonly ThirdPersonAnimationsBehavior ThirdPerson = new ThirdPersonAnimationsBehavior();
        public ActionListener Actions;

        public override void StartClientSide(ICoreClientAPI api)
        {
            Actions = new ActionListener(api);
            api.Event.RegisterGameTickListener(_ =>
            {
                FirstPerson.OnFrame(api.World.Player.Entity, null, null);
                ThirdPerson.OnFrame(api.World.Player.Entity, null, null);
            }, 20);
        }
    }
}

namespace CombatOverhaul.Animations
{
    public class FirstPersonAnimationsBehavior
    {
        public int Frames;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFrame(Entity targetEntity, ElementPose pose, AnimatorBase animator) => Frames++;
    }

    public class ThirdPersonAnimationsBehavior
    {
        public int Frames;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFrame(Entity targetEntity, ElementPose pose, AnimatorBase animator) => Frames++;
    }
}

namespace CombatOverhaul.Inputs
{
    public class ActionListener
    {
        private readonly Dictionary<EnumEntityAction, List<Func<bool>>> subscriptions = new Dictionary<EnumEntityAction, List<Func<bool>>>();

        public ActionListener(ICoreClientAPI api)
        {
            api.Input.InWorldAction += (EnumEntityAction action, bool on, ref EnumHandling handled) => { if (on) CallSubscriptions(action); };
        }

        public void Subscribe(EnumEntityAction action, Func<bool> handler)
        {
            if (!subscriptions.TryGetValue(action, out var handlers)) subscriptions[action] = handlers = new List<Func<bool>>();
            handlers.Add(handler);
        }

        // True when a subscriber handled the action.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CallSubscriptions(EnumEntityAction action)
        {
            bool handled = false;
            if (subscriptions.TryGetValue(action, out var handlers)) foreach (Func<bool> handler in handlers) handled |= handler();
            return handled;
        }
    }
}

namespace CombatOverhaul.Implementations
{
    public class MeleeWeapon : CollectibleObject { }
    public class MeleeWeaponBehavior : CollectibleBehavior { }
}
