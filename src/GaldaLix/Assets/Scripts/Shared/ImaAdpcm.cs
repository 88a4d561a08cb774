using System;

/* IMA ADPCM for voice frames: 16-bit PCM to 4 bits a sample. A frame is a 3-byte header (predictor as a little-endian short, then the step index) and the codes two to a byte, low nibble first; so VoiceRules.FrameBytes = 3 + FrameSamples / 2 */
namespace GaldaLix.Shared {
    public static class ImaAdpcm {
        static readonly int[] IndexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };
        static readonly int[] StepTable = {
            7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97, 107, 118,
            130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060, 1166,
            1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894, 6484, 7132, 7845,
            8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767 };

        /* Apply one code to the predictor and step index; the encoder runs it too so both sides track the same state */
        static void Step(int code, ref int predictor, ref int index) {
            int step = StepTable[index], diff = step >> 3;
            if ((code & 4) != 0) diff += step;
            if ((code & 2) != 0) diff += step >> 1;
            if ((code & 1) != 0) diff += step >> 2;
            predictor = Math.Max(-32768, Math.Min(32767, (code & 8) != 0 ? predictor - diff : predictor + diff));
            index = Math.Max(0, Math.Min(88, index + IndexTable[code]));
        }

        /* The predictor restarts at the frame's first sample so a lost packet doesn't derail the next one; only the step index carries over (ref), so the first codes of a frame start at the right scale. Returns the bytes written */
        public static int Encode(short[] src, int offset, int count, byte[] dst, int dstOffset, ref int index) {
            index = Math.Max(0, Math.Min(88, index));
            int predictor = count > 0 ? src[offset] : 0;
            dst[dstOffset] = (byte)predictor; dst[dstOffset + 1] = (byte)(predictor >> 8); dst[dstOffset + 2] = (byte)index;
            int o = dstOffset + 3;
            for (int i = 0; i < count; i++) {
                int diff = src[offset + i] - predictor, step = StepTable[index], code = 0;
                if (diff < 0) { code = 8; diff = -diff; }
                if (diff >= step) { code |= 4; diff -= step; }
                if (diff >= step >> 1) { code |= 2; diff -= step >> 1; }
                if (diff >= step >> 2) code |= 1;
                Step(code, ref predictor, ref index);
                if ((i & 1) == 0) dst[o] = (byte)code; else dst[o++] |= (byte)(code << 4);
            }
            return o - dstOffset + (count & 1);
        }

        /* Decode one frame into dst, at most dstCount samples. Returns the samples written, 0 for a frame too short or with a bad step index */
        public static int Decode(byte[] src, int offset, int length, short[] dst, int dstOffset, int dstCount) {
            if (length < 4 || src[offset + 2] > 88) return 0;
            int predictor = (short)(src[offset] | src[offset + 1] << 8), index = src[offset + 2];
            int n = Math.Min((length - 3) * 2, dstCount);
            for (int i = 0; i < n; i++) {
                int b = src[offset + 3 + (i >> 1)];
                Step((i & 1) == 0 ? b & 15 : b >> 4, ref predictor, ref index);
                dst[dstOffset + i] = (short)predictor;
            }
            return n;
        }
    }
}
