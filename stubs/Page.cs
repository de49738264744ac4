// Stand-in for the framework the components run in: the page that shows an app's nodes in a
// browser and carries data and calls between them and the server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ALBELOR.Net;
using Newtonsoft.Json;

namespace ALBELOR.UI.React
{
    /// <summary>
    /// Serves the page at "/", built anew from the app's nodes on each load; the page posts its
    /// elements' data to "/ui/data" and polls "/ui/calls" for the calls queued for them.
    /// </summary>
    public class Page
    {
        const string PageScript = @"<script>
function SendCustomDataForElement(element, data, flag) {
    fetch('/ui/data?node=' + element.id, { method: 'POST', body: JSON.stringify(data) });
}
function GetRectangle(element) {
    var r = element.getBoundingClientRect();
    return { X: r.left, Y: r.top, Width: r.width, Height: r.height };
}
async function poll() {
    for (;;) {
        try {
            for (var call of await (await fetch('/ui/calls')).json())
                document.getElementById(call.node)[call.method](call.data);
        } catch (e) { console.log(e); }
        await new Promise(resolve => setTimeout(resolve, 200));
    }
}
</script>";

        readonly string Title;
        readonly Func<IEnumerable<VNode>> App;
        VNode[] Nodes = Array.Empty<VNode>();

        public Page( string title, Func<IEnumerable<VNode>> app )
        {
            Title = title;
            App = app;
        }

        public bool HandleRequest( HttpHandlerArgs args )
        {
            var request = args.Request;
            switch ( request.RootPath )
            {
                case "/":
                    args.Response = new( Encoding.UTF8.GetBytes( Load() ) ) { ContentType = "text/html; charset=utf-8" };
                    return true;
                case "/ui/data":
                    Nodes.ElementAtOrDefault( int.Parse( request["node"].Substring( 1 ) ) )?.OnData?.Invoke( Encoding.UTF8.GetString( request.ContentBytes ) );
                    return true;
                case "/ui/calls":
                    var calls = UIContext.Session.TakeCalls()
                        .Select( call => new { node = "n" + Array.FindIndex( Nodes, n => Equals( n.Key, call.Key ) ), method = call.Method, data = call.Data } )
                        .Where( call => call.node != "n-1" );
                    var json = JsonConvert.SerializeObject( calls, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore } );
                    args.Response = new( Encoding.UTF8.GetBytes( json ) ) { ContentType = "application/json" };
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Resets the components first, so that each emits its setup script again.
        /// </summary>
        string Load()
        {
            lock ( this )
            {
                UIContext.Session.ResetComponents();
                Nodes = App().ToArray();
                var html = new StringBuilder( $"<!DOCTYPE html>\n<html><head><meta charset='utf-8'><title>{Title}</title>{PageScript}</head><body>\n" );
                for ( int i = 0; i < Nodes.Length; i++ )
                    html.Append( $"<div id='n{i}'>{Nodes[i].Html}</div>\n" );
                foreach ( var func in Nodes.Select( n => n.RegisterJS ).Where( f => f != null ).Distinct() )
                    html.Append( $"<script>{func.Code}</script>\n" );
                for ( int i = 0; i < Nodes.Length; i++ )
                {
                    var js = Nodes[i].RunJS?.Invoke();
                    if ( js != null )
                        html.Append( $"<script>({js})(document.getElementById('n{i}'));</script>\n" );
                }
                return html.Append( "<script>poll();</script></body></html>" ).ToString();
            }
        }
    }
}
