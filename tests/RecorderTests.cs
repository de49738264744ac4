/*
 * Checks VoiceRecorderComponent. Its setup script is given once per reset and is registered
 * through Server.MainJSFunc. A status message carrying a finished clip fixes the project's sample
 * rate, places the clip and queues one UploadState call with the new layout, while a clip at a
 * different sample rate is dropped.
 */
using System.Linq;
using ALBELOR.UI.React;
using ALBELOR.VoiceRecorder;
using Newtonsoft.Json;
using Xunit;

namespace ALBELOR.VoiceRecorder.Tests
{
    public class RecorderTests
    {
        /// <summary>
        /// Builds the status JSON that the page sends, for a clip that starts at samplePosition.
        /// </summary>
        public static string Status( int samplePosition, int buffer, int length, int sampleRate )
            => $"{{\"ready\":true,\"samplePosition\":{samplePosition},\"playLength\":0,\"clip\":{{\"buffer\":{buffer},\"start\":{samplePosition},\"length\":{length},\"sampleRate\":{sampleRate}}}}}";

        [Fact]
        public void SetupScriptIsEmittedOnceAndAgainAfterReset()
        {
            VoiceRecorderComponent recorder = null;
            var node = VoiceRecorderComponent.Use( new ClipProject(), state => new VNode( (recorder = state).GetHashCode().ToString() ) );

            Assert.Same( Server.MainJSFunc, node.RegisterJS );
            Assert.Contains( "new VoiceRecorder(", node.RunJS() );
            // The second request gives null, and after Reset the setup script is given again.
            Assert.Null( node.RunJS() );
            ( (IResettableComponent)recorder ).Reset();
            Assert.Contains( "new VoiceRecorder(", node.RunJS() );
            Assert.Contains( "/voicerecorder/", Server.MainJSFunc.Code );
        }

        [Fact]
        public void ARecordedClipIsPlacedAndSentBackAndAnotherSampleRateIsDropped()
        {
            var project = new ClipProject();
            VoiceRecorderComponent recorder = null;
            var node = VoiceRecorderComponent.Use( project, state => new VNode( (recorder = state).GetHashCode().ToString() ) );
            UIContext.Session.TakeCalls();

            node.OnData( Status( 0, 1, 72000, 48000 ) );
            // 72000 samples at 48000 Hz are 1.5 seconds.
            Assert.Equal( 1.5m, recorder.PlayLength );
            // This clip is at 44100 Hz while the project is already at 48000 Hz, so it is dropped.
            node.OnData( Status( 72000, 2, 100, 44100 ) );

            Assert.Equal( 48000, project.SampleRate );
            Assert.Equal( "1:0:72000", string.Join( " ", project.Clips.Select( c => $"{c.Buffer}:{c.Start}:{c.End}" ) ) );
            // The dropped clip queues no call, which leaves exactly one, and that call is keyed by
            // the project rather than by a string.
            var call = Assert.Single( UIContext.Session.TakeCalls() );
            Assert.Same( project, call.Key );
            Assert.Equal( "UploadState", call.Method );
            // The position is the end of the placed clip, 72000. The buffers field serialises as
            // null.
            Assert.Equal( "{\"position\":72000,\"clips\":[{\"buffer\":1,\"offset\":0,\"length\":72000,\"start\":0,\"end\":72000}],\"buffers\":null}",
                JsonConvert.SerializeObject( call.Data ) );
        }
    }
}
