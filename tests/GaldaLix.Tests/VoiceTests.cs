/*
 * Pushes three back-to-back frames of a 440 Hz sine through ImaAdpcm.Encode and Decode, and
 * requires over 25 dB signal to noise on the last two; the ref index carries the encoder's step
 * state from frame to frame.
 */
using System;
using GaldaLix.Shared;
using Xunit;

namespace GaldaLix.Tests
{
    public class VoiceTests
    {
        [Fact]
        public void AdpcmCarriesASineWithinASmallError()
        {
            int n = VoiceRules.FrameSamples, index = 0;
            var pcm = new short[n];
            var enc = new byte[VoiceRules.FrameBytes];
            var dec = new short[n];
            double err = 0, sig = 0;
            for (int frame = 0; frame < 3; frame++)
            {
                for (int i = 0; i < n; i++)
                    pcm[i] = (short)(12000 * Math.Sin(2 * Math.PI * 440 * (frame * n + i) / VoiceRules.SampleRate));
                Assert.Equal(VoiceRules.FrameBytes, ImaAdpcm.Encode(pcm, 0, n, enc, 0, ref index));
                Assert.Equal(n, ImaAdpcm.Decode(enc, 0, enc.Length, dec, 0, n));
                if (frame == 0) continue; // the step size warms up over the first frame
                for (int i = 0; i < n; i++) { err += Math.Pow(pcm[i] - dec[i], 2); sig += Math.Pow(pcm[i], 2); }
            }
            // err and sig sum squared values, so 25 dB means the error power stays below about
            // 1/316 of the signal power.
            Assert.True(10 * Math.Log10(sig / err) > 25, "signal to noise below 25 dB");
            // A truncated frame decodes to nothing rather than to noise.
            Assert.Equal(0, ImaAdpcm.Decode(enc, 0, 2, dec, 0, n));
        }
    }
}
