/*
 * Checks HIDSwitch and HIDComponent. The raw reports of each known pedal vendor decode to States
 * flags, and a report of another length or from an unknown vendor is rejected. Activated and
 * Deactivated give only the keys that changed between the last two inputs, and the component calls
 * back only when the decoded keys change, ignoring repeated or malformed reports.
 */
using System.Collections.Generic;
using ALBELOR.UI.React;
using ALBELOR.VoiceRecorder;
using Xunit;
using static ALBELOR.VoiceRecorder.HIDSwitch;

namespace ALBELOR.VoiceRecorder.Tests
{
    public class HIDTests
    {
        /// <summary>
        /// Feeds one report with product id 1, asserts that HIDEvent accepted it, and returns the
        /// decoded keys.
        /// </summary>
        static States Decode( int vendor, params byte[] report )
        {
            var sw = new HIDSwitch();
            Assert.True( sw.HIDEvent( vendor, 1, report ) );
            return sw.Current;
        }

        [Fact]
        public void EachVendorsReportLayoutsDecodeToStates()
        {
            Assert.Equal( States.Forward, Decode( Vendor.Rockdata, 0, 0, 0, 0, 2 ) );
            Assert.Equal( States.SwitchMode, Decode( Vendor.Alfadata, 0, 0, 0, 0, 3, 0 ) );
            // A report code that the vendor's layout does not know decodes to no keys.
            Assert.Equal( States.None, Decode( Vendor.Alfadata, 0, 0, 0, 0, 9, 0 ) );
            Assert.Equal( States.Rewind | States.SwitchMode, Decode( Vendor.Philips, 5, 0, 0 ) );
            Assert.Equal( States.PlayPause | States.Record, Decode( Vendor.Philips, 16 | 32 ) );
            Assert.Equal( States.SwitchMode | States.InfoKey, Decode( Vendor.Philips, 128, 0, 0, 0, 0, 0, 0, 0, 2 | 128 ) );
            Assert.Equal( States.Record, Decode( Vendor.Philips, 128, 0, 0, 0, 0, 0, 0, 0, 1 ) );
            Assert.Equal( States.Forward, Decode( Vendor.Infinity, 4, 0 ) );
            // a known vendor's report of another length changes nothing
            Assert.Equal( States.None, Decode( Vendor.Infinity, 4, 0, 0 ) );
            // HIDEvent gives false for vendor id 1, which is not one of the known vendors.
            Assert.False( new HIDSwitch().HIDEvent( 1, 1, new byte[] { 1 } ) );
        }

        [Fact]
        public void ActivatedAndDeactivatedAreTheEdgesOfTheLastReport()
        {
            var sw = new HIDSwitch();
            sw.HIDSwitchInput( States.Rewind );
            Assert.True( sw.Activated( States.Rewind ) );
            sw.HIDSwitchInput( States.Rewind | States.Forward );
            // Rewind is still held from the previous input, so it is not activated again. Only
            // Forward, which is newly pressed, is.
            Assert.False( sw.Activated( States.Rewind ) );
            Assert.True( sw.Activated( States.Forward ) );
            sw.HIDSwitchInput( States.Forward );
            // Rewind was released since the previous input, while Forward stays held.
            Assert.True( sw.Deactivated( States.Rewind ) );
            Assert.False( sw.Deactivated( States.Forward ) );
        }

        [Fact]
        public void ComponentCallsBackOnlyWhenThePressedKeysChange()
        {
            var changes = new List<string>();
            var node = HIDComponent.Use( "pedal-test", sw => changes.Add( sw.ToString() ), state => new VNode() );
            // The setup script carries the known vendor ids as a JSON array.
            Assert.Contains( $"[{string.Join( ',', Vendor.IDs )}]", node.RunJS() );

            // The second [16] and the second [0] repeat the keys already held, so they trigger no
            // callback.
            foreach ( var report in new[] { "[16]", "[16]", "[0]", "[0]" } )
                node.OnData( $"{{\"vendorId\":{Vendor.Philips},\"productId\":3,\"reportId\":0,\"report\":{report}}}" );
            // A vendorId that is not a number is ignored without a callback.
            node.OnData( "{\"vendorId\":\"x\",\"productId\":3,\"report\":[16]}" );

            // Each entry shows the current keys followed by the previous keys in brackets.
            Assert.Equal( new[] { "PlayPause[None]", "None[PlayPause]" }, changes );
        }
    }
}
