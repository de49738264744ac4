// Stand-in for the framework the components run in: nodes of markup with their scripts, component
// states kept per key, and the calls queued for the page.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ALBELOR.UI.React
{
    public interface IResettableComponent
    {
        void Reset();
    }

    /// <summary>
    /// A script that the page registers once, however many nodes ask for it.
    /// </summary>
    public class JSFunc
    {
        public readonly string Code;

        public JSFunc( string code )
        {
            Code = code;
        }
    }

    /// <summary>
    /// A piece of markup; the host reads back its key, the script it registers, the setup script it
    /// runs with the node's element and the handler for the data that element sends.
    /// </summary>
    public class VNode
    {
        public string Html;
        public object Key;
        public JSFunc RegisterJS;
        public Func<string> RunJS;
        public Action<string> OnData;

        public VNode( string html = "" )
        {
            Html = html;
        }

        public VNode WithRunJS( Func<string> runJS )
        {
            RunJS = runJS;
            return this;
        }

        public VNode WithOnData( Action<string> onData )
        {
            OnData = onData;
            return this;
        }

        public VNode WithKey( object key )
        {
            Key = key;
            return this;
        }

        public VNode WithRegisterJS( JSFunc func )
        {
            RegisterJS = func;
            return this;
        }
    }

    /// <summary>
    /// Keeps one T per key across renders and is the node that the render function makes of it.
    /// </summary>
    public class ComponentNode<T> : VNode where T : new()
    {
        public ComponentNode( Func<T, VNode> render, object key )
        {
            var node = render( (T)UIContext.Session.States.GetOrAdd( (typeof(T), key), _ => new T() ) );
            Html = node.Html;
            Key = node.Key;
            RegisterJS = node.RegisterJS;
            RunJS = node.RunJS;
            OnData = node.OnData;
        }
    }

    public static class UIContext
    {
        public static readonly Session Session = new();
    }

    public class Session
    {
        internal readonly ConcurrentDictionary<(Type, object), object> States = new();
        readonly List<(object Key, string Method, object Data)> Calls = new();

        /// <summary>
        /// Queues the call for the page's element of the node with that key.
        /// </summary>
        public void CallJS( object key, string method, object data = null )
        {
            lock ( Calls )
                Calls.Add( (key, method, data) );
        }

        public (object Key, string Method, object Data)[] TakeCalls()
        {
            lock ( Calls )
            {
                var calls = Calls.ToArray();
                Calls.Clear();
                return calls;
            }
        }

        public void ResetComponents()
        {
            foreach ( var state in States.Values.OfType<IResettableComponent>() )
                state.Reset();
        }
    }
}
