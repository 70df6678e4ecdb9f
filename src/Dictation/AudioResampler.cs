/*
 * Converts 16-bit little-endian PCM bytes from one sample rate to another by linear interpolation
 * between neighbouring samples. The fixed 24 kHz and 16 kHz entry points both call the shared
 * resampler.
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

            // An odd trailing byte is ignored.
            int num = data.Length / 2;
            if (num == 0) {
                return new byte[0];
            }

            // Example: 441 samples resampled from 44100 Hz to 16000 Hz gives round(160.0) = 160
            // output samples, with a source step of 2.75625 samples.
            int num2 = (int)Math.Round((double)num * (double)targetSampleRate / (double)sourceSampleRate);
            byte[] array = new byte[num2 * 2];
            double num3 = (double)sourceSampleRate / (double)targetSampleRate;
            for (int i = 0; i < num2; i++) {
                double num4 = (double)i * num3;
                // Output 1 lands at source position 2.75625, so it blends samples 2 and 3 with
                // weight 0.75625 on sample 3. Both indices clamp to the last sample near the end.
                int num5 = Math.Min(num - 1, (int)num4);
                int sampleA = Math.Min(num - 1, num5 + 1);
                double num6 = num4 - (double)num5;
                short first = ReadSample(data, num5);
                short second = ReadSample(data, sampleA);
                short value = (short)Math.Round((double)first + (double)(second - first) * num6);
                array[i * 2] = (byte)(value & 255);
                array[i * 2 + 1] = (byte)(value >> 8 & 255);
            }

            return array;
        }

        private static short ReadSample(byte[] data, int index) {
            int num = index * 2;
            return (short)((int)data[num] | (int)data[num + 1] << 8);
        }
    }
}
