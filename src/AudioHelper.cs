/*
 * Encodes raw mono PCM samples into AAC inside an MP4 container in memory and returns the
 * container bytes. The public overload pins the managed array and derives the sample count from
 * the byte length. The private overload builds an in-memory IO target, feeds the samples to the
 * encoder, and reads the stream back after the encoder has been disposed.
 */
using System;
using System.Diagnostics;
using ALBELOR.AV;
using Newtonsoft.Json;
using FFmpeg.AutoGen.Abstractions;

namespace ALBELOR.VoiceRecorder
{
    public static class AudioHelper
    {
        /// <summary>
        /// When s16 is true the bytes are read as 16-bit integers, 2 bytes per sample; otherwise
        /// they are read as 32-bit floats, 4 bytes per sample. So 8000 bytes are 4000 shorts or
        /// 2000 floats.
        /// </summary>
        public static unsafe byte[] CompressAAC(byte[] samples, int sampleRate, bool s16 = false)
        {
            fixed (void* ptr = samples)
            {
                if (!s16)
                    return CompressAAC(ptr, samples.Length / 4, sampleRate, AVSampleFormat.AV_SAMPLE_FMT_FLTP);
                else
                    return CompressAAC(ptr, samples.Length / 2, sampleRate, AVSampleFormat.AV_SAMPLE_FMT_S16);
            }
        }

        private static unsafe byte[] CompressAAC(void* samples, int sampleCount, int sampleRate, AVSampleFormat format)
        {
            // Null samples and zero samples both produce null rather than an empty container.
            if (samples == null) return null;
            if (sampleCount == 0) return null;
            var start = DateTime.UtcNow;
            using (var ms = new AVMemoryStream())
            {
                using (var io = new IOManager(
                    IOModes.Write, write =>
                    {
                        // For writing the factory hands out ms itself, and for reading it hands
                        // out a read wrapper over the same stream, so all encoder output lands in
                        // ms.
                        if (!write)
                            return new AVReadMemoryStream(ms);
                        else
                            return ms;
                    }
                ))
                {
                    var target = new Target()
                    {
                        AudioCodecId = AVCodecID.AV_CODEC_ID_AAC,
                        ChannelLayoutName = "mono",
                        Channels = 1,
                        SampleRate = sampleRate,
                        SampleFormat = AVSampleFormat.AV_SAMPLE_FMT_FLTP,
                        Format = "mp4",
                        AudioBitRate = 128000
                    };

                    using (var encoder = new AVEncoder(null, target, io))
                    {
                        switch (format)
                        {
                            case AVSampleFormat.AV_SAMPLE_FMT_S16:
                                encoder.AppendAudioSamples((short*)samples, sampleCount);
                                break;
                            case AVSampleFormat.AV_SAMPLE_FMT_FLTP:
                                // Mono input has a single plane, so the address of the samples
                                // pointer serves as the one-element array of plane pointers.
                                encoder.AppendAudioSamplesPlanar((float**)&samples, sampleCount);
                                break;
                            default:
                                throw new Exception("unsupported format " + format.ToString());
                        }
                    }

                    var resultBytes = ms.GetBytes();
                    var outLength = resultBytes.Length;
                    var time = DateTime.UtcNow - start;
                    // The divisor becomes 1 when the output is empty, which keeps the logged ratio
                    // finite. For example, 48000 samples encoded into 12000 bytes log a ratio of
                    // 4.
                    Trace.WriteLine($"CompressAAC {sampleCount}->{outLength} {time.TotalMilliseconds}ms ratio:{(double)sampleCount / (outLength == 0 ? 1 : outLength)}");
                    return resultBytes;
                }
            }
        }
    }

}
