using System.Collections.Generic;

namespace GaldaLix.Shared;

/// <summary>The sounds of bringing an item out and putting it away, grouped by what the item
/// is: sound groups are "draw_" and "holster_" followed by the kind's name.</summary>
public static class DrawSounds
{
    /// <summary>How far off another player's draw is still heard, in metres.</summary>
    public const float Range = 14f;

    public static bool Heard(float distance) => distance <= Range;

    public static DrawKind KindOf(ItemId id)
    {
        if (id == ItemId.None) return DrawKind.None;
        if (id is ItemId.Bow or ItemId.Crossbow) return DrawKind.Bow;
        if (Weapons.IsFirearm(id)) return DrawKind.Gun;
        switch (Melee.StyleOf(id))
        {
            case SwingStyle.Slash: case SwingStyle.Stab: case SwingStyle.Thrust: return DrawKind.Blade;
            case SwingStyle.Heavy: return id == ItemId.Katana ? DrawKind.Blade : DrawKind.Heavy;
            case SwingStyle.Chop: case SwingStyle.Pick: return id is ItemId.HeavyAxe ? DrawKind.Heavy : DrawKind.Wood;
            case SwingStyle.Saw: return DrawKind.Saw;
            case SwingStyle.Overhead: case SwingStyle.Bash: case SwingStyle.Tap: return DrawKind.Wood;
            default: return DrawKind.Light;
        }
    }

    /// <summary>Fills <paramref name="cues"/> for a change of hands: the old item goes away
    /// first, and the new one comes out once <paramref name="holster"/> seconds have passed
    /// (at once when the hand was empty).</summary>
    public static void Switch(ItemId from, ItemId to, float holster, List<DrawCue> cues)
    {
        cues.Clear();
        DrawKind away = KindOf(from), come = KindOf(to);
        if (away != DrawKind.None)
            cues.Add(new DrawCue { Group = "holster_" + Name(away), Volume = 0.45f, Delay = 0f, Pitch = 1f });
        if (come != DrawKind.None)
            cues.Add(new DrawCue
            {
                Group = "draw_" + Name(come), Volume = come == DrawKind.Light ? 0.4f : 0.6f,
                Delay = away != DrawKind.None ? holster : 0f, Pitch = come == DrawKind.Heavy ? 0.92f : 1f,
            });
    }

    static string Name(DrawKind k) => k.ToString().ToLowerInvariant();
}

/// <summary>What each weapon does to make ready after it comes out, and its sound.</summary>
public static class DrawRack
{
    public static RackAction ActionOf(ItemId gun) => gun switch
    {
        ItemId.Pistol => RackAction.Slide,
        ItemId.HeavyPistol => RackAction.Cylinder,
        ItemId.Smg or ItemId.DrumSmg or ItemId.AssaultRifle => RackAction.Handle,
        ItemId.MachineGun => RackAction.CoverHandle,
        ItemId.Rifle => RackAction.Bolt,
        ItemId.PipeGun or ItemId.PipeShotgun or ItemId.FlareGun => RackAction.Breech,
        ItemId.Crossbow or ItemId.RocketLauncher => RackAction.Inspect,
        _ => RackAction.None,
    };

    /// <summary>The sound group of the rack, or null for a weapon with nothing to rack.</summary>
    public static string SoundOf(ItemId gun) =>
        ActionOf(gun) == RackAction.None ? null : SoundBank.Rack(SoundBank.GunKey(gun));

    public static float Seconds(RackAction a) => a switch
    {
        RackAction.Slide => 0.55f,
        RackAction.Handle => 0.7f,
        RackAction.CoverHandle => 1.1f,
        RackAction.Bolt => 0.8f,
        RackAction.Cylinder or RackAction.Breech => 0.9f,
        _ => 1f,
    };
}

/// <summary>One rack after a draw: a wait for the draw to land, then the pull itself.</summary>
public struct RackState
{
    public ItemId Item;
    float _wait, _time, _length;
    bool _started;

    /// <summary>Waiting or under way.</summary>
    public bool Pending { get; private set; }

    public bool Running => Pending && _wait <= 0f;

    /// <summary>0..1 through the pull while it runs, -1 otherwise.</summary>
    public float Progress => Running ? System.Math.Min(1f, _time / _length) : -1f;

    public void Begin(ItemId item, float wait)
    {
        var action = DrawRack.ActionOf(item);
        Item = item;
        Pending = action != RackAction.None;
        _wait = System.Math.Max(0f, wait);
        _time = 0f;
        _started = false;
        _length = DrawRack.Seconds(action);
    }

    public void Cancel()
    {
        Pending = false;
        _time = 0f;
    }

    /// <summary>Advances the rack; true on the step the pull starts, when its sound is due.</summary>
    public bool Step(float dt)
    {
        if (!Pending) return false;
        if (_wait > 0f)
        {
            _wait -= dt;
            if (_wait > 0f) return false;
            dt = -_wait;
            _wait = 0f;
        }
        bool starts = !_started;
        _started = true;
        _time += dt;
        if (_time >= _length) Pending = false;
        return starts;
    }
}

/// <summary>What each other player last held, so a change can be heard as a draw.</summary>
public sealed class DrawWatcher
{
    readonly Dictionary<int, ItemId> _held = new();

    public IEnumerable<int> Known => _held.Keys;

    /// <summary>Notes what a player holds now; true when it changed since the last look. A first
    /// sighting only notes it, so players coming into view make no sound.</summary>
    public bool Observe(int id, ItemId now, out ItemId was)
    {
        bool seen = _held.TryGetValue(id, out was);
        _held[id] = now;
        return seen && was != now;
    }

    public void Forget(int id) => _held.Remove(id);
}
