// Stand-in for the framework the components run in: the host's web server, its requests and responses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Trace = System.Diagnostics.Trace;

namespace ALBELOR.Net
{
    public class HttpHandlerArgs
    {
        public HttpRequest Request;
        public HttpResponse Response;
    }

    public class HttpRequest
    {
        public readonly HttpListenerContext Context;
        public readonly bool Ready;
        public readonly byte[] ContentBytes;

        public HttpRequest( HttpListenerContext context )
        {
            Context = context;
            if ( !IsWebSocketRequest )
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo( body );
                ContentBytes = body.ToArray();
            }
            Ready = true;
        }

        public bool IsWebSocketRequest => Context.Request.IsWebSocketRequest;
        public string Method => Context.Request.HttpMethod;
        public string RootPath => Context.Request.Url.AbsolutePath;
        public string FileName => Uri.UnescapeDataString( RootPath.Split( '/' ).Last() );
        public string this[string name] => Context.Request.QueryString[name];
    }

    public class HttpResponse
    {
        public byte[] Bytes;
        public Stream ResultStream;
        public string ContentType;
        public readonly List<string> Headers = new();

        public HttpResponse( byte[] bytes = null )
        {
            Bytes = bytes;
        }

        public void AddHeader( string header ) => Headers.Add( header );
    }

    /// <summary>
    /// The host's web server on localhost: each request goes to the handlers whose path prefix it
    /// starts with, longest prefix first, until one takes it.
    /// </summary>
    public class WebServer : IDisposable
    {
        readonly HttpListener Listener = new();
        readonly List<(string Prefix, Func<HttpHandlerArgs, bool> Handler)> Handlers = new();

        public WebServer( int port )
        {
            Listener.Prefixes.Add( $"http://localhost:{port}/" );
        }

        public void Handle( string prefix, Func<HttpHandlerArgs, bool> handler )
        {
            Handlers.Add( (prefix, handler) );
            Handlers.Sort( ( a, b ) => b.Prefix.Length - a.Prefix.Length );
        }

        public void Start()
        {
            Listener.Start();
            Task.Run( async () =>
            {
                while ( Listener.IsListening )
                {
                    var context = await Listener.GetContextAsync();
                    _ = Task.Run( () => Serve( context ) );
                }
            } );
        }

        void Serve( HttpListenerContext context )
        {
            var response = context.Response;
            try
            {
                var args = new HttpHandlerArgs { Request = new HttpRequest( context ) };
                var path = context.Request.Url.AbsolutePath;
                var taken = Handlers.Any( h => path.StartsWith( h.Prefix ) && h.Handler( args ) );
                if ( taken && args.Request.IsWebSocketRequest )
                    return;
                var result = args.Response;
                // Taken with no response is an empty answer; a response without a body is not found.
                if ( !taken || result != null && result.Bytes == null && result.ResultStream == null )
                    response.StatusCode = 404;
                else if ( result != null )
                {
                    response.ContentType = result.ContentType;
                    foreach ( var header in result.Headers )
                    {
                        var colon = header.IndexOf( ':' );
                        response.AddHeader( header[..colon].Trim(), header[( colon + 1 )..].Trim() );
                    }
                    using var body = result.ResultStream ?? new MemoryStream( result.Bytes );
                    response.ContentLength64 = body.Length;
                    body.CopyTo( response.OutputStream );
                }
            }
            catch ( Exception e )
            {
                Trace.WriteLine( $"error serving {context.Request.Url}: {e}" );
                response.StatusCode = 500;
            }
            response.Close();
        }

        public void Dispose() => Listener.Close();
    }
}

namespace ALBELOR.Sys.Net
{
    using Microsoft.AspNetCore.StaticFiles;

    public static class MimeTypeMapper
    {
        static readonly FileExtensionContentTypeProvider Provider = new();

        public static string GetMimeType( string fileName )
            => Provider.TryGetContentType( fileName, out var type ) ? type : "application/octet-stream";
    }
}

namespace ALBELOR.UI.Web
{
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using ALBELOR.Net;

    /// <summary>
    /// Accepts the request's websocket and hands on each whole message until the socket closes.
    /// </summary>
    public class WebSocket
    {
        public Action<string> OnTextMessage;
        public Action<byte[]> OnBinaryMessage;

        public void Start( HttpRequest request )
        {
            var socket = request.Context.AcceptWebSocketAsync( null ).Result.WebSocket;
            var buffer = new byte[65536];
            var message = new MemoryStream();
            while ( socket.State == WebSocketState.Open )
            {
                var result = socket.ReceiveAsync( buffer, CancellationToken.None ).Result;
                if ( result.MessageType == WebSocketMessageType.Close )
                {
                    socket.CloseAsync( WebSocketCloseStatus.NormalClosure, null, CancellationToken.None ).Wait();
                    break;
                }
                message.Write( buffer, 0, result.Count );
                if ( !result.EndOfMessage )
                    continue;
                var bytes = message.ToArray();
                message.SetLength( 0 );
                if ( result.MessageType == WebSocketMessageType.Text )
                    OnTextMessage?.Invoke( Encoding.UTF8.GetString( bytes ) );
                else
                    OnBinaryMessage?.Invoke( bytes );
            }
        }
    }
}
