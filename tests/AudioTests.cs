/*
 * Checks that AudioHelper.CompressAAC turns raw float or 16-bit samples into mono AAC in an MP4
 * container at the given sample rate, by reading the result back with the ffprobe program. It also
 * checks that a 3-byte input gives null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ALBELOR.VoiceRecorder;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace ALBELOR.VoiceRecorder.Tests
{
    public class AudioTests
    {
        /// <summary>
        /// What ffprobe reads of a file: codec, sample rate and channels of its streams, and its format.
        /// </summary>
        public static string Probe( byte[] file )
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes( path, file );
            // The show_entries option limits the output to codec, rate, channels and format name,
            // and nw=1 drops the section wrappers, so each value comes out as a bare key=value
            // line.
            var start = new ProcessStartInfo( "ffprobe", $"-v error -show_entries stream=codec_name,sample_rate,channels:format=format_name -of default=nw=1 {path}" )
                { RedirectStandardOutput = true };
            using var probe = Process.Start( start );
            var output = probe.StandardOutput.ReadToEnd();
            probe.WaitForExit();
            File.Delete( path );
            return output;
        }

        /// <summary>
        /// Produces count float samples of a 440 Hz sine at half amplitude, 4 bytes each. For
        /// example, 16000 samples at 16000 Hz make one second, which is 64000 bytes.
        /// </summary>
        public static byte[] Sine( int count, int sampleRate )
            => Enumerable.Range( 0, count ).SelectMany( i => BitConverter.GetBytes( (float)Math.Sin( i * 440 * 2 * Math.PI / sampleRate ) / 2 ) ).ToArray();

        [Fact]
        public void CompressAACMakesMonoAACInMP4FromFloatAnd16BitSamples()
        {
            var fromFloat = Probe( AudioHelper.CompressAAC( Sine( 16000, 16000 ), 16000 ) );
            // 2 × 22050 zero bytes are 22050 silent 16-bit samples, one second at 22050 Hz.
            var from16Bit = Probe( AudioHelper.CompressAAC( new byte[2 * 22050], 22050, s16: true ) );

            Assert.Contains( "codec_name=aac\nsample_rate=16000\nchannels=1", fromFloat );
            Assert.Contains( "mp4", fromFloat );
            Assert.Contains( "codec_name=aac\nsample_rate=22050\nchannels=1", from16Bit );
            Assert.Null( AudioHelper.CompressAAC( new byte[3], 16000 ) );
        }
    }
}
