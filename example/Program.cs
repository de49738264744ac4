// The example app: a page with the recorder, a player of its first buffer and a foot pedal, at
// http://localhost:<port>/ (the first argument, 5000 by default), and typed commands for them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ALBELOR.Net;
using ALBELOR.UI.React;
using ALBELOR.VoiceRecorder;
using Newtonsoft.Json.Linq;

// The port is parsed with int.Parse, so a first argument that is not a whole number ends the
// program with an exception before anything is served.
var port = args.Length > 0 ? int.Parse( args[0] ) : 5000;
// The web server writes its request errors with Trace.WriteLine, so this listener prints them on
// the console.
Trace.Listeners.Add( new ConsoleTraceListener() );

var project = new ClipProject();
// Both stay null until their render callbacks run while the page is built, which is why every
// console command below goes through ?. or a null check.
VoiceRecorderComponent recorder = null;
AudioPlayerComponent player = null;
// The v command steps through this list in order and wraps around, so 1 goes to 1.5, 2 goes to
// 0.75, and 0.75 goes back to 1.
decimal[] speeds = { 1, 1.5m, 2, 0.75m };

// A play bar at 50 px per second: its inner bar follows the component's --position.
string PlayBar( string attribute )
    => $"<div {attribute} style='height:16px;width:calc(var(--playlength, 0) * 50px + 2px);background:#ddd'>"
    + "<div style='height:100%;width:calc(var(--position, 0) * 50px);background:#48f'></div></div>";

// The page runs App to build its nodes, so what it returns depends on the project as it stands at
// that moment.
IEnumerable<VNode> App()
{
    yield return VoiceRecorderComponent.Use( project, state =>
    {
        recorder = state;
        return new VNode( "<h3>Recorder</h3><div style='height:6px;width:calc(var(--speechpercent, 0) * 2px);background:#4a4'></div>"
            + PlayBar( VoiceRecorderComponent.GetPlayBarAttribute( 50 ) ) );
    } );

    // The player node is added only when the project already holds at least one buffer when App
    // runs.
    if ( project.Buffers.Count > 0 )
    {
        // The recorder's JS state for position 0 is serialised to JSON, and the url of its first
        // buffer is read from it and prefixed with the handler path. recorder is dereferenced
        // here, so it must already have been set by the recorder's render callback above.
        var url = Server.HandlerPrefix + JObject.FromObject( recorder.GetJSState( 0, project.Clips, project.Buffers.Keys ) )["buffers"][0]["url"];
        yield return AudioPlayerComponent.Use( "player", url, state =>
        {
            player = state;
            return new VNode( "<h3>Player</h3><span>0</span> s" + PlayBar( AudioPlayerComponent.GetPlayBarAttribute( 50 ) ) );
        }, "container.querySelector('span').textContent = audioElement.currentTime.toFixed(1);" );
    }

    yield return HIDComponent.Use( "pedal", pedal =>
    {
        // Each key acts once, when it goes down: holding a pedal key does not repeat the action.
        if ( pedal.Activated( HIDSwitch.States.Record ) )
            recorder.ToggleRecording();
        if ( pedal.Activated( HIDSwitch.States.PlayPause ) )
            recorder.TogglePlaying();
        if ( pedal.Activated( HIDSwitch.States.Rewind ) )
            recorder.Seek( -3 );
        if ( pedal.Activated( HIDSwitch.States.Forward ) )
            recorder.Seek( 3 );
    }, state => new VNode( "<h3>Foot pedal</h3><button>Connect a foot pedal</button>" ) );
}

using var server = new WebServer( port );
// Requests under the handler prefix go to Server. Every other path, including the page's own /ui/
// requests, is handled by the page registered at "/".
server.Handle( Server.HandlerPrefix, Server.HandleRequest );
server.Handle( "/", new Page( "Dictation", App ).HandleRequest );
server.Start();
Console.WriteLine( $"open http://localhost:{port}/ and type a command and Enter:" );
Console.WriteLine( "r record/stop, p play/stop, s stop, b back 3 s, f forward 3 s, a player play/stop, v player speed" );

// ReadLine gives null once standard input is closed, and that ends the loop.
while ( Console.ReadLine() is string line )
{
    // Input is trimmed first, so surrounding spaces do not matter. Lines that match no command are
    // ignored.
    switch ( line.Trim() )
    {
        case "r": recorder?.ToggleRecording(); break;
        case "p": recorder?.TogglePlaying(); break;
        case "s": recorder?.Stop(); break;
        case "b": recorder?.Seek( -3 ); break;
        case "f": recorder?.Seek( 3 ); break;
        case "a": player?.TogglePlaying(); break;
        case "v":
            if ( player != null )
                player.SetSpeed( speeds[( Array.IndexOf( speeds, player.Speed ) + 1 ) % speeds.Length] );
            break;
    }
}
// Without a console the page is served until the process is stopped.
Thread.Sleep( Timeout.Infinite );
