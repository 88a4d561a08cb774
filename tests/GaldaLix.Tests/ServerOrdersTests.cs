using System;
using GaldaLix.Shared;
using Xunit;

namespace GaldaLix.Tests
{
    // GameClient on the server stand-in: the map's marks, the admin panel's orders and proximity voice.
    public class ServerOrdersTests : ServerHarness
    {
        [Fact]
        public void AMapMarkComesBackToItsOwnerAndGoesWhenCleared()
        {
            Enter(_client, "Следопыт");
            _client.SendMapMark(120f, -40f);
            // Pump returns false if the mark never arrives within its default ten seconds, so the
            // assert fails rather than hangs; the mark is then read again outside the lambda to
            // get its value.
            Assert.True(Pump(() => _client.TryOwnMark(out _)));
            _client.TryOwnMark(out MapMark mark);
            Assert.Equal((120f, -40f), (mark.X, mark.Z));
            _client.SendClearMapMark();
            // Clearing shows as the client no longer holding a mark of its own.
            Assert.True(Pump(() => !_client.TryOwnMark(out _)));
        }

        [Fact]
        public void AdminOrdersMoveThePlayerSetTheTimeAndGrantGodMode()
        {
            Enter(_client, "Смотритель");
            _client.SendAdminTeleport(50f, 60f);
            _client.SendAdminTime(0.75f);
            _client.SendAdmin(AdminOp.ToggleGod);
            // All three orders are sent before pumping, so one wait covers them; the position is
            // allowed 1 unit of slack and the day time 0.01.
            Assert.True(Pump(() => Math.Abs(_client.Motor.X - 50f) < 1f && Math.Abs(_client.Motor.Z - 60f) < 1f
                && Math.Abs(_client.DayTime - 0.75f) < 0.01f && _client.AdminGod));
        }

        [Fact]
        public void ProximityVoiceKeepsToTheSharedBudgetAndRange()
        {
            using var ear = new GameClient();
            Enter(_client, "Голос");
            Enter(ear, "Ухо");
            int heard = 0;
            // Counts every voice packet the ear gets, whatever its sender or channel.
            ear.VoiceReceived += (from, channel, seq, data) => heard++;
            float x = _client.Motor.X, z = _client.Motor.Z;
            // The speaker stays put while the ear is placed 5 units away on X, inside range for
            // the burst.
            _client.SendAdminTeleport(x, z);
            ear.SendAdminTeleport(x + 5f, z);
            // The ear is passed to Pump so it keeps being updated, and the wait holds until the
            // ear's own position shows the move.
            Assert.True(Pump(() => Math.Abs(ear.Motor.X - x - 5f) < 1f, 5, ear));
            // A burst past the per-peer budget: only the budget's frames are passed on.
            var frame = new byte[VoiceRules.FrameBytes];
            // FramesBurst + 8 frames go out at once; if FramesBurst were 10, 18 are sent and only
            // 10 should arrive.
            for (ushort seq = 0; seq < VoiceRules.FramesBurst + 8; seq++)
                _client.SendVoice(VoiceChannel.Proximity, seq, frame, frame.Length);
            // A condition that never holds makes Pump run its full second, giving every passed-on
            // frame time to arrive.
            Pump(() => false, 1, ear);
            Assert.Equal((int)VoiceRules.FramesBurst, heard);
            // Past the proximity range nobody hears it.
            ear.SendAdminTeleport(x + VoiceRules.ProximityRange + 5f, z);
            Assert.True(Pump(() => Math.Abs(ear.Motor.X - x - VoiceRules.ProximityRange - 5f) < 1f, 5, ear));
            _client.SendVoice(VoiceChannel.Proximity, 100, frame, frame.Length);
            Pump(() => false, 1, ear);
            // The count is unchanged from the burst total, so the frame sent from past the range
            // was dropped.
            Assert.Equal((int)VoiceRules.FramesBurst, heard);
        }
    }
}
