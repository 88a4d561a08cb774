using System;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// GameRoot's side of the world view: it is made for each world entered, handed the frame's held item,
    /// aim and draw, and dropped with the connection. In build mode it also places the ghost of the chosen
    /// piece where the view meets the ground or a part, fitted by the rules the server places it by, so the
    /// HUD can say before the click whether it will stand.
    /// </summary>
    public sealed partial class GameRoot
    {
        public WorldView View { get; private set; }

        public bool HasGhost { get; private set; }
        public BuildResult GhostResult { get; private set; }
        public int GhostStability { get; private set; }
        public string GhostNote { get; private set; } = "";

        int _viewPreset;

        partial void StepView()
        {
            if (View == null)
            {
                View = new GameObject("WorldView").AddComponent<WorldView>();
                View.Init(Client);
                View.gameObject.AddComponent<SackMotion>().Init(this);
                // The world's sounds and their screen marks, made and dropped with the view they hear from.
                View.gameObject.AddComponent<GameAudio>().Init(Client, View, this);
            }
            if (!Settings.TouchMode && KeyBinds.Down(KeyBinds.Act.View)) SwitchView();
            Ghost();
            View.BowDraw = BowDraw;
            View.ThrowRaise = ThrowRaise;
            // An arrow rides the string whenever the quiver has one.
            View.BowNoArrows = HoldingBow && Client.Inv.CountOf(ItemId.Arrow) == 0;
            View.BowNocked = HoldingBow && !View.BowNoArrows;
            View.Render(Time.deltaTime, HeldItem, HotbarSlot, Aiming);
            AimAssist.Step(this, Time.unscaledDeltaTime);
            // The gun's recoil moves the aim itself (up is a smaller pitch); the next input sends it.
            Vector2 kick = View.Weapons.TakeAimKick(Time.deltaTime);
            Controls.Pitch -= kick.x;
            Controls.Yaw += kick.y;
        }

        /// <summary>The View key on foot (seated, the vehicle HUD takes it): first or third person; while the
        /// third-person camera orbits (Alt held), the next of its presets around the player instead.</summary>
        public void SwitchView()
        {
            if (!Playing || Client.InVehicle) return;
            if (ThirdPersonView.On && ThirdPersonView.Orbiting) ThirdPersonView.Preset(_viewPreset = (_viewPreset + 1) % 4);
            else ThirdPersonView.Toggle();
        }

        partial void DropView()
        {
            HasGhost = false;
            if (View == null) return;
            Destroy(View.gameObject);
            View = null;
        }

        void Ghost()
        {
            HasGhost = false;
            if (!(BuildMode && Playing && ViewRay(GameConfig.BuildReach, out RayHit hit))) { View.HideGhost(); return; }
            HasGhost = true;
            var place = FitGhost(in hit);
            View.ShowGhost(BuildKind, in place, GhostResult == BuildResult.Ok);
        }

        // Where the piece goes for the aimed point, by the shared rule the server places it by, and how well
        // it would stand.
        Placement FitGhost(in RayHit hit)
        {
            var kind = BuildKind;
            var s = new Structure { Kind = kind, X = hit.X, Y = hit.Y, Z = hit.Z, Cx = Build.CellOf(hit.X), Cz = Build.CellOf(hit.Z) };
            byte facing = (byte)(Build.FacingOf(Controls.Yaw) & 3);
            s.Edge = facing;
            GhostResult = Build.Fit(Client.Structures, Client.Field, s, facing, out Structure support);
            var p = new Placement { Kind = kind, Cx = s.Cx, Cz = s.Cz, Edge = s.Edge, Level = s.Level, X = s.X, Y = s.Y, Z = s.Z };
            // A piece carries its support's stability less what the step from it costs; ground carries all.
            GhostStability = support == null ? 100 : Mathf.Max(0, support.Stability - Build.StabilityLoss(support.Kind, kind));
            if (GhostResult == BuildResult.Ok && GhostStability <= 0) GhostResult = BuildResult.Unstable;
            p.Stability = GhostStability;
            var cost = StructureDefs.Cost(kind);
            GhostNote = cost != null && !Client.Inv.Has(cost) ? "Не хватает ресурсов" : "";
            return p;
        }

        // The view's side of one use of what is in hand (Attack): the gun's shot, its recoil and the bolt
        // it looses, or the swing with its predicted hit. False when the gun can't fire now: mid-reload it
        // waits, and an empty magazine clicks dry or, with rounds carried, reloads as the HUD offers.
        bool ViewAttack()
        {
            if (View == null) return true;
            ItemDef def = Items.Get(HeldItem);
            if (!HoldingGun)
            {
                // Fists and whatever swings to strike, as far as the server lets the swing reach.
                if (HeldItem == ItemId.None || Melee.Strikes(def.Use))
                    View.PlayMelee(HeldItem, HeldItem == ItemId.None ? Gathering.Reach(HeldItem) : Gathering.WorldReach(HeldItem, def.Range));
                return true;
            }
            WeaponView gun = View.Weapons;
            int mag = gun.Mag(HotbarSlot);
            if (mag > 0 && !gun.Reloading)
            {
                gun.Fire(HotbarSlot, Aiming, Controls.MoveX != 0f || Controls.MoveZ != 0f, Client.Motor.Crouched);
                GameAudio.OwnShot(HeldItem, ThirdPersonView.On, gun.Mag(HotbarSlot));
                ViewLaunch(1f);
                return true;
            }
            // Attack has waited out the gun's pace: its shot cycle is over.
            if (Weapons.AutoReloadDue(mag, Client.Inv.CountOf(def.Ammo), gun.Reloading, true)) ReloadGun();
            else if (!gun.Reloading) gun.DryFire();
            return false;
        }

        // The own arrow, bolt or thrown spear shown leaving at the speed its draw gives it (no sooner than
        // the least draw the server launches with); charges have their own view, and a bow without arrows looses none.
        void ViewLaunch(float share)
        {
            LaunchStats s = Ranged.Get(HeldItem);
            if (View == null || s == null || Explosives.Is(HeldItem) || View.BowNoArrows) return;
            View.PredictOwnShot(HeldItem, Ranged.LaunchSpeed(s, Mathf.Max(share, s.MinDraw)), Client.Yaw, Client.Pitch);
        }

        // The reload move, for as long as the gun takes, when the magazine has room and rounds are carried.
        void ViewReload()
        {
            WeaponView gun = View?.Weapons;
            WeaponStats w = Weapons.Get(HeldItem);
            if (gun != null && !gun.Reloading && gun.Mag(HotbarSlot) < w.MagSize && Client.Inv.CountOf(Items.Get(HeldItem).Ammo) > 0)
                gun.StartReload(w.ReloadSeconds);
        }
    }
}
