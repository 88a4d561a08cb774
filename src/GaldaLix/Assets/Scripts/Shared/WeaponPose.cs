/*
 * Walk-cycle gait: a phase advanced by distance walked and an amplitude smoothed toward speed.
 */
using System; using System.Numerics;

namespace GaldaLix.Shared {
    public struct Gait {
        public float Phase, Amount;
        /// <summary>
        /// The phase gains π per stride. The 400π wrap is a whole number of turns, so X, Y and Roll
        /// do not jump.
        /// </summary>
        public void Step(float speed, bool grounded, float dt) { if (dt <= 0) return; if (grounded && speed > .05f) Phase += speed * dt / ViewMotion.Stride(speed) * MathF.PI; if (Phase > 400 * MathF.PI) Phase -= 400 * MathF.PI; float target = grounded ? Math.Clamp(speed / 4.5f, 0, 1.6f) : 0; Amount = ViewMotion.Damp(Amount, target, 7, dt); }
        public float X => MathF.Sin(Phase) * Amount;
        public float Y => -(1 - MathF.Cos(2 * Phase)) * .5f * Amount;
        public float Roll => MathF.Sin(Phase) * Amount;
    }
}
