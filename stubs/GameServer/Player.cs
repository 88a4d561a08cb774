// Stand-in for the game's server: one connected player as the stand-in keeps it.
using System.Collections.Generic;
using GaldaLix.Shared;
using LiteNetLib;

namespace GaldaLix.GameServer
{
    public sealed class Player
    {
        public const int Hotbar = 6;

        public int Id;
        public NetPeer Peer;
        public string Name = "";
        public bool Bot;

        public MotorState Motor;
        public uint LastSeq;
        public float Yaw, Pitch;
        public bool Aiming;
        public int HeldSlot;

        public readonly Inventory Inv = new Inventory(24);
        public readonly Inventory Wear = new Inventory(Items.WearSlots);
        public readonly Blueprints Blueprints = new Blueprints();

        public float Hp = GameConfig.PlayerMaxHp, Hunger = 100f, Thirst = 100f;
        public bool Dead;
        public double NextUse;
        // Swings left on the item of fuel a fuelled tool (the chainsaw) last burnt.
        public int FuelTicks;
        // Until when turrets in peaceful mode take the player for hostile: a while after each shot.
        public double HostileUntil;

        // Crafting: recipe ids in order, the front one running.
        public readonly List<int> CraftQueue = new List<int>();
        public float CraftLeft;

        public int Research = -1;
        public float ResearchLeft;
        public ResearchMode ResearchMode;

        public bool God, Fly;
        public int Container;
        public int Vehicle, Seat = -1;

        public RateLimiter ChatRate, MarkRate, VoiceRate;
        public bool InvDirty, StatsDirty;
        public double StatsAt;

        public ItemId Held => HeldSlot >= 0 && HeldSlot < Inv.Slots.Length && !Inv.Slots[HeldSlot].IsEmpty
            ? Inv.Slots[HeldSlot].Item : ItemId.None;

        public float EyeY => Motor.Y + PlayerMotor.EyeHeight(in Motor);
    }
}
