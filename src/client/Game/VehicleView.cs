using System.Collections.Generic;using GaldaLix.Shared;using UnityEngine;
using Random=UnityEngine.Random;

namespace GaldaLix.Client{
/// <summary>Shows every vehicle the client knows: visuals follow the vehicle state, plus the follow camera
/// for our own vehicle and render-only effects (suspension, wheel spin, steer, rotor blur, downwash, dust,
/// skids, smoke, crash shake), all with hard draw-distance budgets.</summary>
public sealed class VehicleView
{
readonly GameClient _client;
readonly WorldView _view;
readonly Transform _parent;
readonly VehicleArt _art;
readonly ArtLibrary _lib;
readonly Dictionary<int, Vis> _vis=new Dictionary<int, Vis>();
readonly List<int> _drop=new List<int>();
readonly SkidMarks _skids;
readonly Puffs _puffs;

/// <summary>Look controls the follow camera reads and eases toward the vehicle's heading.</summary>
public Controls Controls;
public bool FirstPerson;
/// <summary>Layout tool: show the stand-in sitters, or hide them to view the vehicle empty.</summary>
public bool PlaceholderSitters=true;
const float DetailDistance=90f,EffectDistance=70f;

class Vis
{
    public ClientVehicle V;
    public GameObject Root;
    public BuggyRig Buggy;
    public CopterRig Copter;
    public TruckRig Truck;
    public readonly Transform[] Sitters=new Transform[4];  // lazy-built mannequins
    public readonly int[] SitterIds=new int[4];
    public readonly GaldaLix.Shared.BuggySim.Wheel[] Wheels=new GaldaLix.Shared.BuggySim.Wheel[4];
    public readonly Vector3[] LastMark=new Vector3[4];
    public readonly bool[] Marking=new bool[4];
    public readonly float[] DustDebt=new float[4];
    public float DownwashDebt,SmokeDebt;
    public bool BrakeLit;
    public float Shake,Crumple;       // crash effect strength, decays to 0
    public Vector3 CrumpleDir;
}

public VehicleView(WorldView view,GameClient client,Transform parent,ArtLibrary art)
{
    _view=view;_client=client;_parent=parent;_art=VehicleArt.Get(art);_lib=art;
    _skids=new SkidMarks(parent,_art.Skid);
    _puffs=new Puffs(parent,_art.Puff,140);
    foreach(var v in client.Vehicles.Values)Add(v);
    client.VehicleAdded+=Add;client.VehicleRemoved+=Remove;
}

static Vector3 V3(Vec3 v)=>new Vector3(v.X,v.Y,v.Z);
static Quaternion Q(Quat q)=>new Quaternion(q.X,q.Y,q.Z,q.W);

void Add(ClientVehicle v)
{
    Remove(v.Id);
    var vis=new Vis{V=v};
    if(v.Kind==VehicleKind.Minicopter){var r=VehicleModels.Copter(_parent,_art);vis.Copter=r;vis.Root=r.Root;}
    else if(v.Kind==VehicleKind.Truck){var t=TruckModels.Build(_parent,_lib,_art.RustSheet);vis.Truck=t;vis.Root=t.Root;}
    else {var b=VehicleModels.Buggy(_parent,_art);vis.Buggy=b;vis.Root=b.Root;}
    vis.Root.transform.SetPositionAndRotation(V3(v.State.Pos),Q(v.State.Rot));
    _vis[v.Id]=vis;
    if(!WeaponFx.NoPrewarm){vis.Shake=.01f;vis.Crumple=.01f;vis.CrumpleDir=Vector3.right;} // one warm pose so the first real hit pops
}

public void OnCrash(in VehicleCrash c)
{
    float s=Mathf.Clamp01(c.Strength/10f);
    if(_vis.TryGetValue(c.VehicleId,out var v)&&v.V.Visible)      // the trembling target...
    {
        v.Shake=Mathf.Max(v.Shake,.35f+.65f*s);
        var lh=Quaternion.Inverse(Q(v.V.State.Rot))*new Vector3(c.Normal.X,0,c.Normal.Z);
        if(s>v.Crumple*.8f){v.Crumple=Mathf.Max(v.Crumple,s);v.CrumpleDir=new Vector3(Mathf.Abs(lh.x),0,Mathf.Abs(lh.z)).normalized;}
    }
    var p=V3(c.Point);                                            // impact + upward blast
    var n=new Vector3(c.Normal.X,0,c.Normal.Z);
    int k=2+Mathf.RoundToInt(6*s);
    for(int i=0;i<k;i++)_puffs.Spawn(p+Random.insideUnitSphere*.3f,n*Random.Range(1f,3f)+Vector3.up*Random.Range(.5f,1.6f)+Random.insideUnitSphere,new Color(.60f,.53f,.43f,.35f+.25f*s),Random.Range(.35f,.7f),Random.Range(.8f,1.5f));
    if(c.Mine){_jolt=Mathf.Max(_jolt,.3f+.7f*s);_joltDir=n;_joltPhase=0;} // ...and our body
}

// --- shared crash shake: a damped trembling pose on the hit vehicle, plus a push-aligned camera jolt for
// our own body. Cost is a few flops and only on vehicles that recently got hit.

/// <summary>Camera jolt for our own body. Magnitude and duration grow with the impact; the push direction
/// carries the kick. State here so it can outlast the crash message.</summary>
float _jolt;Vector3 _joltDir;float _joltPhase;

/// <summary>Warms the crash effects (puffs, sounds) over a few frames once the client has been in the world
/// for a while, so the first real crash doesn't hitch.</summary>
int _crashWarm=4,_crashWarmWait;/// <summary>Script mode (see <see cref="CameraRig.ScriptPose"/>): forced yaw offset/pitch/distance for demo
/// cameras, and forced wheel length/steer so a rigged wheel can be exercised deterministically.</summary>
public static float ScriptYaw=float.NaN,ScriptPitch=15f,ScriptDistance=-1f,ScriptWheelLength=float.NaN,ScriptSteer=float.NaN;
void WarmCrash(Vector3 eye)
{
    if(_crashWarm<=0)return;
    if(_client.State!=ClientState.InWorld||GameAudio.I==null||++_crashWarmWait<45)return;
    _crashWarm--;
    if(WeaponFx.NoPrewarm){_crashWarm=0;return;}
    if(_crashWarm==2)_puffs.Warm(eye+Vector3.down*.5f);
    if(_crashWarm==0&&GameAudio.I!=null)foreach(var s in CrashSounds)GameAudio.I.Warm(s);
}
static readonly string[] CrashSounds={"crash","crash_heavy","melee_metal","melee_stone","melee_flesh"};

void CrashPose(Vis vis,float dt)
{
    var t=vis.Root.transform;
    if(vis.Shake>0)                                            // jitter + tiny pitch/roll wobble, squared falloff
    {
        vis.Shake=Mathf.Max(0,vis.Shake-dt*3.2f);
        float m=vis.Shake*vis.Shake,tt=Time.time*38f+vis.V.Id;  // unique phase per vehicle
        t.position+=new Vector3(Mathf.Sin(tt*1.3f),Mathf.Sin(tt*1.7f+1)*.6f,Mathf.Sin(tt*1.1f+2))*(.035f*m);
        t.rotation*=Quaternion.Euler(Mathf.Sin(tt)*2.2f*m,0,Mathf.Sin(tt*1.4f+.5f)*2.6f*m);
    }
    if(vis.Crumple>0)                                           // squash along the impact normal
    {
        vis.Crumple=Mathf.Max(0,vis.Crumple-dt*2.4f);
        float c=vis.Crumple,sq=.07f*c*c*(1+.35f*Mathf.Sin(Time.time*30f)*c);
        var d=vis.CrumpleDir;t.localScale=new Vector3(1-sq*d.x,1+sq*.25f,1-sq*d.z);
    }
    else if(t.localScale!=Vector3.one)t.localScale=Vector3.one;
}

void CameraJolt(Camera cam,float dt)
{
    if(_jolt<=0)return;
    _jolt=Mathf.Max(0,_jolt-dt*2.2f);_joltPhase+=dt;
    float m=_jolt*_jolt,tt=Time.time*41f;
    float punch=Mathf.Sin(Mathf.Min(_joltPhase*9f,Mathf.PI))*.22f*_jolt;   // one quick kick along the push
    var t=cam.transform;
    t.position+=-_joltDir*punch+new Vector3(Mathf.Sin(tt),Mathf.Sin(tt*1.3f+1),Mathf.Sin(tt*.9f+2))*(.05f*m);
    t.rotation=t.rotation*Quaternion.Euler(Mathf.Sin(tt*1.1f)*2.5f*m,Mathf.Sin(tt*.8f+1)*1.5f*m,Mathf.Sin(tt*1.5f+2)*3f*m);
}

void Remove(int id)
{
    if(!_vis.TryGetValue(id,out var vis))return;
    if(!_client.Vehicles.ContainsKey(id)&&vis.V.Hp<vis.V.Def.MaxHp*.5f)for(int i=0;i<14;i++)
        _puffs.Spawn(vis.Root.transform.position+Random.insideUnitSphere*1.2f,Random.insideUnitSphere*2+Vector3.up*2.5f,new Color(.12f,.11f,.10f,.8f),1.4f,2.5f);
    Object.Destroy(vis.Root);_vis.Remove(id);
}

// ---- frame update ----         /// <summary>Drives the camera while following our own vehicle; returns false to let the
/// host camera (orbit) take over.</summary>
public bool UpdateCamera(Camera cam,float dt)
{
    var my=_client.MyVehicle;
    if(my==null||Controls==null)return false;
    var st=my.State;var pos=V3(st.Pos);var rot=Q(st.Rot);
    float yaw=st.Rot.Yaw;
    bool air=my.Kind==VehicleKind.Minicopter;
    float speed=st.Vel.Length;

    // freelook with yaw centering: after ~1.1 s without look input, ease the view back so straight
    // ahead becomes straight ahead of the machine.
    float fwdYaw=yaw;
    var vxz=new Vector2(st.Vel.X,st.Vel.Z);
    if(!air&&vxz.magnitude>4f&&Vec3.Dot(st.Vel,st.Rot.Forward)>0)
        fwdYaw=Mathf.LerpAngle(yaw,Mathf.Atan2(vxz.x,vxz.y)*Mathf.Rad2Deg,.45f); // drift: look where it's going
    if(!float.IsNaN(ScriptYaw)){Controls.Yaw=yaw+ScriptYaw;Controls.Pitch=ScriptPitch;}   // testing pose
    else if(Controls.LookIdle>1.1f)
    {
        float k=1-Mathf.Exp(-dt*(Settings.TouchMode?2.5f:2f));
        Controls.Yaw=Mathf.Repeat(Mathf.LerpAngle(Controls.Yaw,fwdYaw,k),360);
        Controls.Pitch=Mathf.Lerp(Controls.Pitch,FirstPerson?4f:(air?14f:11f),k);
    }

    if(FirstPerson)
    {
        // Eye at our seat; look clamped relative to the hull.
        var seat=my.Def.Seats[Mathf.Clamp(_client.MySeat,0,my.Def.Seats.Length-1)];
        var eye=pos+rot*(V3(seat)+new Vector3(0,.72f,.06f));
        float dyaw=Mathf.Clamp(Mathf.DeltaAngle(yaw,Controls.Yaw),-150f,150f);
        cam.transform.SetPositionAndRotation(eye,rot*Quaternion.Euler(Mathf.Clamp(Controls.Pitch,-60f,70f),dyaw,0));
        CameraJolt(cam,dt);
        cam.fieldOfView=72;
        return true;
    }

    var target=pos+Vector3.up*(air?.9f:1.05f);
    float dist=ScriptDistance>0?ScriptDistance:(air?9.5f:5.6f)+Mathf.Min(speed,25f)*.06f;   // boom grows with speed
    var pitch=Quaternion.Euler(Mathf.Clamp(Controls.Pitch,-15f,65f),Controls.Yaw,0);
    var ideal=target-(pitch*Vector3.forward)*dist;
    if(_client.World.Raycast(target.x,target.y,target.z,-(pitch*Vector3.forward).x,-(pitch*Vector3.forward).y,-(pitch*Vector3.forward).z,
        dist,out var hit,false,true)&&hit.Distance<dist)
        ideal=target-(pitch*Vector3.forward)*Mathf.Max(1.2f,hit.Distance-.35f);
    // keep the lens off the ground
    float floor=Mathf.Max(_client.World.GroundHeight(ideal.x,ideal.z,ideal.y+2),0)+.45f;
    if(ideal.y<floor)ideal.y=floor;
    cam.transform.SetPositionAndRotation(ideal,Quaternion.LookRotation(target+(pitch*Vector3.forward)*2-ideal));
    CameraJolt(cam,dt);
    cam.fieldOfView=Mathf.Lerp(68,78,Mathf.Clamp01(speed/25f));  // barely, for speed feel
    return true;
}

// ---- per-frame visuals

public void Render(float dt,Vector3 eye)
{
    _drop.Clear();_view.HiddenPlayers.Clear();
    foreach(var kv in _vis)
    {
        var vis=kv.Value;var v=vis.V;
        bool visible=v.Visible;
        if(vis.Root.activeSelf!=visible)vis.Root.SetActive(visible);
        for(int i=0;i<v.Seats.Length;i++)if(v.Seats[i] != 0)_view.HiddenPlayers.Add(v.Seats[i]);
        if(!visible)continue;
        var s=v.State;
        vis.Root.transform.SetPositionAndRotation(V3(s.Pos),Q(s.Rot));
        CrashPose(vis,dt);
        float dist=Vector3.Distance(eye,vis.Root.transform.position);
        Sitters(vis);
        if(dist>DetailDistance)continue;
        if(vis.Buggy!=null)AnimateBuggy(vis,dt,dist<EffectDistance);
        else if(vis.Truck!=null)AnimateTruck(vis,dt);
        else AnimateCopter(vis,dt,dist<EffectDistance);
        if(v.Hp<v.Def.MaxHp*.35f&&dist<EffectDistance)Smoke(vis,dt);
    }
    _skids.Flush();_puffs.Update(dt);
    WarmCrash(eye);
}

/// <summary>Seat anchors of whichever rig this vehicle uses.</summary>
Transform[] SeatsOf(Vis vis)=>vis.Buggy!=null?vis.Buggy.Seats:vis.Truck!=null?vis.Truck.Seats:vis.Copter.Seats;

/// <summary>Truck pose: hubs at the sim's wheel lengths, front wheels steer, every wheel spins with its
/// contact speed - the rear pair stays locked while flag bit 1 is set.</summary>
void AnimateTruck(Vis vis,float dt)
{
    var v=vis.V;var st=v.State;var rig=vis.Truck;
    BuggySim.Wheels4(in st,TruckSim.Tuning,_client.World,vis.Wheels);
    var fwd=st.Rot.Forward;var live=(v.Flags&1)!=0;
    float steerDeg=st.Steer*Mathf.Rad2Deg;
    for(int i=0;i<4;i++)
    {
        var hub=TruckModels.WheelCentre(i,vis.Wheels[i].Length);      // hub height from the sim's wheel length
        rig.Hub[i].localPosition=hub;
        rig.Hub[i].localRotation=Quaternion.Euler(0,i<2?steerDeg:0,0); // front wheels steer
        var rp=st.Pos+st.Rot.Rotate(new Vec3(hub.x,hub.y,hub.z));     // hub in world space
        // rolling speed from the hub's own world velocity (ω × r on top of the body)
        float rollSpeed=Vec3.Dot(st.Vel+Vec3.Cross(st.AngVel,rp-st.Pos),fwd)/.414f*Mathf.Rad2Deg*dt;
        if(live&&i>=2)rollSpeed=0;                                    // rear wheels locked
        rig.SpinAngle[i]=Mathf.Repeat(rig.SpinAngle[i]+rollSpeed,360f);
        rig.Spin[i].localRotation=Quaternion.Euler(rig.SpinAngle[i],0,0);
    }
}

public GameObject RootOf(int vehicleId)=>_vis.TryGetValue(vehicleId,out var v)?v.Root:null;

/// <summary>Where a player's body belongs while in a vehicle we render: seat transform, seat index and
/// vehicle kind. False when the player isn't seated in a visible vehicle.</summary>
public bool TryGetSeat(int playerId,out Transform seat,out int index,out VehicleKind kind)
{
    foreach(var v in _vis.Values)
    {
        int i=v.V.SeatOf(playerId);
        if(i<0||!v.V.Visible)continue;
        seat=SeatsOf(v)[i];index=i;kind=v.V.Kind;return true;
    }
    seat=null;index=-1;kind=VehicleKind.None;return false;
}

void Sitters(Vis vis)
{
    var v=vis.V;var seats=SeatsOf(vis);
    for(int i=0;i<v.Seats.Length&&i<vis.Sitters.Length;i++)
    {
        int sid=v.Seats[i];
        // Empty seat, our own seat in first person, or the layout tool hiding placeholders: the
        // mannequin leaves.
        if(sid==0||!PlaceholderSitters||(sid==_client.MyId&&FirstPerson)){if(vis.Sitters[i]!=null)vis.Sitters[i].gameObject.SetActive(false);continue;}
        if(vis.Sitters[i]==null)
            vis.Sitters[i]=VehicleModels.Sitter(seats[i],_art,i==0,v.Kind==VehicleKind.Minicopter);
        vis.Sitters[i].gameObject.SetActive(true);
    }
}

/// <summary>Suspension/steer/spin/dust/skids for the buggy pose. Wheel contacts come from the sim's own
/// wheel query (<see cref="Vis.Wheels"/>), so the visuals can't disagree with where the vehicle actually
/// is. Effects only for close ones.</summary>
void AnimateBuggy(Vis vis,float dt,bool effects)
{
    var v=vis.V;var st=v.State;var rig=vis.Buggy;
    BuggySim.Wheels4(in st,_client.World,vis.Wheels);
    var fwd=st.Rot.Forward;bool handbrake=(v.Flags&1)!=0;
    float steerDeg=(float.IsNaN(ScriptSteer)?st.Steer:ScriptSteer)*Mathf.Rad2Deg;
    float speed=st.Vel.Length;

    for(int i=0;i<4;i++)
    {
        ref var w=ref vis.Wheels[i];
        float side=BuggySim.Wheels[i].X<0?-1:1;
        var hub=VehicleModels.WheelCentre(i,float.IsNaN(ScriptWheelLength)?w.Length:ScriptWheelLength);
        rig.Hub[i].localPosition=hub;
        rig.Knuckle[i].localRotation=Quaternion.Euler(0,i<2?steerDeg:0,0);
        var rp=st.Pos+st.Rot.Rotate(new Vec3(hub.x,hub.y,hub.z)); // hub in world space
        float rollSpeed=Vec3.Dot(st.Vel+Vec3.Cross(st.AngVel,rp-st.Pos),fwd)/.42f*Mathf.Rad2Deg*dt;  // wheel contact speed = v + ω x r, handbrake locks the rear
        if(handbrake&&i>=2)rollSpeed=0;
        rig.SpinAngle[i]=Mathf.Repeat(rig.SpinAngle[i]+rollSpeed,360f);
        rig.Spin[i].localRotation=Quaternion.Euler(rig.SpinAngle[i],0,0);
        // wishbones: the lower and upper arms run from their pivots to the hub mounts, the shock from its
        // mount to just outboard of the lower hub mount.
        var lowerFrom=hub+new Vector3(-side*.12f,-.09f,0);                  // hub mounts, tucked in
        var upperFrom=hub+new Vector3(-side*.13f,.11f,0);                   //  toward the hull
        Aim(rig.Lower[i],rig.LowerPivot[i],lowerFrom,rig.ArmLength);
        Aim(rig.Upper[i],rig.UpperPivot[i],upperFrom,rig.ArmLength);
        Aim(rig.Shock[i],rig.ShockMount[i],lowerFrom+new Vector3(side*.04f,.03f,0),1);
        // skid marks + dust for close vehicles whose wheel touches the ground
        if(!effects||!w.Contact){vis.Marking[i]=false;continue;}
        bool rear=i>=2;
        float slip=w.SlipSpeed;
        bool sliding=slip>2.4f||(handbrake&&(rear&&speed>1.5f));      // lateral grip lost, or on the handbrake
        var ground=V3(w.Point);var normal=V3(w.Normal);
        if(sliding)
        {
            if(!vis.Marking[i]){vis.LastMark[i]=ground;vis.Marking[i]=true;}
            else if((ground-vis.LastMark[i]).sqrMagnitude>.09f){_skids.Add(vis.LastMark[i],ground,normal,.15f);vis.LastMark[i]=ground;}
        }
        else vis.Marking[i]=false;
        if(w.Point.Y>.1f&&w.Point.Y<_client.Field.Sample(w.Point.X,w.Point.Z)+.05f) // above sea level and
        {
            float rate=Mathf.Max(0,slip-1)*3.2f+(rear?Mathf.Max(0,speed-6)*.35f:0); // on the terrain itself
            vis.DustDebt[i]+=rate*dt;
            while(vis.DustDebt[i]>=1f)
            {
                vis.DustDebt[i]--;
                var dir=(-V3(st.Vel)*.18f+Random.insideUnitSphere*.6f+Vector3.up*Random.Range(.4f,1.1f));
                float hard=Mathf.Clamp01(.35f+slip*.08f);
                _puffs.Spawn(ground+Vector3.up*.15f,dir,new Color(.64f,.56f,.45f,.5f*hard),Random.Range(.45f,.8f),Random.Range(1.1f,1.8f));
            }
        }
    }
    rig.SteeringWheel.localRotation=Quaternion.Euler(-35,0,0)*Quaternion.Euler(0,0,-steerDeg*2.6f); // tilted column, turned against the steer angle
    bool lit=(v.Flags&3)!=0;  // brake or handbrake: lamps burning
    if(lit!=vis.BrakeLit)
    {
        vis.BrakeLit=lit;
        rig.BrakeLights.sharedMaterial.SetColor("_EmissionColor",lit?new Color(3f,.25f,.15f):Color.black);
    }
}

/// <summary>Stretch a piece of the given length (long axis = local x) between two local points: rotate +
/// scale along the axis.</summary>
static void Aim(Transform t,Vector3 from,Vector3 to,float length)
{
    var d=to-from;float len=d.magnitude;if(len<1e-4f)return;
    t.localPosition=from;
    t.localRotation=Quaternion.FromToRotation(Vector3.right,d/len);
    t.localScale=new Vector3(len/length,1,1);
}

void AnimateCopter(Vis vis,float dt,bool effects)
{
    var st=vis.V.State;var rig=vis.Copter;
    float rotor=st.Rotor;
    rig.RotorAngle=Mathf.Repeat(rig.RotorAngle+rotor*1150*dt,360);
    rig.TailAngle=Mathf.Repeat(rig.TailAngle+rotor*2900*dt,360);
    rig.Rotor.localRotation=Quaternion.Euler(0,rig.RotorAngle,0);
    // the stick follows the body's pitch/roll (scaled and clamped)
    float pitch=Mathf.Asin(Mathf.Clamp(-st.Rot.Forward.Y,-1,1))*Mathf.Rad2Deg;
    float roll=Mathf.Asin(Mathf.Clamp(-st.Rot.Right.Y,-1,1))*Mathf.Rad2Deg;
    rig.Stick.localRotation=Quaternion.Euler(Mathf.Clamp(pitch*.8f,-18,18),0,Mathf.Clamp(-roll*.8f,-18,18));
    rig.TailRotor.localRotation=Quaternion.Euler(rig.TailAngle,0,0);
    float blur=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.3f,.85f,rotor));   // blurred disc fades in with spin
    bool on=blur>.01f;if(rig.Disc.enabled!=on){rig.Disc.enabled=on;rig.TailDisc.enabled=on;}
    if(on)rig.DiscMat.SetColor("_Color",new Color(.1f,.1f,.1f,.22f*blur));

    if(!effects||rotor<.35f)return;
    // downwash: puffs blown outward along the ground while hovering close to it
    var anchor=st.Pos+st.Rot.Rotate(new GaldaLix.Shared.Vec3(0,1.42f,0));
    float ground=Mathf.Max(_client.World.GroundHeight(anchor.X,anchor.Z,anchor.Y),0);
    float height=anchor.Y-ground;
    if(height>9)return;
    bool water=ground<=.01f;
    float strength=(1-height/9f)*rotor;
    vis.DownwashDebt+=strength*38*dt;
    while(vis.DownwashDebt>=1f)
    {
        vis.DownwashDebt--;
        float ang=Random.value*Mathf.PI*2;
        var dir=new Vector3(Mathf.Sin(ang),0,Mathf.Cos(ang));
        float rad=Random.Range(1.2f,3.5f);
        var p=new Vector3(anchor.X,ground+.2f,anchor.Z)+dir*rad;
        float g=_client.World.GroundHeight(p.x,p.z,p.y+2);
        if(!water)p.y=Mathf.Max(g,0)+.2f;
        var col=water?new Color(.85f,.9f,.92f,.35f*strength):new Color(.62f,.55f,.44f,.45f*strength); // sand or foam
        _puffs.Spawn(p,dir*Random.Range(3f,6.5f)+Vector3.up*Random.Range(.2f,1f),col,Random.Range(.5f,.9f),Random.Range(.9f,1.5f));
    }
}

/// <summary>Heavy black smoke while hp is low (server unchanged - this is a client cue).</summary>
void Smoke(Vis vis,float dt)
{
    var v=vis.V;float damaged=1-v.Hp/(v.Def.MaxHp*.35f);
    vis.SmokeDebt+=(4+10*damaged)*dt;
    // engine compartment, per vehicle kind
    Vec3 local=v.Kind==VehicleKind.Minicopter?new Vec3(0,0.75f,-0.6f):v.Kind==VehicleKind.Truck?new Vec3(0,.45f,1.7f):new Vec3(0,0.2f,-1.1f);
    var p=V3(v.State.Pos+v.State.Rot.Rotate(local));
    while(vis.SmokeDebt>=1f)
    {
        vis.SmokeDebt--;
        _puffs.Spawn(p,Vector3.up*Random.Range(1f,2f)+Random.insideUnitSphere*.4f,new Color(.13f,.12f,.12f,.45f+.3f*damaged),Random.Range(.35f,.6f),Random.Range(1.5f,2.4f));
    }
}

public void Dispose(){_client.VehicleAdded-=Add;_client.VehicleRemoved-=Remove;}
}
}
