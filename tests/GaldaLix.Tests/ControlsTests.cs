using GaldaLix.Client;
using UnityEngine;
using Xunit;
using Act = GaldaLix.Client.KeyBinds.Act;

namespace GaldaLix.Tests
{
    public class ControlsTests
    {
        const float Dt = 1f / 60f;

        // The keys held this frame, each pressed this frame too.
        static Controls.Frame Keys(params Act[] pressed)
        {
            var f = new Controls.Frame { Held = new bool[(int)Act.Count], Down = new bool[(int)Act.Count] };
            foreach (var a in pressed) f.Held[(int)a] = f.Down[(int)a] = true;
            return f;
        }

        [Fact]
        public void KeysMoveTheAxesAndADoubleForwardSprints()
        {
            var c = new Controls();
            c.Step(Keys(Act.Forward, Act.Right), Dt, true);
            Assert.Equal(1f, c.MoveX);
            Assert.Equal(1f, c.MoveZ);
            Assert.False(c.Sprint);

            c.Step(Keys(), Dt, true);
            Assert.Equal(0f, c.MoveZ);
            c.Step(Keys(Act.Forward), Dt, true);   // the second press within the double-tap window
            Assert.True(c.Sprint);

            c.Step(Keys(Act.Jump), Dt, true);
            Assert.True(c.TakeJump());
            Assert.False(c.TakeJump());
        }

        static Controls.Frame Finger(float x, float guiY)
            => new Controls.Frame { Touches = new[] { new Touch { fingerId = 3, position = new Vector2(x, Screen.height - guiY), phase = TouchPhase.Moved } } };

        [Fact]
        public void AThumbHeldPastTheRingLocksTheSprintAndItRunsOnWithoutIt()
        {
            var c = new Controls();
            bool pressed = false;
            var use = new Controls.Button { Label = "Взять", Rect = new Rect(1000, 500, 90, 90), OnPress = () => pressed = true };
            c.Buttons.Add(use);

            // The floating stick gathers under the thumb on the left half and is pushed up past its ring.
            c.Step(Finger(200, 500), Dt, true);
            Assert.True(c.StickActive);
            for (int i = 0; i < 30; i++) c.Step(Finger(200, 500 - 2f * c.StickRadius), Dt, true);
            Assert.True(c.SprintLock.Locked);
            Assert.Equal(1f, c.MoveZ, 3);

            c.Step(new Controls.Frame(), Dt, true);   // thumb off
            Assert.False(c.StickActive);
            Assert.True(c.Sprint);
            Assert.Equal(1f, c.MoveZ);

            // A tap on a button presses it, and does not touch the lock.
            c.Step(Finger(1040, 540), Dt, true);
            Assert.True(pressed && use.Held);
            c.Step(new Controls.Frame(), Dt, true);
            Assert.False(use.Held);
            Assert.True(c.SprintLock.Locked);

            // Touching the stick again ends the run.
            c.Step(Finger(200, 500), Dt, true);
            Assert.False(c.SprintLock.Locked);
            Assert.False(c.Sprint);
            Assert.Equal(0f, c.MoveZ);
        }
    }
}
