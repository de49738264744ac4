// Stand-in for the framework the components run in: the audio encoder, which hands the work to
// Debian's ffmpeg program.
using System;
using System.Diagnostics;
using System.IO;
using FFmpeg.AutoGen.Abstractions;

namespace ALBELOR.AV
{
    public class AVMemoryStream : MemoryStream
    {
        public byte[] GetBytes() => ToArray();
    }

    /// <summary>
    /// A read view of what an AVMemoryStream holds.
    /// </summary>
    public class AVReadMemoryStream : MemoryStream
    {
        public AVReadMemoryStream( AVMemoryStream stream ) : base( stream.GetBytes(), false )
        {
        }
    }

    public enum IOModes
    {
        Read,
        Write
    }

    /// <summary>
    /// Gives the encoder its streams: the function is asked with true for the write stream and
    /// false for a read view. The streams stay the caller's.
    /// </summary>
    public class IOManager : IDisposable
    {
        public readonly IOModes Mode;
        readonly Func<bool, Stream> GetStream;

        public IOManager( IOModes mode, Func<bool, Stream> getStream )
        {
            Mode = mode;
            GetStream = getStream;
        }

        public Stream OpenWrite() => GetStream( true );

        public void Dispose()
        {
        }
    }

    public class Target
    {
        public AVCodecID AudioCodecId;
        public string ChannelLayoutName;
        public int Channels;
        public int SampleRate;
        public AVSampleFormat SampleFormat;
        public string Format;
        public long AudioBitRate;
    }

    /// <summary>
    /// Keeps the samples it is given, at the target's rate and channel count unless an input says
    /// otherwise, and encodes them as the target says when disposed.
    /// </summary>
    public unsafe class AVEncoder : IDisposable
    {
        readonly Target Input, Output;
        readonly IOManager IO;
        readonly MemoryStream Samples = new();
        string InputFormat;

        public AVEncoder( Target input, Target output, IOManager io )
        {
            Input = input ?? output;
            Output = output;
            IO = io;
        }

        public void AppendAudioSamples( short* samples, int count )
            => Append( "s16le", new ReadOnlySpan<byte>( samples, count * Input.Channels * 2 ) );

        public void AppendAudioSamplesPlanar( float** planes, int count )
        {
            var interleaved = new float[count * Input.Channels];
            for ( int i = 0; i < interleaved.Length; i++ )
                interleaved[i] = planes[i % Input.Channels][i / Input.Channels];
            Append( "f32le", System.Runtime.InteropServices.MemoryMarshal.AsBytes( interleaved.AsSpan() ) );
        }

        void Append( string format, ReadOnlySpan<byte> bytes )
        {
            if ( InputFormat != null && InputFormat != format )
                throw new InvalidOperationException( $"samples of {format} after {InputFormat}" );
            InputFormat = format;
            Samples.Write( bytes );
        }

        static string Name( Enum value, string prefix ) => value.ToString().Substring( prefix.Length ).ToLower();

        public void Dispose()
        {
            var input = Path.GetTempFileName();
            var output = input + "." + Output.Format;
            try
            {
                File.WriteAllBytes( input, Samples.ToArray() );
                var start = new ProcessStartInfo( "ffmpeg" ) { RedirectStandardError = true };
                foreach ( var arg in new[] {
                    "-hide_banner", "-loglevel", "error", "-y",
                    "-f", InputFormat ?? "f32le", "-ar", Input.SampleRate.ToString(), "-ac", Input.Channels.ToString(), "-i", input,
                    "-c:a", Name( Output.AudioCodecId, "AV_CODEC_ID_" ), "-sample_fmt", Name( Output.SampleFormat, "AV_SAMPLE_FMT_" ),
                    "-ar", Output.SampleRate.ToString(), "-ch_layout", Output.ChannelLayoutName, "-b:a", Output.AudioBitRate.ToString(),
                    "-f", Output.Format, output } )
                    start.ArgumentList.Add( arg );
                using var ffmpeg = Process.Start( start );
                var errors = ffmpeg.StandardError.ReadToEnd();
                ffmpeg.WaitForExit();
                if ( ffmpeg.ExitCode != 0 )
                    throw new IOException( "ffmpeg failed: " + errors );
                using var file = File.OpenRead( output );
                file.CopyTo( IO.OpenWrite() );
            }
            finally
            {
                File.Delete( input );
                File.Delete( output );
            }
        }
    }
}
