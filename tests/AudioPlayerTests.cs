/*
 * Checks the audio player component. Its setup script is handed out once and carries both the
 * audio URL and the extra time-update script. Commands queue page calls under the component's key
 * with JSON payloads, and status JSON sent back from the page updates its properties, while a
 * cut-off message leaves them as they were.
 */
using System.Linq;
using ALBELOR.UI.React;
using ALBELOR.VoiceRecorder;
using Newtonsoft.Json;
using Xunit;

namespace ALBELOR.VoiceRecorder.Tests
{
    public class AudioPlayerTests
    {
        [Fact]
        public void SetupScriptIsEmittedOnceWithItsTimeUpdateScript()
        {
            // Each test uses its own key, so that it gets its own component state and the tests do
            // not share one.
            var node = AudioPlayerComponent.Use( "player-script", "/a.mp4", state => new VNode(), "showTime()" );
            var js = node.RunJS();
            Assert.Contains( "new Audio( '/a.mp4' )", js );
            Assert.Contains( "showTime()", js );
            // Asking a second time gives null, because the setup script has already been handed
            // out.
            Assert.Null( node.RunJS() );
        }

        [Fact]
        public void CommandsReachThePageAndStatusComesBack()
        {
            AudioPlayerComponent player = null;
            var node = AudioPlayerComponent.Use( "player-calls", "/a.mp4", state => new VNode( (player = state).GetHashCode().ToString() ) );
            // Empties the queue of any calls left by earlier tests, so only the calls made below
            // are checked.
            UIContext.Session.TakeCalls();

            player.Play();
            player.Play( 2 );
            player.Seek( -1 );
            player.SetSpeed( 1.5m );
            player.Stop();
            var calls = UIContext.Session.TakeCalls();
            Assert.All( calls, call => Assert.Equal( "player-calls", call.Key ) );
            // Play without a position carries no data. Positions and speeds are serialised as
            // decimals, so 2 becomes 2.0.
            Assert.Equal( "Play:null Play:{\"position\":2.0} Seek:{\"position\":-1.0} SetSpeed:{\"speed\":1.5} Stop:null",
                string.Join( " ", calls.Select( call => call.Method + ":" + JsonConvert.SerializeObject( call.Data ) ) ) );

            node.OnData( "{\"playing\":true,\"speed\":1.5,\"playLength\":10.5}" );
            // This truncated JSON must be ignored without throwing and without undoing the values
            // set by the previous message.
            node.OnData( "{\"playing\":" );
            Assert.True( player.Playing );
            Assert.Equal( 1.5m, player.Speed );
            Assert.Equal( 10.5m, player.PlayLength );
        }
    }
}
