/*
 * Connects a server-side clip project to a voice recorder running in the browser. Use builds a
 * node keyed by the project that registers the shared script, runs GetJS to emit a client
 * function, and sends client status JSON to OnData. The emitted script reports state changes back,
 * exposes record, play, seek, stop and uploadState on the container, and lets a play bar seek by
 * click. Server-to-client commands go through CallMethod. When OnData receives a finished clip, it
 * adds the clip to the project and uploads the new state to the client.
 */
using ALBELOR.UI.React;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ALBELOR.VoiceRecorder
{
    public class VoiceRecorderComponent : IResettableComponent
    {
        /// <summary>
        /// Stops GetJS from emitting the script again until Reset clears this flag.
        /// </summary>
        bool Initialized;

        /// <summary>
        /// After a reset, the next GetJS emits the script again but keeps the existing UniqueId, so
        /// the recorder is not registered a second time.
        /// </summary>
        void IResettableComponent.Reset()
        {
            Initialized = false;
        }
        
        static readonly JSFunc JSCode;
        static readonly JsonSerializerSettings OptionsSerializeOptions;

        /// <summary>
        /// Created lazily in GetJS and registered with Server. It appears in the script's recorder
        /// id, its log lines and the buffer URLs.
        /// </summary>
        private string UniqueId;

        static readonly JavaScriptDateTimeConverter JSDateTimeConverter = new JavaScriptDateTimeConverter();

        public bool AutoRecord = false;
        /// <summary>
        /// Passed to Project.AddClip with every clip the client reports.
        /// </summary>
        public bool InsertMode = true;
        public ClipProject Project = new ClipProject();
        public bool Playing;
        public bool Recording;
        public decimal PlayLength;
        
        /// <summary>
        /// Shared by the selector in the emitted script and by GetPlayBarAttribute, so the
        /// attribute written on the page and the one searched for always match.
        /// </summary>
        const string playbarpps = "data-playbarpps";

        static VoiceRecorderComponent()
        {
            OptionsSerializeOptions = new JsonSerializerSettings
            {
                DefaultValueHandling = DefaultValueHandling.Ignore
            };

            JSCode = new JSFunc( Server.GetMainJS() );
        }

        /// <summary>
        /// Builds the payload that the client's uploadState receives. Buffers stay null when
        /// omitted, and each buffer id becomes a URL such as "&lt;UniqueId&gt;.mp4?id=3".
        /// </summary>
        public object GetJSState( long position, IEnumerable<Clip> clips, IEnumerable<int> buffers = null )
            => new
            {
                position,
                clips = clips.Select( JSClip.FromClip ).ToArray(),
                buffers = buffers?.Select( id => new { id, url = $"{UniqueId}.mp4?id={id}" } ).ToArray()
            };

        /// <summary>
        /// Returns null once initialized. In the emitted script, onStatus always updates the CSS
        /// variables but forwards the state only when ready, playing, recording, playLength or clip
        /// has changed. It clears clip after sending so the same clip is not reported twice. A play
        /// bar click turns the pixel offset into seconds: 150 px at 100 px per second plays from
        /// 1.5.
        /// </summary>
        private string GetJS()
        {
            if ( Initialized )
                return null;

            Initialized = true;

            if ( UniqueId == null )
            {
                UniqueId = Guid.NewGuid().ToString();
                Server.AddRecorder( UniqueId, this );
            }

            return
$@"
function(container) {{
    var currentState = {{
        ready: false,
        playing: false,
        recording: false,
        position: -1,
        playLength: -1,
        speechPercent: -1,
        recordLength: -1
    }};

    function onStatus( state ) {{
        if ( currentState.speechPercent != state.speechPercent )
            container.style.setProperty('--speechpercent', state.speechPercent);
        if ( currentState.position != state.position )
            container.style.setProperty('--position', state.position);
        if ( currentState.playLength != state.playLength )
            container.style.setProperty('--playlength', state.playLength);
        if ( currentState.recordLength != state.recordLength )
            container.style.setProperty('--recordlength', Math.max(0,state.recordLength));

        if (
            currentState.ready != state.ready ||
            currentState.playing != state.playing ||
            currentState.recording != state.recording ||
            currentState.playLength != state.playLength ||
            currentState.clip != state.clip
            )
        {{
            console.log( '{UniqueId} ' + JSON.stringify(currentState) )
            SendCustomDataForElement( container, state, false )
            state.clip = null
        }}

        Object.assign( currentState, state )
    }}

    function onRecorderReady() {{
        // can only call uploadstate once the recorder has successfully initialized
        {(Project != null ? ("vr.uploadState(" + SerializeDataToJS( GetJSState( Project.SamplePosition, Project.Clips, Project.Buffers.Keys) ) + ");") : null)}
        {( AutoRecord ? "vr.record( true );" : null)}
    }}

    var vr = new VoiceRecorder(
        '{UniqueId}',
        {{
            onStatus,
            onRecorderReady
        }}
    );

    container.{nameof( Record )} = val => vr.record( val );
    container.{nameof( Play )} = val => vr.play( val );
    container.{nameof( Seek )} = val => vr.seek( val );
    container.{nameof( Stop )} = val => vr.stop( val );
    container.{nameof( UploadState )} = val => vr.uploadState( val );

    container.OnReferenceLost = () => {{
        console.log( 'voicerecorder lost ref {UniqueId}' );
        vr.destroy();
    }};

    var playBar = container.querySelector( '[{playbarpps}]' )
    if ( playBar )
    {{
        var pps = parseInt( playBar.getAttribute( '{playbarpps}' ) )
        playBar.addEventListener('click', (event) => {{
            // innermost element that has been clicked
            var targetRect = GetRectangle( event.target )
            var barRect = GetRectangle( playBar )
            var relPos = targetRect.X - barRect.X + event.offsetX
            var position = relPos / pps
            // console.log( targetRect + ' ' + barRect + ' relpos:' + relPos + ' pos:' + position + 's px/s:' + pps )
            vr.play( {{ position }} )
        }});
    }}

    console.log( 'voicerecorder created for {UniqueId}' );
}}
";
        }

        /// <summary>
        /// Null data gives an empty string rather than the JSON literal null. Dates are written
        /// with the JavaScript date converter.
        /// </summary>
        private static string SerializeDataToJS( object data )
            => data == null ? string.Empty : JsonConvert.SerializeObject( data, JSDateTimeConverter );

        public void Seek( decimal position )
            => CallMethod( nameof( Seek ), new { position } );

        /// <summary>
        /// A null position sends a null payload, not an object whose position is null.
        /// </summary>
        public void Play( decimal? position = null )
            => CallMethod( nameof( Play ), position == null ? null : new { position } );

        public void Stop()
            => CallMethod( nameof( Stop ) );

        public void Record()
            => CallMethod( nameof( Record ) );

        public void UploadState( long samplePosition, IEnumerable<Clip> clips )
            => CallMethod( nameof( UploadState ), GetJSState( samplePosition, clips ) );

        /// <summary>
        /// Every call is addressed by Project, the same object Use keys the node with.
        /// </summary>
        private void CallMethod( string methodName, object data = null )
            => UIContext.Session.CallJS( Project, methodName, data );

        /// <summary>
        /// Project is reassigned on every render, before GetJS or OnData read it.
        /// </summary>
        public static VNode Use( ClipProject project, Func<VoiceRecorderComponent, VNode> render )
            => new ComponentNode<VoiceRecorderComponent>( state =>
            {
                state.Project = project;
                return render( state )
                    .WithRegisterJS( Server.MainJSFunc )
                    .WithRunJS( state.GetJS )
                    .WithOnData( state.OnData )
                    .WithKey(project);
            }, project );

        private void OnData( string json )
        {
            try
            {
                // Malformed JSON throws here and ends up in the catch below.
                var data = JsonConvert.DeserializeObject<JSStatus>( json );

                Project.SamplePosition = data.samplePosition;
                Playing = data.playing;
                Recording = data.recording;
                PlayLength = data.playLength;

                // A status carries a clip only when the client has just finished recording one.
                if ( data.clip != null )
                {
                    int sampleRate = data.clip.sampleRate;
                    // The first clip sets the project sample rate. Any later clip with a different
                    // rate throws, so it is never added.
                    if ( Project.Clips.Count == 0 )
                    {
                        Project.SampleRate = sampleRate;
                    }
                    else if ( Project.SampleRate != sampleRate )
                        throw new Exception( $"project samplerate {Project.SampleRate} does not match clip samplerate {sampleRate}" );

                    // The clip starts at the sample position reported with the status. InsertMode
                    // decides how AddClip places it.
                    var clip = Project.AddClip( new Clip
                    {
                        Buffer = data.clip.buffer,
                        Length = data.clip.length,
                        Start = data.samplePosition
                    }, InsertMode );

                    // Converts total samples to seconds, for example 72000 samples at 48000 Hz
                    // gives a play length of 1.5.
                    PlayLength = (decimal)Project.TotalLength / sampleRate;
                    // Moves the position to the clip's end so the next recording follows it.
                    Project.SamplePosition = clip.End;

                    // Sends the updated clip list back so the client's timeline matches the
                    // project.
                    UploadState( Project.SamplePosition, Project.Clips );
                }
            }
            catch ( Exception ex )
            {
                // Errors are only logged. Fields assigned before the failure, such as Playing and
                // Recording, keep their new values.
                Trace.WriteLine( $"error in voicerecorder.ondata with json: {json} => {ex}" );
            }
        }

        public void TogglePlaying()
        {
            // Decides from the last status OnData received, not from the client's live state.
            if ( Playing )
                Stop();
            else
                Play();
        }

        public void ToggleRecording()
        {
            Trace.WriteLine( $"toggle recording {Recording} {Playing}" );
            if ( Recording )
                Stop();
            else
                Record();
        }

        // playbar elements need data-playbarpps="<playbar px per soundsecond>"
        public static string GetPlayBarAttribute( int pixelsPerSecond )
            => $"{playbarpps}='{pixelsPerSecond}'";

        /// <summary>
        /// Looks up the bytes by the same id that appears in the buffer URLs.
        /// </summary>
        public byte[] GetBuffer( int buffer )
            => Project.Buffers[buffer];

        /// <summary>
        /// Compresses the bytes with the project's sample rate at the moment of the call.
        /// </summary>
        public void AddBuffer( int id, byte[] bytes )
            => Project.AddBuffer( id, AudioHelper.CompressAAC( bytes, Project.SampleRate ) );
            
        /// <summary>
        /// Field names match the client's lowercase JSON properties.
        /// </summary>
        class JSClipInfo
        {
            public string uid;
            public int buffer;
            public long start;
            public int length;
            public int sampleRate;
        }

        /// <summary>
        /// The shape of the status JSON from the client that OnData deserializes.
        /// </summary>
        class JSStatus
        {
            public bool ready;
            public bool recording;
            public bool playing;
            public decimal position;
            public decimal playLength;
            public long samplePosition;
            public JSClipInfo clip;
        }
    }
}
