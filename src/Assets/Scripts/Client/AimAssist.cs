/*
 * Each frame, when touch aim assist is on and a gun, bow or throwable is held, finds the enemy
 * player or live animal nearest the crosshair relative to its distance-dependent cone, skipping
 * targets behind world geometry. Controls.AssistScale is reset to 1 first, then lowered by the
 * AimAssistMath slowdown when a target qualifies. Yaw and pitch are pulled toward that target only
 * while aiming, attacking by touch, or while LookIdle is below 0.15.
 */
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    public static class AimAssist
    {
        private const float Range = 80f;

        public static void Step(GameRoot root, float dt)
        {
            Controls c = root.Controls;
            // The reset comes before every early return, so a slowdown from an earlier frame never
            // survives a frame with assist off or no target.
            c.AssistScale = 1f;
            HudPrefs hud = Settings.Hud;
            GameClient client = root.Client;
            if (!hud.AimAssist || hud.AssistStrength <= 0f || !Settings.TouchMode || client == null
                || client.InVehicle || client.Dead || root.View == null)
            {
                return;
            }
            if ((!root.HoldingGun && !root.HoldingBow && !root.HoldingThrowable) || root.BuildMode)
            {
                return;
            }
            Camera cam = root.View.Cam;
            if (cam == null)
            {
                return;
            }
            Vector3 eye = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            // цель — ближайшая к прицелу по доле конуса
            float bestK = 1f;
            float bestAngle = 0f, bestCone = 0f;
            Vector3 bestDir = Vector3.zero;
            // Local function capturing eye, fwd and the best-* locals; each call may replace the
            // current best candidate.
            void Consider(Vector3 p)
            {
                Vector3 to = p - eye;
                float d = to.magnitude;
                // Points nearer than 0.5 or farther than Range (80) are ignored.
                if (d < 0.5f || d > Range)
                {
                    return;
                }
                float ang = Vector3.Angle(fwd, to);
                float cone = AimAssistMath.Cone(d, 0.6f);
                float k = ang / cone;
                if (k >= bestK)
                {
                    return;
                }
                // The cheap cone test runs before the raycast, and the ray stops 0.6 short of the
                // aim point, so only hits more than 0.6 before it block the target.
                Vector3 dir = to / d;
                // за стеной цели нет
                if (client.World != null && client.World.Raycast(eye.x, eye.y, eye.z, dir.x, dir.y, dir.z, d - 0.6f, out _, false, true))
                {
                    return;
                }
                bestK = k;
                bestAngle = ang;
                bestCone = cone;
                bestDir = dir;
            }
            foreach (RemotePlayer etr in client.Players.Values)
            {
                // Hidden, dead, own and teammate players are never candidates.
                if (!etr.Visible || etr.Dead || etr.Id == client.MyId || client.IsTeammate(etr.Id))
                {
                    continue;
                }
                // Aim point is 0.9 above the player's Y when crouched, 1.25 otherwise.
                Consider(new Vector3(etr.X, etr.Y + (etr.Crouched ? 0.9f : 1.25f), etr.Z));
            }
            // мертвых не целим
            foreach (RemoteAnimal a in client.Animals.Values)
            {
                if (!a.Visible || a.State == AnimalState.Dead)
                {
                    continue;
                }
                Consider(new Vector3(a.X, a.Y + 0.6f, a.Z));
            }
            // No candidate beat the starting value of 1, so there is no target and AssistScale
            // stays 1.
            if (bestK >= 1f)
            {
                return;
            }
            float s = hud.AssistStrength;
            // замедление всегда, тяга — при прицеливании, атаке или покое обзора
            c.AssistScale = AimAssistMath.Slowdown(bestAngle, bestCone, s);
            bool inStrip = root.AimHeld || root.AttackHeldTouch || c.LookIdle < 0.15f;
            if (!inStrip)
            {
                return;
            }
            // PullRate times dt is the most this frame may turn the view.
            float rate = AimAssistMath.PullRate(bestAngle, bestCone, s) * dt;
            if (rate <= 0f)
            {
                return;
            }
            // Yaw is measured from +Z toward +X; pitch is the negated elevation, so a target above
            // the eye gives a negative wantPitch. The clamp keeps Asin inside its domain.
            float wantYaw = Mathf.Atan2(bestDir.x, bestDir.z) * Mathf.Rad2Deg;
            float wantPitch = -Mathf.Asin(Mathf.Clamp(bestDir.y, -1f, 1f)) * Mathf.Rad2Deg;
            // MoveTowardsAngle turns the short way round; yaw is wrapped into 0..360 and pitch is
            // clamped to ±85.
            c.Yaw = Mathf.Repeat(Mathf.MoveTowardsAngle(c.Yaw, wantYaw, rate), 360f);
            c.Pitch = Mathf.Clamp(Mathf.MoveTowards(c.Pitch, wantPitch, rate), -85f, 85f);
        }
    }
}
