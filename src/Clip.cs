/*
 * Keeps an ordered timeline of clips, each one a span of samples taken from a numbered buffer, and
 * edits it by insertion or overwrite. Each edit splits clips at the affected positions and changes
 * the list. CalcPositions then lays the clips end to end again, so Start and End follow from list
 * order and lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALBELOR.VoiceRecorder
{
    /// <summary>
    /// Offset and Length address samples inside the buffer whose id is Buffer. Start and End give
    /// the clip's place on the project timeline.
    /// </summary>
    public class Clip
    {
        public int Buffer, Offset, Length;
        public long Start, End;
    }
    public class ClipProject
    {
        public long SamplePosition=0;
        public int SampleRate;
        public Dictionary<int, byte []> Buffers = new();
        public readonly List<Clip> Clips = new();
        public Action<int,byte[]> OnBufferAdded;

        /// <summary>
        /// Lengths 30 and 70 become Start/End 0-30 and 30-100.
        /// </summary>
        public void CalcPositions()
        {
            int pos=0;
            foreach (var clip in this.Clips)
            {
                clip.Start = pos;
                pos += clip.Length;
                clip.End = pos;
            }
        }

        void Split( long position )
        {
            // Only a clip that strictly contains the position is split. A position on a clip
            // boundary or outside the timeline changes nothing.
            var idx = this.Clips.FindIndex( c => c.Start < position && c.End > position );
            if ( idx < 0 )
                return;
            var clip = this.Clips[idx];
            var offset = (int)( position - clip.Start );
            // The second piece starts offset samples further into the same buffer region, e.g. a
            // 100-sample clip split at 30 leaves lengths 30 and 70.
            this.Clips.Insert(idx + 1, new(){ Start=position, Length=(int)(clip.End-position), End=clip.End,
                Buffer=clip.Buffer, Offset=clip.Offset + offset });
            clip.Length = offset;
            clip.End = position;
        }

        public long TotalLength => this.Clips.Count > 0 ? this.Clips.Last().End : 0;

        /// <summary>
        /// A negative Start appends the clip; Start only picks the spot and is recomputed
        /// afterwards. Overwriting one 100-sample clip with a 20-sample clip at 30 splits it into
        /// 0-30, 30-50 and 50-100, drops 30-50, and inserts the new clip before the clip now
        /// starting at 30. Inserting instead gives 0-30, new 30-50, old 50-120.
        /// </summary>
        public Clip AddClip( Clip clip, bool insert = true )
        {
            var position = clip.Start;
            if ( position < 0 )
                position = this.TotalLength;
            var length = clip.Length;
            if (!insert)
            {
                var end = position + length;
                Split( position );
                Split( end );
                this.Clips.RemoveAll( c=>c.Start < end && c.End > position );
                this.CalcPositions();
            }
            else
            {
                Split(position);
            }
            var index = this.Clips.FindIndex( c => c.Start == position );
            if ( index < 0 )
            {
                this.Clips.Add( clip );
            }
            else
            {
                this.Clips.Insert( index, clip );
            }
            this.CalcPositions();
            return clip;
        }

        public void AddBuffer( int id, byte[] encodedBytes )
        {
            // Dictionary.Add throws on a duplicate id, and the listener is notified only after the
            // buffer has been stored.
            this.Buffers.Add( id, encodedBytes );
            this.OnBufferAdded?.Invoke(id,encodedBytes);
        }
    }

    class JSClip
    {
        /// <summary>
        /// Maps a clip to an anonymous object with lower-case member names.
        /// </summary>
        public static object FromClip( Clip clip )
        {
            return new
            {
                buffer = clip.Buffer,
                offset = clip.Offset,
                length = clip.Length,
                start = clip.Start,
                end = clip.End
            };
        }
    }
}
