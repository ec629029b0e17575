// Plain stand-in for Vintage Story: the server API (events, network, commands, world manager). Not the game.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Server
{
    public delegate void EventBusListenerDelegate(string eventName, ref EnumHandling handling, IAttribute data);

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerNetworkAPI Network { get; }
        IServerEventAPI Event { get; }
        IChatCommandApi ChatCommands { get; }
        IWorldAccessor World { get; }
        IWorldManagerAPI WorldManager { get; }
    }

    public interface IServerPlayer : IPlayer { }

    public static class Privilege
    {
        public const string controlserver = "controlserver";
    }

    public interface IServerEventAPI
    {
        event Action<IServerPlayer> PlayerNowPlaying;
        event Action<IServerPlayer> PlayerRespawn;
        event Action<Vec2i, IWorldChunk[]> ChunkColumnLoaded;
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval);
        void RegisterEventBusListener(EventBusListenerDelegate onEvent, double priority = 0.5, string filterByEventName = null);
    }

    public interface IServerNetworkAPI { IServerNetworkChannel GetChannel(string name); }

    public interface IServerNetworkChannel
    {
        IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public interface IWorldManagerAPI
    {
        int ChunkSize { get; }
        int MapSizeY { get; }
        Dictionary<long, object> AllLoadedMapchunks { get; }
        Vec2i MapChunkPosFromChunkIndex2D(long index2d);
    }
}
