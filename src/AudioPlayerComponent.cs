/*
 * Drives an HTML audio element in the browser from server code and mirrors its playback state back
 * to the server. Use rebuilds the node on each render with the current key, URL and time-update
 * script, and attaches GetJS and OnData. GetJS emits the browser script once per initialisation;
 * the script creates the Audio object and exposes Play, Seek, Stop and SetSpeed on the container
 * element. The C# methods of the same names reach those handlers through CallMethod. Status
 * changes come back as JSON, which OnData copies into Playing, Speed and PlayLength.
 */
using System;
using Newtonsoft.Json;
using ALBELOR.UI.React;
using ALBELOR.Sys.Net;
using Trace = System.Diagnostics.Trace;

namespace ALBELOR.VoiceRecorder
{
	public class AudioPlayerComponent : IResettableComponent
	{
		bool Initialized;
		string UniqueId;
		object Key;
		object AudioUrl;
		string OnTimeUpdateJS;

		/// <summary>
		/// Clearing Initialized makes the next GetJS call emit the script again. UniqueId is kept,
		/// so log lines keep the same id.
		/// </summary>
		void IResettableComponent.Reset()
		{
			this.Initialized = false;
		}

		public static VNode Use( object key, string audioUrl, Func<AudioPlayerComponent, VNode> render, 
			string onTimeUpdateJS = null )
		{
			return new ComponentNode<AudioPlayerComponent>( state =>
			{
				state.Key = key;
				state.AudioUrl = audioUrl;
				state.OnTimeUpdateJS = onTimeUpdateJS;
				return render( state )
					.WithRunJS( state.GetJS )
					.WithOnData( state.OnData )
					.WithKey( key );
			}, key );
		}

		public const string audioElement = "audioElement";
		const string OnTimeUpdateReplaceMarker = "$ONTIMEUPDATE";

		/// <summary>
		/// Returns null on every call after the first until Reset runs, so the script and its Audio
		/// object are created once per initialisation.
		/// </summary>
		string GetJS()
		{
			if ( this.Initialized )
				return null;

			this.Initialized = true;

			if ( this.UniqueId == null )
				this.UniqueId = Guid.NewGuid().ToString();

			// The handler names come from nameof, so renaming Play, Seek, Stop or SetSpeed also
			// renames the container functions that CallMethod targets. Only changes of length,
			// playing state or speed are sent back; a position change alone just updates the
			// --position CSS variable. A play bar click converts pixels to seconds, so 150 px at
			// 50 px/s seeks to 3 s. Replacing the marker with a null OnTimeUpdateJS removes it.
			return @$"
function(container) {{
    var currentState = {{
        ready: false,
        playing: false,
        position: -1,
        playLength: -1,
        speed: 1
    }};

    var {audioElement};

    function updateStatus() {{
        var state = {{
            position: {audioElement}.currentTime,
            playLength: {audioElement}.duration,
            playing: !{audioElement}.paused,
            speed: {audioElement}.playbackRate
            }}
        if ( currentState.position != state.position )
            container.style.setProperty('--position', state.position);
        if ( currentState.playLength != state.playLength )
            container.style.setProperty('--playlength', state.playLength);

        if (
            currentState.playLength != state.playLength ||
            currentState.playing != state.playing ||
            currentState.speed != state.speed
            )
        {{
            console.log( '{UniqueId} ' + JSON.stringify(currentState) )
            SendCustomDataForElement( container, state, false )
        }}

        Object.assign( currentState, state )
    }}

    container.{nameof( Play )} = val => {{
        if (val !== undefined)
            {audioElement}.currentTime = val.position
        {audioElement}.play()
    }}
    container.{nameof( Seek )} = val => {{
        {audioElement}.currentTime += val.position
    }}
    container.{nameof( Stop )} = val => {{
        {audioElement}.pause()
    }}
    container.{nameof( SetSpeed )} = val => {{
        {audioElement}.playbackRate = val.speed
    }}

    container.OnReferenceLost = () => {{
        console.log( 'audioplayer lost ref {UniqueId}' );
        if ( {audioElement} ) {{
            {audioElement}.pause();
            {audioElement} = null;
        }}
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
            console.log( targetRect + ' ' + barRect + ' relpos:' + relPos + ' pos:' + position + 's px/s:' + pps )
            {audioElement}.currentTime = position
            {audioElement}.play()
        }});
    }}

    //async function playUrl(url) {{
    //    {audioElement}.pause()
    //    {audioElement}.setAttribute('src', url)

    {audioElement} = new Audio( '{this.AudioUrl}' )
    {audioElement}.preservesPitch = true

    {audioElement}.onended = (event) => {{ updateStatus() }}
    {audioElement}.onplaying = (event) => {{ updateStatus() }}
    {audioElement}.ontimeupdate = (event) => {{ updateStatus();
        {AudioPlayerComponent.OnTimeUpdateReplaceMarker}
        }}
    {audioElement}.onloadedmetadata = (event) => {{ updateStatus() }}

    console.log( 'audioplayer created for {UniqueId}' );
}}
".Replace( OnTimeUpdateReplaceMarker, this.OnTimeUpdateJS );
		}

		public bool Playing;
		public decimal PlayLength;

		/// <summary>
		/// Any parse failure is traced and swallowed. Deserialisation finishes before any field is
		/// assigned, so Playing, Speed and PlayLength keep their previous values.
		/// </summary>
		void OnData( string json )
		{
			try
			{
				var js = JsonConvert.DeserializeObject<JSStatus>( json );
				this.Playing = js.playing;
				this.Speed = js.speed;
				this.PlayLength = js.playLength;
			}
			catch ( Exception e )
			{
				Trace.WriteLine( "error in voicerecorder.ondata with json: " + json + " => " + e );
			}
		}

		/// <summary>
		/// Decides from the last status the browser reported, so it can lag behind a state change
		/// that is still in flight.
		/// </summary>
		public void TogglePlaying()
		{
			if ( this.Playing )
				this.Stop();
			else
				this.Play();
		}

		/// <summary>
		/// The browser handler adds position to the current time, so this is a relative seek; for
		/// example, -5 jumps back five seconds.
		/// </summary>
		public void Seek( decimal position )
		{
			this.CallMethod( nameof( this.Seek ), new { position = position } );
		}

		/// <summary>
		/// Without a position, null is passed as data. With a position, the browser sets
		/// currentTime to it before playing.
		/// </summary>
		public void Play( decimal? position = null )
		{
			this.CallMethod( nameof( this.Play ), position != null ? new { position = position.Value } : null );
		}

		public void Stop()
		{
			this.CallMethod( nameof( this.Stop ) );
		}

		public decimal Speed = 1;

		public void SetSpeed( decimal speed )
		{
			this.CallMethod( nameof( this.SetSpeed ), new { speed = speed } );
		}

		void CallMethod( string methodName, object data = null )
		{
			UIContext.Session.CallJS( this.Key, methodName, data );
		}

		class JSStatus
		{
			public bool ready;
			public bool playing;
			public decimal position;
			public decimal playLength;
			public decimal timePosition;
			public decimal speed;
		}

		const string playbarpps = "data-playbarpps";

		/// <summary>
		/// Builds the attribute the script looks for on the play bar. The value is pixels per
		/// second of audio; for example, 50 gives data-playbarpps='50'.
		/// </summary>
		public static string GetPlayBarAttribute( int pixelsPerSecond )
		{
			return $"{playbarpps}='{pixelsPerSecond}'";
		}
	}
}
