/*
 * Serves the recorder's HTTP traffic and its browser script. HandleRequest maps a request's file
 * name without extension to a recorder registered through AddRecorder. POST bodies become recorder
 * buffers, .mp4 requests return a buffer, and .js, .onnx and .wasm files come from embedded
 * resources. GetMainJS assembles voicerecorder.js by expanding include lines and the handler
 * prefix, and MainJSFunc caches the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using ALBELOR.Net;
using ALBELOR.Sys.Net;
using ALBELOR.UI.React;
using ALBELOR.UI.Web;
using Newtonsoft.Json;
using Trace = System.Diagnostics.Trace;

namespace ALBELOR.VoiceRecorder
{
    public class Server
    {
        static WeakRefCache<VoiceRecorderComponent> Recorders = new();

        internal static void AddRecorder( string id, VoiceRecorderComponent recorder )
        {
            Recorders.Add(id, recorder);
        }

        static VoiceRecorderComponent GetRecorder( string id )
        {
            return Recorders.Get(id);
        }

        public static bool HandleRequest( HttpHandlerArgs args )
        {
            var request = args.Request;
            // A request that is not ready yet is reported as not handled.
            if ( !request.Ready )
                return false;
            if ( request.IsWebSocketRequest )
            {
                // WebSocket messages are only traced; nothing from them is stored.
                new WebSocket()
                {
                    OnTextMessage = ( text )=>
                    {
                        Trace.WriteLine( text );
                    },
                    OnBinaryMessage = (binary) =>
                    {
                        Trace.WriteLine($"got audio {binary.Length}");
                    }
                }.Start( request );
                return true;
            }

            var method = request.Method?.ToLower();
            var fileName = request.FileName;

            // The file name without extension is the recorder id, so abc.mp4 selects recorder abc.
            // A missing or non-numeric id query value leaves bufferId at 0.
            var recorderId = Path.GetFileNameWithoutExtension( fileName );

            int.TryParse( request["id"], out var bufferId );
            if ( method == "post" )
            {
                var bin = request.ContentBytes;
                Trace.WriteLine( $"got bytes for dictation: {bin.Length} {request.FileName}" );
                // An unknown recorder is skipped silently, and no response object is set for a
                // POST.
                GetRecorder(recorderId)?.AddBuffer(bufferId, bin);
                return true;
            }
            HttpResponse response = null;
            var ext = Path.GetExtension( fileName ).ToLower();
            if ( ext == ".mp4" )
            {
                var recorder = GetRecorder(recorderId);
                // An unknown recorder ends the request as handled, with no response set.
                if ( recorder == null )
                    return true;
                response = new( recorder.GetBuffer( bufferId ) );
            }
            else if ( ext == ".js" || ext == ".onnx" || ext == ".wasm" )
            {
                response = new HttpResponse
                {
                    ResultStream = Sys.IO.GetResourceStream( typeof(Server).Assembly, fileName )
                };
            }
            // Any other extension leaves response null, yet the request still counts as handled.
            if ( response != null )
            {
                response.ContentType = MimeTypeMapper.GetMimeType( fileName );
                if ( ext == ".wasm" )
                {
                    // you can't understand how wasm mime type is really finicky about this and browser won't load the file while telling jacks about it
                    response.ContentType = "application/wasm";
                }
                if ( ext == ".onnx" || ext == ".wasm" )
                {
		            // A max-age of 604800 seconds lets browsers reuse model and wasm files for
		            // seven days.
		            response.AddHeader("Cache-control: public, max-age=604800");
                    Trace.WriteLine("deliver " + fileName);
                }
            }
            args.Response = response;
            return true;
        }

        internal static string GetMainJS()
        {
            // Line endings are normalised before splitting, so each include marker sits in its own
            // line element.
            var scriptLines = LoadCode( "voicerecorder.js" )
                .Replace("\r\n","\n")
                .Split( '\n' ).Select( ReplaceInclude );
            var str = new StringBuilder();
            // The prefix is replaced after joining, so it is expanded inside included code too.
            // Include markers inside included code are not expanded.
            str.AppendJoin( '\n', scriptLines )
            .Replace( "$PREFIX$", HandlerPrefix );
            return str.ToString();
        }

        private static string ReplaceInclude(string line)
        {
            // The whole line is replaced by the named resource; for example, '  // #include
            // util.js' loads util.js.
            var index = line.IndexOf("// #include ");
            if (index < 0)
                return line;
            return LoadCode(line.Substring("// #include ".Length + index).Trim());
        }

        public static string HandlerPrefix = "/voicerecorder/";

        static JSFunc _MainJSFunc;
        /// <summary>
        /// Built on first access, so later changes to HandlerPrefix do not reach the cached
        /// function.
        /// </summary>
        public static JSFunc MainJSFunc => _MainJSFunc ??= new(GetMainJS());

        public static string LoadCode( string name )
        {
            var code = Sys.IO.GetResourceString( typeof(Server).Assembly, name );
            // A missing resource throws instead of producing an empty script.
            return code ?? throw new Exception("missing embedded resource for " + name);
        }
    }
}
