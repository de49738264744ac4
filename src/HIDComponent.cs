/*
 * Bridges HID button devices in the browser to server-side switch objects. GetJS injects the
 * embedded hid.js script once per initialisation, filled in with this instance's id and the known
 * vendor ids. Each device report comes back as JSON to OnData. OnData routes it to a per-device
 * HIDSwitch keyed by vendor and product id, and raises OnSwitchChange when that report changed the
 * switch state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ALBELOR.UI.React;
using Newtonsoft.Json;

namespace ALBELOR.VoiceRecorder
{
    public class HIDComponent : IResettableComponent
    {
        class JSStatus
        {
            public string name;
            public string vendorId; 
            public string productId; 
            public int reportId;
            public byte[] report;
        }

        bool Initialized;
        string UniqueId;
        readonly List<HIDSwitch> Switches = new();

        void IResettableComponent.Reset()
        {
            this.Initialized = false;
        }

        public static VNode Use(object key, Action<HIDSwitch> onSwitchChange, Func<HIDComponent, VNode> render)
        {
            return new ComponentNode<HIDComponent>(state =>
            {
                state.OnSwitchChange = onSwitchChange;
                return render(state)
                    .WithRunJS(state.GetJS)
                    .WithOnData(state.OnData)
                    .WithKey(key);
            }, key);
        }

        static string _HIDJS;
        /// <summary>
        /// Loaded from embedded resources on first use and then shared by all instances.
        /// </summary>
        static string HIDJS => _HIDJS ??= Server.LoadCode( "hid.js" );

        string GetJS()
        {
            if (this.Initialized)
                return null;

            this.Initialized = true;

            if (this.UniqueId == null)
                this.UniqueId = Guid.NewGuid().ToString();

            // The vendor ids are inserted as a comma-separated list of decimal numbers.
            return HIDJS
                .Replace( "$UniqueId$", this.UniqueId )
                .Replace( "$VendorIDs$", string.Join( ',', HIDSwitch.Vendor.IDs.Select( id=>id.ToString() ) ) )
;
        }

        Action<HIDSwitch> OnSwitchChange;

        void OnData( string json )
        {
            try
            {
                var js = JsonConvert.DeserializeObject<JSStatus>( json );
                Trace.WriteLine( json );
                // Vendor and product ids arrive as strings. The int.Parse calls below throw on
                // anything non-numeric, and the catch traces it.
                var id = js.vendorId + "_" + js.productId;
                var sw = this.Switches.FirstOrDefault( sw => sw.ID == id );
                if ( sw == null )
                {
                    sw = new HIDSwitch() { ID = id };
                    this.Switches.Add( sw );
                }

                sw.HIDEvent( int.Parse( js.vendorId ), int.Parse( js.productId ), js.report );

                // HIDEvent has already moved the previous state into Last, so this compares the
                // state before and after this report.
                if ( sw.Current != sw.Last )
                    this.OnSwitchChange?.Invoke( sw );
            }
            catch ( Exception e )
            {
                Trace.WriteLine( $"error in hid.ondata with json: {json} => {e}" );
            }
        }
    }
}
