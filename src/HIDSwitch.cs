/*
 * Turns raw HID reports from several vendors' button devices into a set of button flags, keeping
 * the previous and current sets for edge detection. HIDEvent picks a decoding by vendor and report
 * length. Each decoder builds a States value and passes it to HIDSwitchInput. HIDSwitchInput
 * stores it through the State setter, which shifts the old value into Last, and then notifies
 * HandleHIDSwitch.
 */
using System;

namespace ALBELOR.VoiceRecorder
{
    public class HIDSwitch
    {
        public string ID;

        /// <summary>
        /// Flag values combine, so several buttons can be held at once; for example, Rewind |
        /// Forward is 0x03.
        /// </summary>
        [Flags]
        public enum States
        {
            None = 0,
            Rewind = 0x01,
            Forward = 0x02,
            SwitchMode = 0x04,
            FastRewind = 0x10,
            FastForward = 0x20,
            PlayPause = 0x40,
            Record = 0x80,
            InsertOverlay = 0x100,
            EndOfLetter = 0x200,
            InfoKey = 0x400,
        }

        public States Last, Current; // both none

        /// <summary>
        /// True only when every bit of check is set, so Pressed(Rewind | Forward) needs both
        /// buttons down.
        /// </summary>
        public static bool Pressed( States val, States check ) =>
            (val & check) == check;

        public bool Pressed( States check ) => Pressed( this.Current, check );
        /// <summary>
        /// Activated and Deactivated detect edges between the last two reports. For example, Last
        /// None and Current Rewind means Rewind was just activated.
        /// </summary>
        public bool Activated( States check ) => !Pressed( Last, check ) && Pressed( Current, check );
        public bool Deactivated( States check ) => Pressed( Last, check) && !Pressed( Current, check );

        /// <summary>
        /// Each assignment shifts Current into Last, even when the value is identical. So two equal
        /// reports in a row leave no edge.
        /// </summary>
        public States State
        {
            get => Current;
            set
            {
                this.Last = this.Current;
                this.Current = value;
            }
        }

        public override string ToString() => $"{Current}[{Last}]";

        public static class Vendor
        {
            public const int Alfadata = 1949, Rockdata = 1411, Infinity = 1523, Philips = 2321, Grundig = 5592;
            public static int [] IDs = new [] { Alfadata, Rockdata, Infinity, Philips, Grundig };
        }

        /// <summary>
        /// Returns false only for an unknown vendor. A known vendor with an unexpected report
        /// length leaves the state unchanged and still returns true.
        /// </summary>
        public bool HIDEvent( int vendor, int product, byte[] hidBytes )
        {
            var len = hidBytes.Length;
            switch ( vendor )
            {
                // These reports carry an enumerated button code, not a bit mask, in their fifth
                // byte.
                case Vendor.Rockdata:
                    if ( len == 5 )
                        this.HandleSwitchByteFixed( hidBytes[4] );
                    break;
                case Vendor.Alfadata:
                    if ( len == 6 )
                        this.HandleSwitchByteFixed( hidBytes[4] );
                    break;
                case Vendor.Philips:
                    if ( len == 3 )
                    {
                        // The arguments are masks in HandleSwitchByte's parameter order: rewind,
                        // switchMode, forward, insertOverlay, fastForward, endOfLetter, playPause,
                        // record, fastRewind, infoKey. For this 3-byte report, an input byte of 5
                        // yields Rewind and SwitchMode.
                        this.HandleSwitchByte( hidBytes[0], 1,
                            4,
                            2,
                            0,
                            0,
                            0,
                            0,
                            0,
                            0,
                            0
                        );
                    }
                    else if ( len == 1 )
                    {
                        this.HandleSwitchByte( hidBytes[0],
                            0,
                            0,
                            0,
                            4,
                            2,
                            8,
                            16,
                            32,
                            128,
                            0
                        );
                    }
                    else if ( len == 9 && hidBytes[0] == 128 )
                    {
                        // Long reports whose first byte is 128 carry the buttons in their ninth
                        // byte.
                        this.HandleSwitchByte(hidBytes[8],
                            0,
                            2,
                            0,
                            64,
                            8,
                            32,
                            4,
                            1,
                            16,
                            128
                        );
                    }
                    break;
                case Vendor.Infinity:
                    if ( len == 2 )
                    {
                        this.HandleSwitchByte(hidBytes[0],
                            1,
                            2,
                            4,
                            0,
                            0,
                            0,
                            0,
                            0,
                            0,
                            0
                        );
                    }
                    break;
                default: 
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Code 1, 2 or 3 selects one button. Any other code, including 0, yields None, which reads
        /// as all buttons released.
        /// </summary>
        void HandleSwitchByteFixed(byte inp)
        {
            var set = States.None;
            switch ( inp )
            {
                case 1:
                    set |= States.Rewind;
                    break;
                case 2:
                    set |= States.Forward;
                    break;
                case 3:
                    set |= States.SwitchMode;
                    break;
            }
            HIDSwitchInput( set );
        }

        /// <summary>
        /// Each parameter is a mask for the input byte, and a button is set when any of its mask
        /// bits is set. A zero mask never matches, so unassigned buttons stay off.
        /// </summary>
        void HandleSwitchByte(
            byte inp,
            byte rewind=0,
            byte switchMode=0,
            byte forward=0,
            byte insertOverlay=0,
            byte fastForward=0,
            byte endOfLetter = 0,
            byte playPause = 0,
            byte record = 0,
            byte fastRewind = 0,
            byte infoKey = 0
            )
        {
            var set = States.None;

            if ( HasBits( inp, rewind ) )
                set |= States.Rewind;
            if ( HasBits( inp, switchMode ) )
                set |= States.SwitchMode;
            if ( HasBits( inp, forward ) )
                set |= States.Forward;
            if ( HasBits( inp, insertOverlay ) )
                set |= States.InsertOverlay;
            if ( HasBits( inp, fastForward ) )
                set |= States.FastForward;
            if ( HasBits( inp, endOfLetter ) )
                set |= States.EndOfLetter;
            if ( HasBits( inp, playPause ) )
                set |= States.PlayPause;
            if ( HasBits( inp, record ) )
                set |= States.Record;
            if ( HasBits( inp, fastRewind ) )
                set |= States.FastRewind;
            if ( HasBits( inp, infoKey ) )
                set |= States.InfoKey;

            HIDSwitchInput( set );
        }

        static bool HasBits( byte value, byte bits ) => (value & bits) != 0;

        public Action<HIDSwitch> HandleHIDSwitch;

        /// <summary>
        /// Runs for every decoded report, so HandleHIDSwitch fires even when nothing changed.
        /// </summary>
        public void HIDSwitchInput( States input )
        {
            this.State = input;
            this.HandleHIDSwitch?.Invoke(this);
        }
    }
}
