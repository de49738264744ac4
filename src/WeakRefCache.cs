/*
 * Keeps entries by string id through weak references, so a live entry can still be found while the
 * garbage collector remains free to reclaim it. Every dictionary access takes one lock. Each
 * instance starts a background loop that removes entries whose targets are gone, then sleeps for
 * the timeout, 60 minutes by default.
 */
using ALBELOR.Sys;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ALBELOR.VoiceRecorder
{
    public class WeakRefCache<T> where T : class
    {
        readonly object LockObject = new object();
        readonly Dictionary<string, WeakReference<T>> Dict = new();
        TimeSpan CacheTimeOut = TimeSpan.FromMinutes(60);

        public WeakRefCache( TimeSpan cacheTimeout = default )
        {
            // A zero or omitted timeout keeps the 60-minute default.
            if ( cacheTimeout != default )
                CacheTimeOut = cacheTimeout;

            Tools.StartBackgroundThread( $"{typeof(WeakRefCache<T>).Name} cleanup", Cleanup );
        }

        public void Add( string id, T entry )
        {
            lock ( LockObject )
                Dict[id] = new( entry );
        }

        public T Get( string id )
        {
            // Returns null for an unknown id and for a collected target alike.
            lock ( LockObject )
                return Dict.TryGetValue( id, out var weak ) && weak.TryGetTarget( out var target ) ? target : null;
        }

        private void Cleanup()
        {
            while ( true )
            {
                lock ( LockObject )
                {
                    foreach ( var pair in Dict.Where( r => !r.Value.TryGetTarget( out _ ) ).ToArray() )
                        Dict.Remove( pair.Key );
                }

                Thread.Sleep( CacheTimeOut );
            }
        }
    }
}
