/*
 * Converts raw 16-bit little-endian PCM byte arrays to 24 kHz or 16 kHz by linear interpolation
 * between neighbouring samples. Both public methods pass a fixed target rate to one shared
 * routine, which reads each two-byte pair as one sample and writes its results in the same layout.
 */
using System;
using Strings;

namespace Dictation {
    internal static class AudioResampler {
        public static byte[] Resample24k(byte[] data, int sourceSampleRate) {
            return Resample(data, sourceSampleRate, 24000);
        }

        public static byte[] Resample16k(byte[] data, int sourceSampleRate) {
            return Resample(data, sourceSampleRate, 16000);
        }

        private static byte[] Resample(byte[] data, int sourceSampleRate, int targetSampleRate) {
            if (data == null) {
                throw new ArgumentNullException(StringTable.Xw());
            }

            if (sourceSampleRate <= 0) {
                throw new ArgumentOutOfRangeException(StringTable.XX());
            }

            // Equal rates return the input array itself, not a copy.
            if (sourceSampleRate == targetSampleRate) {
                return data;
            }

            // A trailing odd byte is ignored.
            int sampleCount = data.Length / 2;
            if (sampleCount == 0) {
                return new byte[0];
            }

            // Example: 1000 samples going from 44100 Hz to 16000 Hz give round(362.8) = 363
            // outputs with step 2.75625, so output 1 sits at position 2.75625 and blends samples 2
            // and 3 with fraction 0.75625.
            int outputCount = (int)Math.Round((double)sampleCount * targetSampleRate / sourceSampleRate);
            byte[] output = new byte[outputCount * 2];
            double step = (double)sourceSampleRate / targetSampleRate;
            for (int i = 0; i < outputCount; i++) {
                double position = i * step;
                // Near the end both indices clamp to the last sample, so no read goes past the
                // array.
                int index = Math.Min(sampleCount - 1, (int)position);
                int nextIndex = Math.Min(sampleCount - 1, index + 1);
                double fraction = position - index;
                short first = ReadSample(data, index);
                short second = ReadSample(data, nextIndex);
                // The result lies between the two source samples, so it fits back into a short.
                short value = (short)Math.Round(first + (second - first) * fraction);
                output[i * 2] = (byte)(value & 255);
                output[i * 2 + 1] = (byte)(value >> 8 & 255);
            }

            return output;
        }

        private static short ReadSample(byte[] data, int index) {
            int offset = index * 2;
            return (short)(data[offset] | data[offset + 1] << 8);
        }
    }
}
