using System;
using System.Linq;
using GaldaLix.Shared;
using Xunit;

namespace GaldaLix.Tests
{
    // Two GameClients on the server stand-in: a team, its chat and its voice.
    public class SocialTests : ServerHarness
    {
        readonly GameClient _mate = new GameClient();

        public override void Dispose()
        {
            _mate.Dispose();
            base.Dispose();
        }

        // The leader founds a team and invites; the other accepts the invite it was shown.
        void MakeTeam()
        {
            Enter(_client, "Вожак");
            Enter(_mate, "Напарник");
            _client.SendGroupOp(GroupOp.TeamCreate);
            // TeamLeader turning true shows the team exists before the invite is sent.
            Assert.True(Pump(() => _client.TeamLeader, 5, _mate));
            _client.SendGroupOp(GroupOp.TeamInvite, _mate.MyId);
            // Exactly one invite must arrive.
            Assert.True(Pump(() => _mate.Invites.Count == 1, 5, _mate));
            Assert.Equal("Вожак", _mate.Invites[0].FromName);
            // The accept names the group taken from the invite itself.
            _mate.SendGroupOp(GroupOp.TeamAccept, _mate.Invites[0].Group);
            // Each side must see the other as a teammate.
            Assert.True(Pump(() => _client.IsTeammate(_mate.MyId) && _mate.IsTeammate(_client.MyId), 5, _mate));
        }

        [Fact]
        public void AnAcceptedTeamInviteMakesMates()
        {
            MakeTeam();
            // Accepting removes the invite from the list.
            Assert.Empty(_mate.Invites);
            Assert.Equal(_client.MyId, _mate.Team.Leader);
            // Each sees the other on the team's map share.
            Assert.True(Pump(() => _client.Mates.ContainsKey(_mate.MyId) && _mate.Mates.ContainsKey(_client.MyId), 5, _mate));
        }

        [Fact]
        public void AChatLineReachesTheMateOnItsChannel()
        {
            MakeTeam();
            _client.SendChat(ChatChannel.Team, "Иду к вам");
            // Waits for any line from the leader; Single then also requires that there is only
            // one.
            Assert.True(Pump(() => _mate.ChatLog.Any(l => l.Sender == _client.MyId), 5, _mate));
            var line = _mate.ChatLog.Single(l => l.Sender == _client.MyId);
            Assert.Equal((ChatChannel.Team, "Вожак", "Иду к вам"), (line.Channel, line.Name, line.Text));
        }

        [Fact]
        public void AVoicePacketReachesTheMateAndDecodesBack()
        {
            MakeTeam();
            var stream = new VoiceStream();
            _mate.VoiceReceived += (from, channel, seq, data) =>
            {
                // Only the leader's packets on the team channel are pushed, each with its sequence
                // number.
                if (from == _client.MyId && channel == VoiceChannel.Team) stream.Push(seq, data, 0, data.Length);
            };
            // As VoiceChat's Frame does: 16-bit frames through ImaAdpcm, the step index carried on.
            int n = VoiceRules.FrameSamples, frames = VoiceStream.StartFrames, index = 0;
            var pcm = new short[n * frames];
            // A 440 Hz sine at amplitude 12000, below the 32767 limit of a short.
            for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(12000 * Math.Sin(2 * Math.PI * 440 * i / VoiceRules.SampleRate));
            var enc = new byte[VoiceRules.FrameBytes];
            for (ushort f = 0; f < frames; f++)
                _client.SendVoice(VoiceChannel.Team, f, enc, ImaAdpcm.Encode(pcm, f * n, n, enc, 0, ref index));
            Assert.True(Pump(() => stream.Buffered == frames, 5, _mate));
            var heard = new float[pcm.Length];
            // Read must deliver every sample; its floats are scaled back by 32768 to compare them
            // with the 16-bit source.
            Assert.Equal(pcm.Length, stream.Read(heard, 0, heard.Length));
            double err = 0, sig = 0;
            // The first frame is left out of the sums while the encoder's step index, which starts
            // at 0, adapts.
            for (int i = n; i < pcm.Length; i++) { err += Math.Pow(pcm[i] - heard[i] * 32768, 2); sig += Math.Pow(pcm[i], 2); }
            // 25 dB means the signal power is more than about 316 times the error power.
            Assert.True(10 * Math.Log10(sig / err) > 25, "signal to noise below 25 dB");
        }
    }
}
