/*
 * Keeps a table of 512 event names indexed by event number, with each slot starting out as
 * "UserEvent<n>". The table can be filled from a native block of 32-byte ANSI name slots, from
 * named TTL ranges, or from the fixed ephys names at 250 and above. HighestDefinedEventNumber is
 * shared state that every fill method sets. SetEventName only raises it, while the bulk methods
 * reset it first, so bulk fills must run before single-name writes.
 */
namespace ClassLibraryShared
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;

    public class EventNameListClass
    {
        private const string DEFAULT_EVENT_NAME = "UserEvent";

        /// <summary>
        /// Each TTL range spans 50 slots: 50-99 output on, 100-149 output off, 150-199 input on and
        /// 200-249 input off.
        /// </summary>
        public const Int32 PLX_OUTPUT_ON_EVENTS = 50;
        public const Int32 PLX_OUTPUT_OFF_EVENTS = 100;
        public const Int32 PLX_INPUT_ON_EVENTS = 150;
        public const Int32 PLX_INPUT_OFF_EVENTS = 200;
        public const Int32 MAX_USER_EVENT = 249;
        public const Int32 EPHYS_EVENT_BASE = 250;
        /// <summary>
        /// Members count up from 250, so PRESTIM is 250 and DATA_GAP_END_ECHELON_SLAVE is 262, and
        /// each value is used directly as an array index.
        /// </summary>
        public enum DefaultEvents
        {
            PRESTIM = EPHYS_EVENT_BASE,
            STIM_ONSET,
            ANTIDROMIC_DELAY_ONSET,
            ANTIDROMIC_STIM_ONSET,
            FIRST_STIM_OF_PAIR,
            SECOND_STIM_OF_PAIR,
            STIM_OFFSET,
            DATA_GAP_START,
            DATA_GAP_END,
            DATA_RECONSTRUCTED_START,
            DATA_RECONSTRUCTED_END,
            DATA_GAP_START_ECHELON_SLAVE,
            DATA_GAP_END_ECHELON_SLAVE,
        };
        /// <summary>
        /// AppendDefaultEphysEvents writes only the entries listed here, so an enum member without
        /// an entry keeps whatever name its slot already had.
        /// </summary>
        public static Dictionary<DefaultEvents, String> DefaultEventDictionary = new Dictionary<DefaultEvents, string>()
        {
            {DefaultEvents.PRESTIM, "PreStim"},
            {DefaultEvents.STIM_ONSET, "StimOnset"},
            {DefaultEvents.ANTIDROMIC_DELAY_ONSET, "AntidromicDelayOnset"},
            {DefaultEvents.ANTIDROMIC_STIM_ONSET, "AntidromicStimOnset"},
            {DefaultEvents.FIRST_STIM_OF_PAIR, "FirstOfPair"},
            {DefaultEvents.SECOND_STIM_OF_PAIR, "SecondOfPair"},
            {DefaultEvents.STIM_OFFSET, "Offset"},
            {DefaultEvents.DATA_GAP_START, "DataGapStart"},
            {DefaultEvents.DATA_GAP_END, "DataGapEnd"},
            {DefaultEvents.DATA_RECONSTRUCTED_START, "ReconstructStart"},
            {DefaultEvents.DATA_RECONSTRUCTED_END, "ReconstructEnd"},
            {DefaultEvents.DATA_GAP_START_ECHELON_SLAVE, "DataGapStartChan17-32"},
            {DefaultEvents.DATA_GAP_END_ECHELON_SLAVE, "DataGapEndChan17-32"},
        };

        public const Int32 PLX_EVENT_CONTINUOUS_BASE = 300;
        /// <summary>
        /// SetEventName raises this to one past the index it writes, ClearEventNames sets it to 0,
        /// and CreateLocalScriptEvents sets it to 250.
        /// </summary>
        public Int32 HighestDefinedEventNumber;


        /// <summary>
        /// Every slot gets a builder in the constructor and is afterwards only cleared and
        /// refilled, so the same builder objects are reused.
        /// </summary>
        public StringBuilder[] EventNameArray =
                    new StringBuilder[512];

        public EventNameListClass()
        {
            int i;
            for (i = 0; i < EventNameArray.Length; i++)
            {
                EventNameArray[i] = new StringBuilder(32);
            }
        }

        public void SetDefaultEphysEvents()
        {
            // Clearing sets the count to 0, then slot 0 raises it to 1 and the ephys names raise
            // it to 263.
            ClearEventNames();
            SetEventName(0, "");
            AppendDefaultEphysEvents();
        }

        public void AppendDefaultEphysEvents()
        {
            foreach (KeyValuePair<DefaultEvents, String> pair in DefaultEventDictionary)
            {
                SetEventName((int)pair.Key, pair.Value);
            }
        }

        public void SetEventNamesFromByteArray(Int32 numEventsInByteArray, IntPtr concatenatedEventString)
        {
            Int32 i;

            if (numEventsInByteArray > EventNameArray.Length)
            {
                numEventsInByteArray = EventNameArray.Length;
            }

            for (i = 0; i < numEventsInByteArray; i++)
            {
                EventNameArray[i].Clear();
                // Names sit in fixed 32-byte slots, so name 3 is read from byte offset 96, up to
                // its first zero byte.
                String eventName = Marshal.PtrToStringAnsi(concatenatedEventString+(i*32));
                // An empty slot falls back to the default name, for example "UserEvent7".
                if(eventName.Length>0)
                {
                    EventNameArray[i].Append(eventName);
                }
                else
                {
                    EventNameArray[i].Append(DEFAULT_EVENT_NAME+i);
                }
            }
            // Slots past the supplied count get default names, which stops stale names from
            // surviving.
            for (i = numEventsInByteArray; i < EventNameArray.Length; i++)
            {
                EventNameArray[i].Clear();
                EventNameArray[i].Append(DEFAULT_EVENT_NAME + i);
            }
            // This stores the clamped count, not one past the last non-empty name.
            HighestDefinedEventNumber = numEventsInByteArray;
        }


        public void ClearEventNames()
        {
            Int32 i;
            HighestDefinedEventNumber = 0;
            for (i = 0; i < EventNameArray.Length; i++)
            {
                EventNameArray[i].Clear();
                EventNameArray[i].Append(DEFAULT_EVENT_NAME + i);
            }
        }


        public void SetEventName (Int32 eventNum, String eventName)
        {
            // For example, writing index 260 while the count is 10 makes it 261, and writing index
            // 5 leaves it at 10.
            if (eventNum >= HighestDefinedEventNumber)
            {
                HighestDefinedEventNumber = eventNum + 1;
            }
            // eventNum must lie within 0 to 511, since there is no range check before indexing.
            EventNameArray[eventNum].Clear();
            EventNameArray[eventNum].Append(eventName);
        }
        public void CreateLocalScriptEvents(LocalOrRemote source, bool useEphys)
        {
            int i;

            // The value is 250 whether or not ephys names follow, and appending them raises it to
            // 263.
            HighestDefinedEventNumber = EPHYS_EVENT_BASE;
            for (i = 0; i < EventNameArray.Length; i++)
            {
                EventNameArray[i].Clear();
                // Only local sources get TTL names, and any other source gets "UserEvent<i>" in
                // every slot.
                if ((source == LocalOrRemote.LocalScripted) || (source == LocalOrRemote.LocalNoScript))
                {
                    if (i >= PLX_OUTPUT_ON_EVENTS)
                    {
                        if (i < PLX_OUTPUT_OFF_EVENTS)
                        {
                            // Numbering starts at 1 within each range, so index 50 gives
                            // TTL_Output_On_1 and index 120 gives TTL_Output_Off_21.
                            EventNameArray[i].Append("TTL_Output_On_" + (i - PLX_OUTPUT_ON_EVENTS + 1).ToString());
                            continue;
                        }
                        else if (i < PLX_INPUT_ON_EVENTS)
                        {
                            EventNameArray[i].Append("TTL_Output_Off_" + (i - PLX_OUTPUT_OFF_EVENTS + 1).ToString());
                            continue;
                        }
                        else if (i < PLX_INPUT_OFF_EVENTS)
                        {
                            EventNameArray[i].Append("TTL_Input_On_"+ (i - PLX_INPUT_ON_EVENTS + 1).ToString());
                            continue;
                        }
                        else if (i < EPHYS_EVENT_BASE)
                        {
                            EventNameArray[i].Append("TTL_Input_Off_" + (i - PLX_INPUT_OFF_EVENTS + 1).ToString());
                            continue;
                        }
                    }
                }
                // This is reached for indices below 50, for indices from 250 up, and for every
                // index when the source is not local.
                EventNameArray[i].Append(DEFAULT_EVENT_NAME+i);
            }
            if (useEphys)
            {
                // This overwrites slots 250 to 262 with the ephys names.
                AppendDefaultEphysEvents();
            }
        }
    }
}
