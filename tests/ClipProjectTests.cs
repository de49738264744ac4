/*
 * Checks how ClipProject lays out clips on its timeline. A negative start appends a clip, an
 * insert splits the clip it lands in and shifts later clips back, and an overwrite trims whatever
 * the new clip covers. A buffer id can be added only once, and it is announced through
 * OnBufferAdded.
 */
using System.Linq;
using ALBELOR.VoiceRecorder;
using Xunit;

namespace ALBELOR.VoiceRecorder.Tests
{
    public class ClipProjectTests
    {
        /// <summary>
        /// Buffers are numbered from 1, and every clip is appended because its start is -1.
        /// </summary>
        static ClipProject Project( params int[] lengths )
        {
            var project = new ClipProject();
            for ( int i = 0; i < lengths.Length; i++ )
                project.AddClip( new Clip { Buffer = i + 1, Length = lengths[i], Start = -1 } );
            return project;
        }

        /// <summary>
        /// Each clip is written as buffer:offset+length@start.
        /// </summary>
        static string Layout( ClipProject project )
            => string.Join( " ", project.Clips.Select( c => $"{c.Buffer}:{c.Offset}+{c.Length}@{c.Start}" ) );

        [Fact]
        public void NegativeStartAppends()
            => Assert.Equal( "1:0+100@0 2:0+50@100", Layout( Project( 100, 50 ) ) );

        [Fact]
        public void InsertSplitsTheClipItLandsInAndPushesLaterClipsBack()
        {
            var project = Project( 100, 50 );
            project.AddClip( new Clip { Buffer = 3, Length = 20, Start = 30 } );
            // The insert of 20 samples at 30 cuts clip 1 into 0–30 and a 70-sample rest at offset
            // 30, which moves to 50. Clip 2 moves from 100 to 120, and the total becomes 100 + 50
            // + 20 = 170.
            Assert.Equal( "1:0+30@0 3:0+20@30 1:30+70@50 2:0+50@120", Layout( project ) );
            Assert.Equal( 170, project.TotalLength );

            // a piece of a split clip keeps its place in the buffer when split again
            project.AddClip( new Clip { Buffer = 4, Length = 5, Start = 60 } );
            // 60 is 10 samples into the piece that starts at 50, so the later part of that piece
            // starts at buffer offset 30 + 10 = 40.
            Assert.Equal( "1:0+30@0 3:0+20@30 1:30+10@50 4:0+5@60 1:40+60@65 2:0+50@125", Layout( project ) );
        }

        [Fact]
        public void OverwriteRemovesWhatTheNewClipCovers()
        {
            var project = Project( 100, 50 );
            project.AddClip( new Clip { Buffer = 3, Length = 80, Start = 60 }, insert: false );
            // The overwrite covers 60 to 140. Clip 1 keeps 0–60, and clip 2, which ran from 100 to
            // 150, loses its first 40 samples and keeps its last 10 at 140.
            Assert.Equal( "1:0+60@0 3:0+80@60 2:40+10@140", Layout( project ) );
        }

        [Fact]
        public void ABufferIdIsTakenOnceAndAnnounced()
        {
            var project = new ClipProject();
            int announced = 0;
            project.OnBufferAdded = ( id, bytes ) => announced = id;
            project.AddBuffer( 7, new byte[] { 1 } );
            Assert.Equal( 7, announced );
            // Adding the same id again throws, and the bytes added first are kept.
            Assert.Throws<System.ArgumentException>( () => project.AddBuffer( 7, new byte[] { 2 } ) );
            Assert.Equal( new byte[] { 1 }, project.Buffers[7] );
        }
    }
}
