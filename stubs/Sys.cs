// Stand-in for the framework the components run in: system helpers.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace ALBELOR.Sys
{
    public static class Tools
    {
        public static Thread StartBackgroundThread( string name, Action action )
        {
            var thread = new Thread( () => action() ) { Name = name, IsBackground = true };
            thread.Start();
            return thread;
        }
    }

    public static class IO
    {
        public static Stream GetResourceStream( Assembly assembly, string name )
            => assembly.GetManifestResourceStream( name );

        public static string GetResourceString( Assembly assembly, string name )
        {
            using var stream = GetResourceStream( assembly, name );
            return stream == null ? null : new StreamReader( stream ).ReadToEnd();
        }
    }
}
