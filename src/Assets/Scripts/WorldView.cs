/*
 * Drives the client-side visual reactions to gameplay events in the world view. Resource-node hits
 * pick a contact point and surface normal, then shake the node and spawn chips, impact effects and
 * scar marks. Node and structure state changes play regrowth, breaking, falling-tree, rubble and
 * dust effects. Remote-player bodies are built either from the character library or from primitive
 * parts, and a proxy copied from local state lets the player's own body be drawn like a remote
 * one. Several dictionaries keyed by node, structure or player id are shared across these
 * handlers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    public sealed partial class WorldView : MonoBehaviour
    {
        private void HitNode(float x, float y, float z, bool mine, ItemId tool, bool predicted)
        {
            // Nodes are matched only by horizontal position within 2.5 units, so y plays no part
            // in the lookup.
            NodeVis v=NodeAt(x,z,2.5f);
            if(v==null)return;
            Vector3 hit=new Vector3(x,y,z);
            // The starting scar normal is horizontal, pointing from the node centre out to the
            // hit; it becomes forward when the hit sits on the centre.
            Vector3 scarN=new Vector3(x-v.Pos.x,0,z-v.Pos.z);
            scarN=scarN.sqrMagnitude>1e-6f?scarN.normalized:Vector3.forward;
            if(v.Kind==NodeKind.Tree){
                // For the local player's own swings, the point is moved onto the trunk along the
                // camera ray, and the normal is then rebuilt from that point.
                if(mine)hit=ContactOnSurface(v,Cam.transform.position,Cam.transform.forward,hit);
                scarN=new Vector3(hit.x-v.Pos.x,0,hit.z-v.Pos.z);
                scarN=scarN.sqrMagnitude>1e-6f?scarN.normalized:Vector3.forward;
            }
            else if(v.Kind!=NodeKind.Bush&&_client.Nodes.TryGetValue(v.Id,out var spawn)){
                var surface=SurfaceOf(v);
                var eye=Cam.transform.position;
                // Own swings raycast the rock surface from the eye up to 0.8 units past the
                // reported hit. Other hits snap to the surface using a normal from the node's
                // shape profile, falling back to straight up where the profile radius is 0.05 or
                // less.
                if(mine&&RockSurface.Raycast(surface,eye,Cam.transform.forward,Vector3.Distance(eye,hit)+0.8f,out var contact,out var contactN)){
                    hit=contact;scarN=contactN;
                }else{
                    float ang=Mathf.Atan2(x-spawn.X,z-spawn.Z);
                    float dy=y-spawn.Y;
                    NodeShapes.Normal(in spawn,ang,dy,out float nx,out float ny,out float nz);
                    Vector3 guess=NodeShapes.Radius(in spawn,ang,dy)>0.05f?new Vector3(nx,ny,nz):Vector3.up;
                    RockSurface.Snap(surface,hit,guess,out hit,out scarN);
                }
            }
            // A tool that cannot gather this node kind only makes a bullet-style impact and a weak
            // shake. ShakeAmp is scaled by the already raised Shake, then floored at 0.3 for trees
            // and 0.08 otherwise.
            if(Gathering.Fit(GatherToolOf(tool),v.Kind)==ToolFit.None){
                _weapons.Fx.Impact(v.Kind==NodeKind.Tree?FxKind.BulletWood:FxKind.BulletStone,hit,hit-Cam.transform.position,scarN);
                v.Shake=Mathf.Max(v.Shake,0.5f);
                v.ShakeAmp=Mathf.Max(v.ShakeAmp*v.Shake,v.Kind==NodeKind.Tree?0.3f:0.08f);
                return;
            }
            Vector3 d=Cam.transform.position-hit;d.y=0;
            d=d.sqrMagnitude>0.001f?d.normalized:Vector3.forward;
            // The hand counts as bare when nothing is held, when the id is out of range, or when
            // the item is not a melee item.
            bool bare=tool==ItemId.None||tool>=ItemId.Count||Items.Get(tool).Use!=ItemUse.Melee;
            bool woody=v.Kind==NodeKind.Tree||v.Kind==NodeKind.Bush;
            // Gather power maps to a chip scale through sqrt(power/50), clamped to 0.4..1.3. For
            // example, 50 gives 1.0, 100 gives about 1.41 and is clamped to 1.3, and 8 gives about
            // 0.4.
            float bits=bare?0.4f:Mathf.Clamp(Mathf.Sqrt((woody?Items.Get(tool).GatherWood:Items.Get(tool).GatherOre)/50f),0.4f,1.3f);
            float give=v.Kind==NodeKind.Tree?1.3f:v.Kind==NodeKind.Bush?5f:0.25f;
            // Any earlier shake decays by Shake squared, then Shake is reset to full. A bush hit
            // by an axe with scale 1 gets amplitude 5.
            v.ShakeAmp=Mathf.Max(v.ShakeAmp*v.Shake*v.Shake,give*bits);
            v.Shake=1f;
            // The tilt axis is perpendicular to the horizontal line from the swinger (or from the
            // hit point, for others' swings) to the node, so the node leans away from the blow.
            Vector3 away=mine?new Vector3(v.Pos.x-_client.RenderX,0,v.Pos.z-_client.RenderZ):new Vector3(v.Pos.x-x,0,v.Pos.z-z);
            if(away.sqrMagnitude<0.0001f)away=-d;
            v.ShakeAxis=Vector3.Cross(Vector3.up,away.normalized);
            var mesh=Models.Chip(v.Kind);
            var mat=ChipMaterial(v.Kind);
            // Chip count is 4 plus the rounded scale times 3. Scale 0.4 gives 5 chips and scale
            // 1.3 gives 8.
            int n=4+Mathf.RoundToInt(bits*3);
            for(int i=0;i<n;i++)_debris.Spawn(mesh,mat,hit+d*0.03f,d*UnityEngine.Random.Range(1.2f,3.2f)
                +new Vector3(UnityEngine.Random.Range(-1.4f,1.4f),UnityEngine.Random.Range(1.2f,3.4f),UnityEngine.Random.Range(-1.4f,1.4f)),
                UnityEngine.Random.Range(0.6f,1.2f),UnityEngine.Random.Range(0.6f,1.1f),Ground(v));
            Vector3 mark=hit-Cam.transform.position;
            if(v.Kind==NodeKind.Tree)_weapons.Fx.Impact(FxKind.BulletWood,hit,mark,scarN);
            else if(v.Kind!=NodeKind.Bush){
                _weapons.Fx.Impact(FxKind.BulletStone,hit,mark,scarN);
                // Because && binds tighter than ||, metal sparks show for any non-bare tool with
                // ore power of at least 30, and for every hit on a Metal node.
                if(!bare&&Items.Get(tool).GatherOre>=30||v.Kind==NodeKind.Metal)_weapons.Fx.Impact(FxKind.BulletMetal,hit,mark,scarN);
            }
            if(v.Kind==NodeKind.Tree){
                var leaf=Models.Chip(NodeKind.Bush);
                // Three leaves drop from the canopy band, between 50% and 85% of the tree height.
                for(int i=0;i<3;i++)_debris.Spawn(leaf,_chipLeaf,v.Pos+new Vector3(UnityEngine.Random.Range(-1.6f,1.6f),
                    UnityEngine.Random.Range(v.Height*0.5f,v.Height*0.85f),UnityEngine.Random.Range(-1.2f,1.2f)),
                    new Vector3(UnityEngine.Random.Range(-0.6f,0.6f),UnityEngine.Random.Range(0.5f,1.5f),UnityEngine.Random.Range(-0.6f,0.6f)),
                    1.4f,1.6f,Ground(v));
            }
            _marks.Scar(v.Id,v.Kind,v.T,hit,scarN);
            // A token flies to the camera only for the local player's hits that are not flagged as
            // predicted.
            if(mine&&!predicted)FlyToPlayer(Models.Chip(v.Kind),mat,hit);
        }
        private static ItemId GatherToolOf(ItemId item)
        {
            // Whatever HeldItems.Shown returns for the item is what gets checked against the node
            // kind.
            var held=HeldItems.Shown(item);
            return held;
        }
        private Vector3 ContactOnSurface(NodeVis v,Vector3 from,Vector3 dir,Vector3 fallback)
        {
            if(!_client.Nodes.TryGetValue(v.Id,out var n))return fallback;
            // The ray is marched in steps of 0.015 units from 0.2 out to the fallback distance
            // plus GaugeLength. It returns the first sample inside the node's radius profile for
            // that angle and height, or the fallback if there is none or the node has no spawn
            // data.
            float limit=Vector3.Distance(from,fallback)+GaugeLength;
            for(float t=0.2f;t<limit;t+=0.015f){
                var p=from+dir*t;
                float dx=p.x-n.X,dz=p.z-n.Z,dy=p.y-n.Y;
                float r=NodeShapes.Radius(n,Mathf.Atan2(dx,dz),dy);
                if(r>0&&dx*dx+dz*dz<=r*r)return p;
            }
            return fallback;
        }
        private void FlyToPlayer(Mesh mesh,Material mat,Vector3 from)
        {
            // Tokens are reused round-robin, so a burst of hits recycles the oldest token even if
            // it is still in flight.
            var t=_tokens[_tokenCursor];_tokenCursor=(_tokenCursor+1)%_tokens.Count;
            t.GetComponent<MeshFilter>().sharedMesh=mesh;
            t.GetComponent<MeshRenderer>().sharedMaterial=mat;
            t.localScale=Vector3.one*1.6f;
            t.gameObject.SetActive(true);
            // The target sits just in front of and below the camera, roughly where the player's
            // hands are.
            var dest=Cam.transform.position+Cam.transform.forward*0.3f-Vector3.up*0.35f;
            _tweens.Play(Tweens.Kind.FlyTo,t,0.45f,from,dest,chip:true);
        }
        // -- Nodes -------------------------------------------------
        private void OnNodeChanged(int id,bool alive)
        {
            if(!_nodes.TryGetValue(id,out var v))return;
            // Scars are cleared both when a node respawns and when it dies.
            if(_marks!=null)_marks.Clear(id);
            if(alive){
                // A respawn resets every break and squash state and the transform before showing
                // the node, so a node destroyed mid-break comes back whole.
                v.Squash=v.SquashTo=0f;v.Breaking=0f;v.SpotLayer=-1;
                _pendingCracks.Remove(v);v.T.localScale=Vector3.one;
                v.T.SetPositionAndRotation(v.Pos,Quaternion.Euler(0,v.Yaw,0));
                SetStump(v,false);
                v.Go.SetActive(true);
                // The grow tween is skipped before the view is ready, so nodes present at load
                // appear without animating.
                if(_ready)_tweens.Play(Tweens.Kind.Grow,v.T,0.8f,default,default,chip:false);
                return;
            }
            // Seen means the node is active and flagged near. Unseen deaths are simply hidden,
            // without effects.
            bool seen=v.Go.activeSelf&&v.Near;
            _pendingCracks.Remove(v);
            // Visible rocks are not hidden here. They crack and start a break timer of
            // BreakSeconds, and their object stays active.
            if(seen&&NodeShapes.IsRock(v.Kind)){
                v.Squash=v.SquashTo;ApplySquashScale(v);
                CrackRock(v,4,0.7f);
                v.Breaking=BreakSeconds;return;
            }
            v.Go.SetActive(false);
            if(v.Kind==NodeKind.Tree)SetStump(v,on:true);
            if(!seen)return;
            Vector3 bearing=v.Pos-Cam.transform.position;
            if(v.Kind==NodeKind.Tree){
                // Only the first idle faller is used. If every faller is busy, the tree disappears
                // without a fall animation.
                foreach(var f in _fallers)if(!f.Active){
                    if(v.Model!=null)f.Begin(v.Model.Prefab,v.ModelPos,Quaternion.identity,v.ModelScale,v.Pos,v.T.rotation,bearing,v.Height);
                    else f.Begin(Models.Node(v.Kind,v.Id),v.Pos,v.T.rotation,bearing,6f);
                    break;
                }
            }
            else{
                // Seen nodes that are neither trees nor rocks burst into six leaf chips.
                var chip=Models.Chip(NodeKind.Bush);
                for(int i=0;i<6;i++)_debris.Spawn(chip,_chipLeaf,v.Pos+Vector3.up*0.6f,new Vector3(UnityEngine.Random.Range(-1.5f,1.5f),
                    UnityEngine.Random.Range(1f,2.5f),UnityEngine.Random.Range(-1.5f,1.5f)),GaugeLength,1.2f,Ground(v));
            }
        }
        /// <summary>
        /// Bushes and any kind not listed use the leaf material.
        /// </summary>
        private Material ChipMaterial(NodeKind kind)=>kind switch{
            NodeKind.Sulfur=>_chipSulfur,NodeKind.Metal=>_chipMetal,
            NodeKind.Stone=>_chipStone,NodeKind.Tree=>_chipWood,_=>_chipLeaf
        };
        private void SetStump(NodeVis v,bool on)
        {
            if(v.Kind!=NodeKind.Tree)return;
            // The stump is created once, on first need, and then only toggled. The art prefab at
            // scale 0.38 is used when available, otherwise a generated mesh.
            if(on&&v.Stump==null){
                if(_art!=null&&_art.Stump!=null&&_art.Stump.Valid){
                    v.Stump=new GameObject("Stump");
                    v.Stump.transform.SetParent(transform,false);
                    float s=0.38f;
                    ModelSpawn.Place(_art.Stump,v.Stump.transform,new Vector3(0,-0.06f,0),Quaternion.identity,
                        Vector3.one*s,ModelSpawn.PropLods,true);
                }else v.Stump=NewRenderer("Stump",Models.Stump(),new[]{_lit},true);
                v.Stump.transform.SetPositionAndRotation(v.Pos,Quaternion.Euler(0,v.Yaw,0));
            }
            // SetActive is called only when the state actually differs.
            if(v.Stump!=null&&v.Stump.activeSelf!=on)v.Stump.SetActive(on);
        }
        // -- Trees falling -----------------------------------------
        private void UpdateFallers(float dt,Vector3 eye)
        {
            foreach(var f in _fallers){
                f.Update(dt);
                // Dust is raised along the trunk when a faller starts vanishing, and a heavier
                // burst comes when it lands.
                if(f.JustVanishing){
                    Dust(f.MidPosition,3,1.4f);
                    Dust(Vector3.Lerp(f.MidPosition,f.TipPosition,0.6f),2,1.2f);
                }
                if(f.JustLanded){
                    var tip=f.TipPosition;
                    GameAudio.TreeLanded(f.MidPosition);
                    Dust(tip,4,2.2f);
                    Dust(Vector3.Lerp(f.T.position,tip,0.5f),2,GaugeLength);
                    var bits2=Models.Chip(NodeKind.Bush);
                    for(int i=0;i<6;i++)
                        _debris.Spawn(bits2,_chipLeaf,tip+Vector3.up*0.5f,new Vector3(UnityEngine.Random.Range(-2f,2f),
                            UnityEngine.Random.Range(1.5f,3f),UnityEngine.Random.Range(-2f,2f)),1.5f,1.4f,tip.y-0.3f);
                    // A landing tree shakes the camera within 18 units, at up to 0.8 strength.
                    ShakeCamera(tip.x,tip.y,tip.z,0.8f,18f);
                }
            }
        }
        // ---- structures ---------------------------------------------------
        public void ShakeCamera(float x,float y,float z,float strength,float radius)
        {
            float dist=Vector3.Distance(Cam.transform.position,new Vector3(x,y,z));
            if(dist>=radius)return;
            // Falloff is linear and the stronger shake wins. A 0.8 shake at 9 units within a
            // radius of 18 gives 0.4.
            _camShake=Mathf.Max(_camShake,strength*(1f-dist/radius));
        }
        private void Dust(Vector3 at,int count,float size)
        {
            for(int i=0;i<count;i++){
                // Puffs are scattered ±0.6 horizontally and biased upward, with sizes of 70–120%
                // of the given size.
                var p=at+new Vector3(UnityEngine.Random.Range(-0.6f,0.6f),UnityEngine.Random.Range(-0.1f,0.4f),
                    UnityEngine.Random.Range(-0.6f,0.6f));
                SpawnBlob(new Color(0.62f,0.56f,0.46f,0.6f),p,size*UnityEngine.Random.Range(0.7f,1.2f),UnityEngine.Random.Range(0.6f,1f));
            }
        }
        private void StructureAppeared(GameObject go,Structure s)
        {
            // Kind and hp are recorded before the ready check, so structures loaded at startup
            // still have the bookkeeping that later change and removal events read.
            _structureKinds[s.Id]=s.Kind;
            _structureHp[s.Id]=s.Hp;
            if(!_ready)return;
            // Drop bags pop in faster (0.2 s), doors get no pop, and graded pieces add a little
            // dust.
            if(Loot.IsDropBag(s.Kind))_tweens.Play(Tweens.Kind.PopIn,go.transform,0.2f);
            else if(!StructureDefs.IsDoor(s.Kind))_tweens.Play(Tweens.Kind.PopIn,go.transform,0.35f);
            if(StructureDefs.IsGraded(s.Kind))Dust(go.transform.position+Vector3.up*0.1f,2,1.2f);
        }
        private void StructureGone(GameObject go,int id)
        {
            // The kind is read before the entries are removed, because every branch below depends
            // on it.
            _structureKinds.TryGetValue(id,out var k);
            _structureKinds.Remove(id);_structureHp.Remove(id);
            // A door that KeepTakenDown handles is left alone entirely.
            if(StructureDefs.IsDoor(k)&&KeepTakenDown(go,id))return;
            // Near means within 90 units, compared squared against 8100.
            var at=go.transform.position-Cam.transform.position;bool near=at.sqrMagnitude<90f*90f;
            // Far removals, removals before the view is ready, and loot, decor, bags, crates,
            // recyclers and wrecks get no rubble. Near ones shrink for 0.25 s and are destroyed at
            // 0.26 s, after the tween ends. The return covers both paths.
            if(!_ready||!near||Loot.IsDropBag(k)||Loot.IsDecor(k)||k==StructureKind.Bag||Loot.IsCrate(k)||k==StructureKind.Recycler||Wrecks.IsWreck(k)){
                if(_ready&&near){
                    _tweens.Play(Tweens.Kind.Shrink,go.transform,0.25f,default,default,chip:false);
                    Destroy(go,0.26f);
                }
                else Destroy(go);return;
            }
            var at2=go.transform.position;var rot=go.transform.rotation;
            bool wall=StructureDefs.IsWallLike(k)||StructureDefs.IsDoor(k);
            bool heavy=k==StructureKind.Foundation||k==StructureKind.Furnace;
            var bits=Models.Rubble(heavy);
            var mat=heavy?_chipStone:_chipWood;
            int puffs=wall||heavy?10:5;
            for(int i=0;i<puffs;i++){
                // Walls and doors scatter rubble across their flat face up to 2.8 high.
                // Foundations and furnaces scatter it low, slightly below the base. Everything
                // else gets a small cluster.
                Vector3 local=wall?new Vector3(UnityEngine.Random.Range(-1.3f,1.3f),UnityEngine.Random.Range(0.2f,2.8f),0)
                    :heavy?new Vector3(UnityEngine.Random.Range(-1.3f,1.3f),UnityEngine.Random.Range(-0.4f,0),UnityEngine.Random.Range(-1.3f,1.3f))
                    :new Vector3(UnityEngine.Random.Range(-0.3f,0.3f),UnityEngine.Random.Range(0.1f,0.6f),UnityEngine.Random.Range(-0.3f,0.3f));
                var p=at2+rot*local;
                _debris.Spawn(bits,mat,p,new Vector3(UnityEngine.Random.Range(-1.5f,1.5f),UnityEngine.Random.Range(0f,2f),
                    UnityEngine.Random.Range(-1.5f,1.5f)),UnityEngine.Random.Range(0.8f,1.3f),UnityEngine.Random.Range(1.4f,2.2f),at2.y-(heavy?0.3f:0));
            }
            Dust(at2+rot*new Vector3(0,wall?1.2f:0.2f,0),wall||heavy?5:2,wall||heavy?2f:1f);
            Destroy(go);
        }
        private void OnStructureChanged(Structure s)
        {
            // An unknown id reads as 0 hp. Changes within 0.5 in either direction are ignored. A
            // rise flashes the structure, while a drop pulses it, except for doors.
            _structureHp.TryGetValue(s.Id,out float was);
            _structureHp[s.Id]=s.Hp;
            if(s.Hp>was+0.5f)FlashStructure(s.Id);
            else if(s.Hp<was-0.5f&&!StructureDefs.IsDoor(s.Kind)
                &&_structures.TryGetValue(s.Id,out var go))_tweens.Play(Tweens.Kind.Pulse,go.transform,0.25f);
        }
        public void FlashStructure(int id)
        {
            if(!_structures.TryGetValue(id,out var go))return;
            // Doors skip the pulse but still get the four glow blobs.
            if(_structureKinds.TryGetValue(id,out var k)&&!StructureDefs.IsDoor(k))_tweens.Play(Tweens.Kind.Pulse,go.transform,0.45f);
            var burst=go.transform.position+Vector3.up*1f;
            for(int i=0;i<4;i++)SpawnBlob(new Color(1f,0.92f,0.6f,0.8f),
                burst+new Vector3(UnityEngine.Random.Range(-1f,1f),UnityEngine.Random.Range(-0.6f,1f),UnityEngine.Random.Range(-1f,1f)),0.35f,0.45f);
        }
        // -- Remote players ----------------------------------------
        private Transform Part(string name,Models.BodyPart part,Transform parent,Vector3 joint)
        {
            var mesh=Models.PlayerPart(part);
            // The two-material fill is used when art is loaded, and a single lit material
            // otherwise.
            var go=NewRenderer(name,mesh,_art!=null?Fill(mesh,new[]{_art.Cloth,_art.Skin}):Fill(mesh,new[]{_lit}),true);
            go.transform.SetParent(parent,false);
            go.transform.localPosition=joint;
            return go.transform;
        }
        private RemoteBody CreateBody(int id,bool bot)
        {
            var body=new RemoteBody{Root=new GameObject("Player"),Look=CharacterLibrary.LookVersion,Bot=bot};
            body.Root.transform.SetParent(transform,false);
            var library=CharacterLibrary.Instance;
            // With a valid character library the body is just an avatar, and the primitive parts
            // below are never built.
            if(library!=null&&library.Valid){
                var look=bot?library.ForBot(id):library.ForPlayer(id);
                body.Avatar=PlayerAvatar.Create(look,library.Controller,body.Root.transform,id);
                if(bot&&look!=null&&look.Npc)body.Avatar.Gear.FaceMaskAllowed=false;
                return body;
            }
            body.Body=new GameObject("Body").transform;body.Body.SetParent(body.Root.transform,false);
            body.LegL=Part("LegL",Models.BodyPart.Leg,body.Body,new Vector3(-0.13f,0.84f,0));
            body.LegR=Part("LegR",Models.BodyPart.Leg,body.Body,new Vector3(0.13f,0.84f,0));
            // Legs and torso hang from hip height 0.84. Head and arms are parented to the torso so
            // that they follow its motion.
            body.Torso=Part("Torso",Models.BodyPart.Torso,body.Body,new Vector3(0,0.84f,0));
            body.Head=Part("Head",Models.BodyPart.Head,body.Torso,new Vector3(0,0.6f,0));
            body.ArmL=Part("ArmL",Models.BodyPart.Arm,body.Torso,new Vector3(-0.33f,0.56f,0));
            body.ArmR=Part("ArmR",Models.BodyPart.Arm,body.Torso,new Vector3(0.33f,0.56f,0));
            var hand=new GameObject("Hand").transform;hand.SetParent(body.ArmR,false);
            // The hand is pitched 80 degrees at the end of the right arm, so held items point
            // forward from a lowered arm.
            hand.localPosition=new Vector3(0,-0.6f,0.04f);hand.localRotation=Quaternion.Euler(80,0,0);
            body.Hand=hand;
            return body;
        }
        public Vector3 LabelPoint(RemotePlayer p)
        {
            if(_players.TryGetValue(p.Id,out var body)&&body.Avatar!=null&&body.Avatar.isActiveAndEnabled)
                return body.Avatar.LabelPoint;
            // Without an active avatar, the label floats at 2.05 above the feet, or 1.45 when
            // crouched.
            return new Vector3(p.X,p.Y+(p.Crouched?1.45f:2.05f),p.Z);
        }
        private bool HeavyBlow(int attacker)
        {
            // The local player's item comes from _heldItem and a remote player's from its Held
            // field. Unknown players count as unarmed.
            var item=attacker==_client.MyId?_heldItem:_client.Players.TryGetValue(attacker,out var r)?r.Held:ItemId.None;
            if(item==ItemId.None||item>=ItemId.Count)return false;
            var s=Melee.StyleOf(item);
            return s==SwingStyle.Heavy||s==SwingStyle.Overhead;
        }
        private void AvatarFx(FxKind kind,int source)
        {
            // Interaction effects take precedence. The player's own body reacts only in third
            // person.
            if(InteractFx(kind,source))return;
            if(source==_client.MyId&&!ThirdPerson)return;
            if(!_players.TryGetValue(source,out var body)||body.Avatar==null)return;
            switch(kind){
                case FxKind.HitNode:case FxKind.HitStructure:case FxKind.HitPlayer:case FxKind.HitAnimal:
                case FxKind.Harvest:
                    body.Avatar.OnStrikeContact();break;
                // Effect kinds that are not listed leave the avatar untouched.
                case FxKind.Eat:case FxKind.Heal:case FxKind.Drink:body.Avatar.OnUse(kind);break;
            }
        }
        private void FlinchNear(float x,float y,float z,bool head=false,bool heavy=false,float radius=1f)
        {
            foreach(var pair in _players){
                var b=pair.Value;if(!b.HasPos)continue;
                var dx=b.LastPos.x-x;var dz=b.LastPos.z-z;
                // Only horizontal distance is tested, so players directly above or below the hit
                // still flinch.
                if(dx*dx+dz*dz<radius*radius){
                    b.Flinch=1f;
                    if(b.Avatar!=null)b.Avatar.OnHit(new Vector3(x,y,z),head,heavy);
                }
            }
        }
        private void ReportOnce(string part,Exception e)
        {
            // HashSet.Add returns false for a repeat key, so each part logs only its first
            // exception.
            if(_reportedFailures.Add(part))Debug.LogException(e);
        }
        public PlayerAvatar AvatarOf(int id)=>_players.TryGetValue(id,out var b)?b.Avatar:null;
        public ItemId HeldShown=>_heldItem;
        private void OwnBodyShot()
        {
            if(!ThirdPerson||!_players.TryGetValue(_client.MyId,out var body))return;
            body.Swing=1f;
            if(body.Avatar!=null)body.Avatar.OnShot();
            // The flash is deferred to OwnShotFlash through this flag.
            _ownShotFlash=true;
        }
        private void OwnShotFlash()
        {
            // The flag is cleared before the third-person check, so a shot fired in first person
            // cannot flash later after a view switch.
            if(!_ownShotFlash)return;_ownShotFlash=false;
            if(!ThirdPerson)return;
            var m=RemoteMuzzle(_client.MyId);if(!m.visible)return;
            var cls=GunLooks.ClassOf(_tpHeld);
            _weapons.Fx.MuzzleFlash(m.muzzle,m.forward,m.flash,false,0f,cls);
            _weapons.Fx.EjectRemote(cls,m.muzzle,m.forward);
        }
        private RemotePlayer SelfProxy(RemotePlayer p)
        {
            // A single proxy is reused and refreshed on each call. It is only replaced when the id
            // changes, so callers get the same instance back.
            if(_selfProxy==null||_selfProxy.Id!=p.Id)_selfProxy=new RemotePlayer{Id=p.Id};
            var sp=_selfProxy;
            sp.Name=p.Name;
            sp.X=_client.RenderX;sp.Y=_client.RenderY;sp.Z=_client.RenderZ;
            // _tpHeld set to ItemId.Count is shown as holding nothing. Wounded means alive with
            // under 25 hp.
            sp.Yaw=_client.Yaw;sp.Pitch=_client.Pitch;sp.Held=_tpHeld==ItemId.Count?ItemId.None:_tpHeld;
            sp.Crouched=_client.Motor.Crouched;sp.Dead=_client.Dead;
            sp.Swimming=_client.Motor.Swimming;sp.Underwater=p.Underwater;sp.Aiming=_client.AimInput;
            sp.Wounded=!_client.Dead&&_client.Hp<25f;sp.Visible=true;
            int v=23;var w=_client.Wear;
            // Only the first five wear slots, or fewer if there are fewer, are copied and folded
            // into a 31-multiplier hash seeded with 23. It serves as GearVersion, so gear changes
            // alter the value.
            for(int i=0;i<5&&i<w.Slots.Length;i++){
                sp.Wear[i]=w.Slots[i].IsEmpty?ItemId.None:w.Slots[i].Item;
                v=v*31+(int)sp.Wear[i];
            }
            sp.GearVersion=v;
            return sp;
        }
    }
}
