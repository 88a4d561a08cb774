/*
 * Holds shared game rules: a three-tier research tree of workbench recipes and building pieces
 * paid for in scrap, the local player's threat marks over animals, the truck's driving and body
 * data, and the rules and network record for auto-turrets. TechTree is built once in its static
 * constructor from Defs, which fills id and recipe/piece lookups, links same-tier children, then
 * lays out each tier for display. ThreatMarks needs Update called each frame with the current
 * time, since its Fx handler reads that time for attribution; marks pile up until Take drains
 * them. TurretRules' aiming helpers share one angle convention, and Write fixes the wire layout
 * that RemoteTurret's Flags are decoded from.
 */
using System;
using System.Collections.Generic;
using LiteNetLib.Utils;

namespace GaldaLix.Shared;

/// <summary>
/// Static research tree; every node has an id, a tier, a scrap cost and an optional parent that
/// must be unlocked first.
/// </summary>
public static class TechTree
{
    /// <summary>
    /// Tiers are numbered 1..Tiers; the static constructor lays out each of them, and
    /// PageWidth/PageHeight are sized Tiers+1 so they can be indexed by tier.
    /// </summary>
    public const int Tiers=3;
    public const ItemId Currency=ItemId.Scrap;
    /// <summary>
    /// Ids leave gaps (20-29, 47, 50-59), so ById has null slots there and Get returns null for
    /// them.
    /// </summary>
    public const int RootI=0, RootII=30, RootIII=60;
    /// <summary>
    /// Root parents point into the previous tier (tier II hangs on node 9, tier III on node 36);
    /// these cross-tier links only gate unlocking, they are not added as children, so they don't
    /// affect layout. N resolves its recipe during initialization and throws if none exists, so the
    /// type fails to initialize.
    /// </summary>
    private static readonly TechNode[] Defs=
    {
        Root(RootI,1,"Основы",-1,0),
        N(1,1,ItemId.Blade,RootI,15),
        N(2,1,ItemId.Machete,1,25),
        N(3,1,ItemId.Sword,2,40),
        N(4,1,ItemId.IronSpear,1,25),
        N(5,1,ItemId.HeavyAxe,1,40),
        N(6,1,ItemId.Pipe,RootI,20),
        N(7,1,ItemId.PipeShotgun,6,30),
        N(8,1,ItemId.PipeGun,7,40),
        N(9,1,ItemId.Gear,6,25),
        N(10,1,ItemId.Crossbow,9,40),
        N(11,1,ItemId.Gunpowder,RootI,30),
        N(12,1,ItemId.Shell,11,30),
        N(13,1,ItemId.Satchel,11,50),
        N(14,1,ItemId.MedKit,RootI,20),
        N(15,1,ItemId.LeatherGloves,RootI,15),
        N(16,1,ItemId.LeatherBoots,15,20),
        N(17,1,ItemId.WoodChest,15,20),
        N(18,1,ItemId.BoneChest,17,25),
        N(19,1,ItemId.FlareGun,6,35),

        Root(RootII,2,"Механика",9,75),
        N(31,2,ItemId.Spring,RootII,50),
        N(32,2,ItemId.Pistol,31,75),
        N(33,2,ItemId.Ammo,32,60),
        N(34,2,ItemId.HeavyPistol,32,100),
        N(35,2,ItemId.Ammo50,34,75),
        N(36,2,ItemId.Smg,31,125),
        N(37,2,ItemId.Chainsaw,31,100),
        N(38,2,ItemId.SheetMetal,RootII,60),
        N(39,2,ItemId.MetalHelmet,38,75),
        N(40,2,ItemId.MetalChest,39,100),
        P(41,2,StructureKind.MetalDoor,38,100),
        P(48,2,StructureKind.GarageDoor,41,125),
        P(49,2,StructureKind.DoubleMetalDoor,41,90),
        N(42,2,ItemId.StoneCrusher,38,90),
        N(43,2,ItemId.Katana,RootII,80),
        N(44,2,ItemId.TacticalGloves,RootII,50),
        N(45,2,ItemId.MilitaryBoots,44,60),
        N(46,2,ItemId.Flare,RootII,75),

        Root(RootIII,3,"Оружейная",36,200),
        N(61,3,ItemId.Rifle,RootIII,150),
        N(62,3,ItemId.RifleAmmo,61,100),
        N(63,3,ItemId.AssaultRifle,62,250),
        N(64,3,ItemId.MachineGun,63,400),
        N(65,3,ItemId.DrumSmg,RootIII,200),
        N(66,3,ItemId.Turret,65,400),
        N(67,3,ItemId.BlastCharge,RootIII,250),
        N(68,3,ItemId.RocketLauncher,67,400),
        N(69,3,ItemId.Rocket,68,300),
        P(70,3,StructureKind.ArmoredDoor,RootIII,250),
    };

    /// <summary>
    /// The same array object as Defs, not a copy.
    /// </summary>
    public static readonly TechNode[] All=Defs;

    /// <summary>
    /// Recipe id to node; if two nodes named the same recipe the later one would overwrite the
    /// earlier here.
    /// </summary>
    private static readonly Dictionary<int,TechNode> _byRecipe=new();
    private static readonly Dictionary<StructureKind,TechNode> _byPiece=new();
    /// <summary>
    /// Every structure kind that has a Piece node; kinds outside this set are always allowed by
    /// PieceAllowed.
    /// </summary>
    public static readonly HashSet<StructureKind> RequiresResearch=new();

    /// <summary>
    /// Indexed by node id, length max id + 1.
    /// </summary>
    public static readonly TechNode[] ById;
    public static readonly int IdCount;
    /// <summary>
    /// PageWidth and PageHeight are declared below, but all static field initializers run before
    /// this body, so Layout can write to them.
    /// </summary>
    static TechTree()
    {
        int n=0;
        foreach(var d in Defs) n=Math.Max(n,d.Id);
        IdCount=n+1;
        ById=new TechNode[IdCount];
        foreach(var d in Defs)
        {
            // A repeated id would otherwise silently replace the earlier node.
            if(ById[d.Id]!=null) throw new InvalidOperationException("tech node id used twice: "+d.Id);
            ById[d.Id]=d;
            if(d.Kind==TechKind.Recipe) _byRecipe[d.Recipe]=d;
            if(d.Kind==TechKind.Piece) { _byPiece[d.Piece]=d; RequiresResearch.Add(d.Piece); }
        }
        // Children are appended in Defs order, which is the top-to-bottom order Layout places them
        // in; only same-tier parents collect children.
        foreach(var d in Defs)
            if(d.Parent>=0 && ById[d.Parent]!=null && ById[d.Parent].Tier==d.Tier)
                ById[d.Parent].Children.Add(d.Id);

        for(int t=1;t<=Tiers;t++) Layout(t);
    }

    /// <summary>
    /// Takes the first non-hidden recipe with Tier of at least 1 that produces the item, in
    /// Items.Recipes order.
    /// </summary>
    private static int R(ItemId item)
    {
        foreach(var r in Items.Recipes)
            if(!r.Hidden && r.Tier>=1 && r.Result==item) return r.Id;
        throw new InvalidOperationException("no workbench recipe for "+item);
    }

    private static TechNode Root(int id,int tier,string title,int parent,int cost) =>
        new(){Id=id,Kind=TechKind.Root,Tier=tier,Title=title,Parent=parent,Cost=cost};
    private static TechNode N(int id,int tier,ItemId item,int parent,int cost) =>
        new(){Id=id,Kind=TechKind.Recipe,Tier=tier,Recipe=R(item),Parent=parent,Cost=cost};
    private static TechNode P(int id,int tier,StructureKind piece,int parent,int cost) =>
        new(){Id=id,Kind=TechKind.Piece,Tier=tier,Piece=piece,Parent=parent,Cost=cost};

    /// <summary>
    /// Returns null for negative ids, ids past the end and gap ids.
    /// </summary>
    public static TechNode Get(int id)=>id<0 || id>=ById.Length?null:ById[id];
    public static TechNode ForRecipe(int recipeId)=>_byRecipe.TryGetValue(recipeId,out var n)?n:null;
    public static TechNode ForPiece(StructureKind k)=>_byPiece.TryGetValue(k,out var n)?n:null;
    /// <summary>
    /// Null when Research.ForItem finds no recipe or that recipe has no tree node.
    /// </summary>
    public static TechNode ForItem(ItemId item)
    {
        var r=Research.ForItem(item);
        return r==null?null:ForRecipe(r.Id);
    }

    /// <summary>
    /// Linear scan; the first Root node of that tier, or null.
    /// </summary>
    public static TechNode RootOf(int tier)
    {
        foreach(var d in Defs) if(d.Kind==TechKind.Root && d.Tier==tier) return d;
        return null;
    }

    /// <summary>
    /// Roman numerals for 1 to 3, plain digits for anything else.
    /// </summary>
    public static string TierName(int tier)=>tier switch{1=>"I",2=>"II",3=>"III",_=>tier.ToString()};

    // Width and height of each tier's layout, indexed 1..=Tiers.
    public static readonly float[] PageWidth=new float[Tiers+1];
    /// <summary>
    /// Index 0 is never written and stays zero.
    /// </summary>
    public static readonly float[] PageHeight=new float[Tiers+1];

    // Lays out one tier: the root's branches are split into two groups of roughly
    // equal leaf count, one placed to the left of the root and one to the right.
    private static void Layout(int tier)
    {
        var root=RootOf(tier);
        if(root==null) return;

        // Total leaves under the root; a root with no children counts as 1.
        int al=Leaves(root);
        // Number of root children put on the left; 0 puts every branch on the right, as with zero
        // or one child.
        int bestN=0;
        if(root.Children.Count>1)
        {
            // Tries each split point i (children before i go left) and keeps the one where |total
            // - 2*left|, the left/right leaf difference, is smallest; strict < keeps the earliest
            // on ties. Example: branch leaves 3,1,2 give total 6; i=1 gives |6-6|=0, i=2 gives
            // |6-8|=2, so bestN=1.
            int best=int.MaxValue,left=0;
            for(int i=1;i<root.Children.Count;i++)
            {
                left+=Leaves(ById[root.Children[i-1]]);
                int d=Math.Abs(al-left*2);
                if(d<best) { best=d; bestN=i; }
            }
        }

        float minX=0,maxX=0;
        // Places branches [from,to) on one side: X is the depth column times dir (-1 left, +1
        // right), each leaf takes the next row from rowStart, and returns the rows used.
        float Side(int from,int to,int dir,float rowStart)
        {
            float row=rowStart;
            void Place(TechNode n,int depth)
            {
                n.X=depth*dir; minX=Math.Min(minX,n.X); maxX=Math.Max(maxX,n.X);
                if(n.Children.Count==0) { n.Y=row; row++; return; }
                foreach(int c in n.Children) Place(ById[c],depth+1);
                // An inner node sits midway between its first and last child, not at the average
                // of all children.
                n.Y=(ById[n.Children[0]].Y+ById[n.Children[^1]].Y)*0.5f;
            }
            for(int i=from;i<to;i++) Place(ById[root.Children[i]],1);
            return row-rowStart;
        }
        // Each side is centred vertically in the taller side's height. Example: la=6, lb=5 gives
        // head=6, left rows start at 0 and right rows at 0.5.
        float la=0; for(int i=0;i<bestN;i++) la+=Leaves(ById[root.Children[i]]);
        float lb=al-la;
        float head=Math.Max(la,lb);
        Side(0,bestN,-1,(head-la)*0.5f);
        Side(bestN,root.Children.Count,1,(head-lb)*0.5f);
        // Centres the root between row 0 and row head-1.
        root.X=0; root.Y=(head-1)*0.5f;
        // Shifts the tier so its leftmost column is X=0; the root then sits at -minX, which RootX
        // reports.
        foreach(var n in Defs) if(n.Tier==tier) n.X-=minX;
        PageWidth[tier]=maxX-minX;
        // The last row index, not the row count; never negative.
        PageHeight[tier]=Math.Max(0,head-1);
    }

    /// <summary>
    /// 0 when the tier has no root.
    /// </summary>
    public static float RootX(int tier)=>RootOf(tier)?.X ?? 0;

    /// <summary>
    /// Tier 0 sums every tier; root costs are included.
    /// </summary>
    public static int TotalCost(int tier=0)
    {
        int s=0;
        foreach(var d in Defs) if(tier==0 || d.Tier==tier) s+=d.Cost;
        return s;
    }

    /// <summary>
    /// Includes the tier's root.
    /// </summary>
    public static int CountOn(int tier)
    {
        int n=0;
        foreach(var d in Defs) if(d.Tier==tier) n++;
        return n;
    }

    /// <summary>
    /// Whether a node counts as open is decided by Blueprints.Unlocked.
    /// </summary>
    public static int OpenOn(int tier,Blueprints known)
    {
        int n=0;
        foreach(var d in Defs) if(d.Tier==tier && known.Unlocked(d)) n++;
        return n;
    }

    // Counts the leaf fan of a subtree so the first-level branches can be split
    // into two groups of roughly equal total size, one reopened left and one right.
    // The span allotted to each node is the number of leaves under it, not its
    // count of direct children, so a node with one long subfork is placed the
    // width of that fork rather than the width of a child count.
    private static int Leaves(TechNode n)
    {
        // A childless node occupies one row.
        if(n.Children.Count==0) return 1;
        int t=0; foreach(int c in n.Children) t+=Leaves(ById[c]); return t;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is reported, so a player away from the
    /// bench without enough scrap gets NoScrap, not NoBench. Scrap is only compared here, never
    /// deducted.
    /// </summary>
    public static TechResult Check(int id,Blueprints known,int scrap,bool atBench)
    {
        var n=Get(id);
        if(n==null) return TechResult.Unknown;
        if(known.Unlocked(n)) return TechResult.AlreadyOpen;
        if(!ParentOpen(n,known)) return TechResult.ParentLocked;
        if(scrap<n.Cost) return TechResult.NoScrap;
        if(!atBench) return TechResult.NoBench;
        return TechResult.Ok;
    }

    public static bool ParentOpen(TechNode n,Blueprints known)
    {
        if(n.Parent<0) return true;
        var p=Get(n.Parent);
        return p!=null && known.Unlocked(p);
    }

    /// <summary>
    /// True for a node that is still locked and whose parent is open.
    /// </summary>
    public static bool Available(TechNode n,Blueprints known)=>!known.Unlocked(n) && ParentOpen(n,known);

    /// <summary>
    /// Kinds with no Piece node always pass; researchable kinds fail when known is null.
    /// </summary>
    public static bool PieceAllowed(StructureKind k,Blueprints known)
        =>!_byPiece.TryGetValue(k,out var n) || (known!=null && known.Unlocked(n));

    /// <summary>
    /// Ok, NoBench and the default branch never read n, so an Unknown result may be passed with a
    /// null node; the other cases need n.
    /// </summary>
    public static string ResultText(TechResult r,TechNode n)
    {
        switch(r)
        {
            case TechResult.Ok: return "";
            case TechResult.AlreadyOpen: return n.Name+" уже открыто";
            case TechResult.ParentLocked: return "Сначала откройте: "+(Get(n.Parent)?.Name ?? "предыдущий узел");
            case TechResult.NoScrap: return "Не хватает обломков: нужно "+n.Cost;
            case TechResult.NoBench: return "Открывать технологии можно только у верстака";
            default: return "Нет такой технологии";
        }
    }
}

/// <summary>
/// Marks shown over animals for the local player: a claw on the animal that just
/// hurt them, and a paw when a hostile one notices them.
/// </summary>
public sealed class ThreatMarks:IDisposable
{
    /// <summary>
    /// Claw marks an animal that hurt the player, Paw one that noticed them.
    /// </summary>
    public enum Kind:byte{Claw=0,Paw}
    /// <summary>
    /// Animal is the animal's id; X/Y/Z is where the mark is drawn.
    /// </summary>
    public struct Mark{public Kind Kind;public int Animal;public float X,Y,Z;}

    /// <summary>
    /// Minimum seconds between two paw marks on the same animal.
    /// </summary>
    public const float PawCooldown=3f;
    /// <summary>
    /// Used both as the seconds a recorded swing stays eligible for a hit, and as the height of
    /// every mark above the animal's position.
    /// </summary>
    public const float BiteWindow=0.6f;
    /// <summary>
    /// An attack effect within this distance of the player's body centre is recorded as a swing at
    /// them.
    /// </summary>
    public const float AttackReach=4.5f;

    private readonly GameClient _c;
    /// <summary>
    /// Time of the last Update; OnFx uses it, so swing timing has frame resolution.
    /// </summary>
    private double _now;
    /// <summary>
    /// Marks waiting for Take.
    /// </summary>
    private readonly List<Mark> _new=new();
    private readonly Dictionary<int,Seen> _seen=new();
    /// <summary>
    /// Scratch list of ids to prune, since _seen can't be modified while it is enumerated.
    /// </summary>
    private readonly List<int> _gone=new();
    /// <summary>
    /// -1 and -100 mean no swing is recent when the object is created.
    /// </summary>
    private int _swingBy=-1;
    private double _swingAt=-100;

    /// <summary>
    /// What the previous Update saw of one animal, for detecting transitions.
    /// </summary>
    private sealed class Seen
    {
        public bool Noticed;
        public AnimalState State;
        public double LastSeen;
        /// <summary>
        /// Starts at -100 so the cooldown doesn't block an animal's first paw.
        /// </summary>
        public double PawAt=-100;
    }

    /// <summary>
    /// Subscribes to the client's Fx event; Dispose must be called to unsubscribe.
    /// </summary>
    public ThreatMarks(GameClient c)
    {
        _c=c;
        _c.Fx+=OnFx;
    }

    public void Dispose()=>_c.Fx-=OnFx;

    // Whose step the creature heard.
    public static bool StepMarked(int myId,int who,bool bot,bool guard)
        =>who!=myId && !bot && !guard;

    /// <summary>
    /// Any source other than the local player.
    /// </summary>
    public static bool ShotMarked(int myId,int source)=>source!=myId;

    /// <summary>
    /// Chase and Attack always qualify; Alert and Flee only when the cause was sight or a shot, or
    /// hearing for a predator; any other state never does.
    /// </summary>
    public static bool PawWorthy(AnimalState state,NoticeCause cause,bool predator)
    {
        if(state==AnimalState.Chase || state==AnimalState.Attack) return true;
        if(state!=AnimalState.Alert && state!=AnimalState.Flee) return false;
        return cause==NoticeCause.Sight
            || cause==NoticeCause.Shot
            || (predator && cause==NoticeCause.Hearing);
    }

    /// <summary>
    /// A paw fires when an animal becomes noticed, or when an already noticed one goes from Alert
    /// to Chase or Flee; an animal staying in Chase gives nothing new.
    /// </summary>
    public static bool PawFor(bool wasNoticed,AnimalState was,bool noticed,AnimalState now)
    {
        if(!noticed) return false;
        if(!wasNoticed) return true;
        return (now==AnimalState.Chase || now==AnimalState.Flee) && was==AnimalState.Alert;
    }

    public void Update(double now)
    {
        _now=now;
        foreach(var a in _c.Animals.Values)
        {
            // Invisible animals keep their stale record, and it is pruned once they stay unseen
            // for more than 5 seconds.
            if(!a.Visible) continue;
            // A new record starts un-noticed, so an animal that is already noticed when first seen
            // gets a paw.
            if(!_seen.TryGetValue(a.Id,out var s)) { s=new Seen(); _seen[a.Id]=s; }
            // Bit 64 of Flags marks noticed; a dead animal never counts as noticing.
            bool noticed=!a.Dead && (a.Flags&64)!=0;
            if(PawFor(s.Noticed,s.State,noticed,a.State) && now-s.PawAt>=PawCooldown)
            {
                s.PawAt=now;
                _new.Add(new Mark{Kind=Kind.Paw,Animal=a.Id,X=a.X,Y=a.Y+BiteWindow,Z=a.Z});
            }
            // Stored whether or not a paw fired, so the next frame compares against this frame.
            s.Noticed=noticed; s.State=a.State; s.LastSeen=now;
        }
        _gone.Clear();
        // Drops animals not seen for over 5 seconds.
        foreach(var kv in _seen) if(now-kv.Value.LastSeen>5) _gone.Add(kv.Key);
        foreach(int id in _gone) _seen.Remove(id);
    }

    /// <summary>
    /// Appends pending marks to the caller's list and clears them, so each mark is delivered once;
    /// returns how many were added.
    /// </summary>
    public int Take(List<Mark> into)
    {
        int n=_new.Count;
        into.AddRange(_new);
        _new.Clear();
        return n;
    }

    private void OnFx(FxKind kind,float x,float y,float z,int source)
    {
        // No marks or swing tracking while the local player is dead.
        if(_c.Dead) return;
        // Player position is the feet; the middle of the body is one metre up.
        float px=_c.RenderX,py=_c.RenderY+1,pz=_c.RenderZ;
        float dx=x-px,dy=y-py,dz=z-pz;
        float d2=dx*dx+dy*dy+dz*dz;

        if(kind==FxKind.AnimalAttack)
        {
            // Remembers which animal swung near the player and when, for attributing a following
            // hit.
            if(d2<=AttackReach*AttackReach) { _swingBy=source; _swingAt=_now; }
            return;
        }

        // Only player hits with source 0 within 1.6 m of the body centre produce a claw.
        if(kind!=FxKind.HitPlayer || source!=0 || d2>1.6f*1.6f) return;

        // What hit it: the animal that just swung if that was recent, else the
        // nearest visible one.
        RemoteAnimal who=null;
        // TryGetValue leaves who null if that animal is gone, which falls through to the
        // nearest-animal search.
        if(_now-_swingAt<=BiteWindow) _c.Animals.TryGetValue(_swingBy,out who);
        if(who==null)
        {
            // 25 is 5 squared: the nearest visible living animal within 5 m, measured on the
            // ground plane only.
            float best=25f;
            foreach(var a in _c.Animals.Values)
            {
                if(!a.Visible || a.Dead) continue;
                float ax=a.X-px,az=a.Z-pz;
                float d=ax*ax+az*az;
                if(d<best) { best=d; who=a; }
            }
        }
        if(who==null) return;

        _new.Add(new Mark{Kind=Kind.Claw,Animal=who.Id,X=who.X,Y=who.Y+BiteWindow,Z=who.Z});
        // Clears the attacker so a second hit in the same window falls back to the nearest-animal
        // search.
        _swingBy=-1;
    }
}

/// <summary>
/// Driving and suspension numbers for one vehicle.
/// </summary>
public sealed class CarTuning
{
    public float Mass;
    public float WheelRadius;
    public float Rest;
    public float Travel;
    /// <summary>
    /// Wheel mount points; TruckSim fills four.
    /// </summary>
    public Vec3[] Wheels;
    public float Spring;
    public float Damper;
    public float BumpStop;
    public float AntiRoll;
    public float MaxSpeed;
    public float EngineForce;
    public float ReverseForce;
    public float ReverseMax;
    public float BrakeForce;
    public float FrontDrive;
    public float RollingResistance;
    public float AirDrag;
    public float GripLat;
    public float GripLong;
    public float SteerLow;
    public float SteerHigh;
    public float YawDamping;
    public float BandBottom;
    public bool ClimbsRocks;
    public float DriftRearGrip;
    public float DriftYawRate;
    public float DriftTorque;
    public float DriftDrive;
}

public static class TruckSim
{
    /// <summary>
    /// Used by both Tuning and Def.
    /// </summary>
    public const float Mass=1800f;
    // The height of the truck's bed over the terrain at rest.
    public const float RideHeight=0.95f;
    public const float Rest=0.3f;
    public const float Travel=0.3f;
    /// <summary>
    /// Subtracted from the wheel mount height in Wheel.
    /// </summary>
    private const float Sag=0.11f;
    public const float MaxSpeed=13.519999f;
    public const ItemId Fuel=ItemId.LowGradeFuel;
    public const float FuelSecondsPerItem=10f;
    public const float IdleBurn=0.1f;
    /// <summary>
    /// Any nonzero status stops the engine: EngineRuns is true only for 0.
    /// </summary>
    public const byte StatusBroken=1,StatusNoFuel=2;

    /// <summary>
    /// Idle costs IdleBurn per second and full throttle costs 1; reverse burns like forward.
    /// Example: throttle 0.5 gives dt*(0.1+0.9*0.5)=0.55*dt.
    /// </summary>
    public static float Burn(float throttle,float dt)
        =>dt*(IdleBurn+(1f-IdleBurn)*MathF.Min(1f,MathF.Abs(throttle)));

    /// <summary>
    /// Items needed to repair; brought counts are matched to this list by index.
    /// </summary>
    public static readonly ItemCost[] Repair=
    {
        new(ItemId.WheelSet,1),
        new(ItemId.EnginePart,2),
        new(ItemId.CarBattery,1),
        new(ItemId.Scrap,40),
        new(ItemId.MetalFragments,150),
    };
    /// <summary>
    /// A null or short brought array counts as nothing brought, and surplus clamps to 0. Example: 1
    /// engine part brought against 2 leaves 1 missing.
    /// </summary>
    public static int Missing(int i,int[] brought)
        =>Math.Max(0,Repair[i].Count-(brought!=null && i<brought.Length?brought[i]:0));
    public static bool Repaired(int[] brought)
    {
        for(int i=0;i<Repair.Length;i++) if(Missing(i,brought)>0) return false;
        return true;
    }
    public static bool EngineRuns(byte status)=>status==0;

    /// <summary>
    /// TruckWheels holds x,y,z triples, so indices 2 and 8 are the z of wheels 0 and 2; the body's
    /// Z coordinates are centred on their midpoint.
    /// </summary>
    public static readonly float AxleZ=(WreckShapes.TruckWheels[2]+WreckShapes.TruckWheels[8])*0.5f;
    /// <summary>
    /// Moves the model down by the ride height and along Z by the axle midpoint to match the body
    /// frame.
    /// </summary>
    public static Vec3 ModelOffset=>new(0,-RideHeight,-AxleZ);

    /// <summary>
    /// i^1 pairs wheels 0 with 1 and 2 with 3; even indices get negative X. Height is
    /// 0.3-0.11+0.414-0.95 = -0.346.
    /// </summary>
    private static Vec3 Wheel(int i)
    {
        var ws=WreckShapes.TruckWheels;
        // Both wheels of an axle are averaged so the pair sits symmetrically.
        float x=(MathF.Abs(ws[i*3])+MathF.Abs(ws[(i^1)*3]))*0.5f*(i%2==0?-1:1);
        float z=(ws[i*3+2]+ws[(i^1)*3+2])*0.5f-AxleZ;
        float y=Rest-Sag+0.414f-RideHeight;
        return new(x,y,z);
    }

    /// <summary>
    /// Hull extents in axle-centred Z.
    /// </summary>
    private static float Front=>WreckShapes.Truck.MaxZ-AxleZ;
    private static float Back=>WreckShapes.Truck.MinZ-AxleZ;

    /// <summary>
    /// WheelRadius 0.414 is the same value Wheel adds to the mount height.
    /// </summary>
    public static readonly CarTuning Tuning=new()
    {
        Mass=Mass,
        WheelRadius=0.414f,
        Rest=Rest,Travel=Travel,
        Wheels=new[]{Wheel(0),Wheel(1),Wheel(2),Wheel(3)},
        Spring=45000,
        Damper=4300,
        BumpStop=210000,
        AntiRoll=9000,
        MaxSpeed=MaxSpeed,
        EngineForce=8100,
        ReverseForce=9000,
        ReverseMax=8,
        BrakeForce=19000,
        FrontDrive=0.15f,
        RollingResistance=20,
        AirDrag=1.6f,
        GripLat=0.86f,
        GripLong=0.95f,
        SteerLow=0.52f,
        SteerHigh=0.17f,
        YawDamping=620,
        BandBottom=-0.6f,
        ClimbsRocks=false,
        DriftRearGrip=0.5f,DriftYawRate=1.8f,DriftTorque=30000,DriftDrive=0.5f,
    };

    public static readonly VehicleDef Def=MakeDef();
    private static VehicleDef MakeDef()
    {
        float bl=Front, bb=Back;
        float top=WreckShapes.Truck.Height-RideHeight;
        // Half width from the narrower side of the hull, less 0.1.
        float hw=MathF.Min(-WreckShapes.Truck.MinX,WreckShapes.Truck.MaxX)-0.1f;
        var w=Tuning.Wheels;
        // Three shapes at x = -hw+0.56, 0 and hw-0.56 with radius 0.56, built from the back and
        // front limits inset by 0.56; they serve both as Shape and as the first three Circles.
        var passed=new CircleShape[]
        {
        new(-hw+0.56f,bb+0.56f,-hw+0.56f,bl-0.56f,0.56f),
        new(0f,       bb+0.56f,0f,       bl-0.56f,0.56f),
        new(hw-0.56f, bb+0.56f,hw-0.56f, bl-0.56f,0.56f)
        };
        return new()
        {
        Kind=VehicleKind.Truck,Name="Ржавый пикап",Mass=Mass,
        Inertia=new(4500,4800,1100),MaxHp=9000,
        Seats=new[]{new Vec3(-0.42f,0.12f,0.08f),new Vec3(0.42f,0.12f,0.08f)},
        RideHeight=RideHeight,
        Circles=new[]
        {
        passed[0],passed[1],passed[2],
        new CircleShape(w[0].X,w[0].Z,0.44f),new CircleShape(w[1].X,w[1].Z,0.44f),
        new CircleShape(w[2].X,w[2].Z,0.44f),new CircleShape(w[3].X,w[3].Z,0.44f)
        },
        Shape=passed,BandBottom=-0.6f,BandTop=top,
        Hull=new[]
        {
        new Vec3(-0.6f,top-0.1f,0.6f),
        new Vec3(0.6f,top-0.1f,0.6f),
        new Vec3(-0.6f,top-0.1f,-0.35f),
        new Vec3(0.6f,top-0.1f,-0.35f),
        new Vec3(-hw,-0.3f,bl-0.2f),
        new Vec3(hw,-0.3f,bl-0.2f),
        new Vec3(-hw,-0.35f,bb+0.2f),
        new Vec3(hw,-0.35f,bb+0.2f),
        new Vec3(-hw,0.45f,bb+0.1f),
        new Vec3(hw,0.45f,bb+0.1f),
        new Vec3(-hw-0.05f,0.2f,0f),
        new Vec3(hw+0.05f,0.2f,0f)
        },
        SolidRadius=1.2f,SolidBottom=-0.85f,SolidTop=top,
        ImpactThreshold=5,ImpactDamage=6,
        StorageLocal=new(0,0.05f,(Back+0.2f-0.9f)*0.5f+0.05f),
        StorageSize=new(1.8f,0.3f,1.5f),Slots=12,
        BoxHalfW=hw,BoxFront=Front,BoxBack=Back,
    };
    }
}

/// <summary>
/// Shared turret rules: targeting choices, aim limits and motion, spread, and the network record.
/// </summary>
public static class TurretRules
{
    public const string Name="Автотурель";
    public const float MaxHp=500f;
    public const int Slots=6;
    public const ItemId Ammo=ItemId.RifleAmmo;
    public const ItemId Weapon=ItemId.MachineGun;
    public const float HalfSize=0.3f;
    public const float Height=0.8f;
    public const float PivotHeight=0.578f;
    public const float MuzzleLength=0.48f;
    public const float Range=30f;
    public const float YawLimit=60f;
    public const float PitchUp=40f;
    public const float PitchDown=30f;
    public const float YawRate=140f;
    public const float PitchRate=90f;
    public const float ScanInterval=0.25f;
    public const float AcquireSeconds=0.6f;
    public const float LoseSeconds=1.2f;
    public const float FireTolerance=4f;
    public const float IdleReturnRate=35f;
    public const int BurstMin=6;
    public const int BurstMax=10;
    public const float BurstPauseMin=0.45f;
    public const float BurstPauseMax=0.85f;
    public const float SpreadBase=1.6f;
    public const float SpreadPerMetre=0.035f;
    public const float SpreadMoving=1.2f;
    public const float SpreadFresh=1.5f;
    public const float SettleSeconds=1.2f;
    public const float BulletRange=120f;
    public const float HostileSeconds=60f;
    public const float ZoneRadius=30f;
    public const float BulletDamageShare=0.4f;

    // Owner settings.
    public const byte FlagAnimals=1;
    public const byte FlagPeaceful=2;
    /// <summary>
    /// Animals on, peaceful off.
    /// </summary>
    public const byte DefaultSettings=FlagAnimals;

    // Flags sent to clients.
    public const byte NetTarget=1;
    public const byte NetWarn=2;
    public const byte NetNoAmmo=4;
    public const byte NetOn=8;

    /// <summary>
    /// Effect sources at or above 2^22 are turrets.
    /// </summary>
    public const int FxSourceBase=1<<22;
    // Id, yaw, pitch and flags as written by Write.
    public const int EntryBytes=9;

    public static readonly ItemCost[] RepairBase=
    {
        new(ItemId.MetalFragments,200),
        new(ItemId.Gear,2),
    };

    /// <summary>
    /// Relies on turret sources being offset by FxSourceBase.
    /// </summary>
    public static bool IsTurretSource(int source)=>source>=FxSourceBase;
    public static bool Animals(byte settings)=>(settings&FlagAnimals)!=0;
    public static bool Peaceful(byte settings)=>(settings&FlagPeaceful)!=0;
    public static bool Accepts(ItemId item)=>item==Ammo;

    // The turret faces one of four directions, by the edge it was built on.
    public static float FacingYaw(byte edge)=>(edge&3)*90f;

    /// <summary>
    /// Only strangers are shot; the peaceful setting spares them unless they are marked hostile.
    /// </summary>
    public static bool ShootsPlayer(TurretRelation rel,bool hostile,byte settings)
        =>rel==TurretRelation.Stranger && (!Peaceful(settings) || hostile);

    // Animals of the default temper are left alone.
    public static bool ShootsAnimal(AnimalKind kind,bool dead,byte settings)
        =>!dead && Animals(settings) && GaldaLix.Shared.Animals.Get(kind).Temper!=default;

    /// <summary>
    /// Signed shortest turn from a to b in (-180,180]; C# % keeps the sign of the dividend.
    /// Example: a=10, b=350 gives 340, then -20.
    /// </summary>
    public static float DeltaAngle(float a,float b)
    {
        float d=(b-a)%360f;
        if(d>180f) d-=360f;
        if(d<=-180f) d+=360f;
        return d;
    }

    /// <summary>
    /// Yaw 0 points along +Z and 90 along +X; pitch is negative when the target is above, which is
    /// why InCone allows down to -PitchUp.
    /// </summary>
    public static void AimAt(float ox,float oy,float oz,float tx,float ty,float tz,out float yaw,out float pitch)
    {
        float dx=tx-ox,dy=ty-oy,dz=tz-oz;
        yaw=MathF.Atan2(dx,dz)*180f/MathF.PI;
        pitch=-MathF.Atan2(dy,MathF.Sqrt(dx*dx+dz*dz))*180f/MathF.PI;
    }

    public static bool InCone(float facingYaw,float yaw,float pitch)
        =>MathF.Abs(DeltaAngle(facingYaw,yaw))<=YawLimit && pitch>=-PitchUp && pitch<=PitchDown;

    /// <summary>
    /// Yaw is limited to YawLimit either side of the facing and rewrapped to [0,360).
    /// </summary>
    public static void ClampToCone(float facingYaw,ref float yaw,ref float pitch)
    {
        float d=Math.Clamp(DeltaAngle(facingYaw,yaw),-YawLimit,YawLimit);
        yaw=Wrap(facingYaw+d);
        pitch=Math.Clamp(pitch,-PitchUp,PitchDown);
    }

    // Turns toward the wanted aim at the given rates; true once within firing tolerance.
    public static bool Traverse(ref float yaw,ref float pitch,float wantYaw,float wantPitch,float dt,float yawRate=YawRate,float pitchRate=PitchRate)
    {
        // Yaw turns the short way with its step capped at yawRate*dt; pitch moves straight,
        // without wrapping. Example: yaw 0, want 90, dt 0.1 turns to 14 and returns false.
        float dy=DeltaAngle(yaw,wantYaw);
        float sy=yawRate*dt;
        yaw=Wrap(yaw+Math.Clamp(dy,-sy,sy));
        float dp=wantPitch-pitch;
        float sp=pitchRate*dt;
        pitch+=Math.Clamp(dp,-sp,sp);
        return MathF.Abs(DeltaAngle(yaw,wantYaw))<=FireTolerance && MathF.Abs(wantPitch-pitch)<=FireTolerance;
    }

    /// <summary>
    /// Result in [0,360), negatives included.
    /// </summary>
    public static float Wrap(float yaw)
    {
        yaw%=360f;
        return yaw<0f?yaw+360f:yaw;
    }

    public static void Pivot(Structure s,out float x,out float y,out float z)
    {
        x=s.X; y=s.Y+PivotHeight; z=s.Z;
    }

    /// <summary>
    /// A point MuzzleLength from the pivot along the aim direction from Aim.Direction.
    /// </summary>
    public static void Muzzle(Structure s,float yaw,float pitch,out float x,out float y,out float z)
    {
        Aim.Direction(yaw,pitch,out float dx,out float dy,out float dz);
        x=s.X+dx*MuzzleLength;
        y=s.Y+PivotHeight+dy*MuzzleLength;
        z=s.Z+dz*MuzzleLength;
    }

    // Wider with distance, a moving target and a target only just picked up.
    public static float Spread(float distance,bool targetMoving,float tracked)
    {
        float fresh=Math.Clamp(1f-tracked/SettleSeconds,0f,1f);
        return SpreadBase+distance*SpreadPerMetre+(targetMoving?SpreadMoving:0f)+SpreadFresh*fresh;
    }

    /// <summary>
    /// The turret takes BulletDamageShare of the damage Weapons.BulletDamage returns.
    /// </summary>
    public static float BulletDamageTaken(ItemDef def,WeaponStats w,float distance)
        =>Weapons.BulletDamage(def,w,distance,false)*BulletDamageShare;

    /// <summary>
    /// Firing interval is the machine gun's cooldown.
    /// </summary>
    public static float ShotInterval=>Weapons.Get(Weapon).Cooldown;

    /// <summary>
    /// 9 bytes, matching EntryBytes: int id, yaw scaled from [0,360) to a ushort, pitch in
    /// hundredths clamped to the short range, and the flag byte.
    /// </summary>
    public static void Write(NetDataWriter w,int id,float yaw,float pitch,byte flags)
    {
        w.Put(id);
        w.Put((ushort)(Wrap(yaw)/360f*65535f));
        w.Put((short)Math.Clamp((int)MathF.Round(pitch*100f),short.MinValue,short.MaxValue));
        w.Put(flags);
    }
}

// What every receiver sees of a turret: where it looks and what it is doing.
public sealed class RemoteTurret
{
    public int Id;
    public byte Flags;
    public float Yaw;
    public float Pitch;
    /// <summary>
    /// Two timed aim samples; T1 starts at -1 before any sample is stored.
    /// </summary>
    internal float Yaw0,Pitch0,Yaw1,Pitch1;
    internal double T0,T1=-1,LastSeen;
    /// <summary>
    /// Each property tests one NetTarget, NetWarn or NetNoAmmo bit of the received flags.
    /// </summary>
    public bool HasTarget=>(Flags&TurretRules.NetTarget)!=0;
    public bool Warning=>(Flags&TurretRules.NetWarn)!=0;
    public bool NoAmmo=>(Flags&TurretRules.NetNoAmmo)!=0;
}
