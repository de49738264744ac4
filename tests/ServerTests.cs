/*
 * Integration tests that start a WebServer on a free loopback port, route Server.HandlerPrefix to
 * Server.HandleRequest and drive it with real HTTP and WebSocket clients. xUnit builds a new
 * instance for each test, so every test gets its own server and port, and Dispose shuts that
 * server down afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ALBELOR.Net;
using ALBELOR.UI.React;
using ALBELOR.VoiceRecorder;
using Xunit;

namespace ALBELOR.VoiceRecorder.Tests
{
    public class ServerTests : IDisposable
    {
        readonly WebServer Web;
        readonly string Url;
        readonly HttpClient Client = new();

        public ServerTests()
        {
            // Binding to port 0 lets the OS choose a free port; the listener is stopped so that
            // WebServer can bind the same number.
            var free = new TcpListener( IPAddress.Loopback, 0 );
            free.Start();
            var port = ( (IPEndPoint)free.LocalEndpoint ).Port;
            free.Stop();
            Web = new WebServer( port );
            Web.Handle( Server.HandlerPrefix, Server.HandleRequest );
            Web.Start();
            // Url ends with the handler prefix, so tests add file names such as "hid.js" straight
            // onto it.
            Url = $"http://localhost:{port}{Server.HandlerPrefix}";
        }

        public void Dispose() => Web.Dispose();

        [Fact]
        public void PostedSamplesOfARenderedRecorderComeBackAsAACInMP4()
        {
            var node = VoiceRecorderComponent.Use( new ClipProject(), state => new VNode() );
            // The recorder uid is the first single-quoted argument of "new VoiceRecorder(" in the
            // generated script, and it becomes the file name in the request URLs.
            var uid = Regex.Match( node.RunJS(), "new VoiceRecorder\\(\\s*'([^']+)'" ).Groups[1].Value;
            node.OnData( RecorderTests.Status( 0, 1, 8000, 16000 ) );

            // The POST and the following GET use the same uid and id, so the GET fetches what the
            // POST uploaded.
            Assert.Equal( HttpStatusCode.OK, Client.PostAsync( $"{Url}{uid}.mp4?id=1", new ByteArrayContent( AudioTests.Sine( 8000, 16000 ) ) ).Result.StatusCode );
            var response = Client.GetAsync( $"{Url}{uid}.mp4?id=1" ).Result;

            Assert.Equal( "video/mp4", response.Content.Headers.ContentType.MediaType );
            Assert.Contains( "codec_name=aac\nsample_rate=16000", AudioTests.Probe( response.Content.ReadAsByteArrayAsync().Result ) );
        }

        [Fact]
        public void APostForAnUnknownRecorderIsTakenAndDropped()
        {
            Assert.Equal( HttpStatusCode.OK, Client.PostAsync( $"{Url}nobody.mp4?id=1", new ByteArrayContent( new byte[8] ) ).Result.StatusCode );
            // An unknown uid still gets OK on POST, and a GET for it returns an empty body.
            Assert.Empty( Client.GetByteArrayAsync( $"{Url}nobody.mp4?id=1" ).Result );
        }

        [Fact]
        public void ScriptsComeFromEmbeddedResourcesWithTheirMimeType()
        {
            var response = Client.GetAsync( Url + "hid.js" ).Result;
            Assert.Equal( "text/javascript", response.Content.Headers.ContentType.MediaType );
            Assert.Contains( "navigator.hid", response.Content.ReadAsStringAsync().Result );
            Assert.Equal( HttpStatusCode.NotFound, Client.GetAsync( Url + "missing.js" ).Result.StatusCode );
        }

        [Fact]
        public void WebSocketMessagesAreTraced()
        {
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener( trace );
            // Trace.Listeners is global, so the listener is removed after the socket closes and
            // flushed before the text is read.
            Trace.Listeners.Add( listener );
            using var socket = new ClientWebSocket();
            socket.ConnectAsync( new Uri( Url.Replace( "http", "ws" ) + "socket" ), CancellationToken.None ).Wait();
            socket.SendAsync( Encoding.UTF8.GetBytes( "hello" ), WebSocketMessageType.Text, true, CancellationToken.None ).Wait();
            socket.SendAsync( new byte[3], WebSocketMessageType.Binary, true, CancellationToken.None ).Wait();
            socket.CloseAsync( WebSocketCloseStatus.NormalClosure, null, CancellationToken.None ).Wait();
            Trace.Listeners.Remove( listener );
            listener.Flush();

            Assert.Contains( "hello", trace.ToString() );
            // The three-byte binary frame shows up in the trace by its length, as "got audio 3".
            Assert.Contains( "got audio 3", trace.ToString() );
        }
    }
}
