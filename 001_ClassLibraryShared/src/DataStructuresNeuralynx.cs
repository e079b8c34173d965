/*
 * Declares the constants and record shapes of the Neuralynx binary formats that DataFilesNeuralynx
 * builds on. These are type codes, electrode and sample counts, event identifiers, and the bit
 * masks that unpack packed video-tracker points. The nested record classes mirror on-disk records
 * field by field, and in this code they only allocate their storage. Array sizes come from the
 * constants, so changing a constant resizes every record that uses it.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ClassLibraryShared
{
    public class DataStructuresNeuralynx : DataStructuresBase
    {
        public DataStructuresNeuralynx() { }

        #region Private record types and constants

        // If a data file is corrupt, DataFileType will contain this value
        private const int DATAFILETYPE_INVALID = -1;

        // Or DataFileType will contain one of these.
        private const int DATAFILETYPE_RESERVED = 0;
        /// <summary>
        /// Codes 1 to 7 equal the FileType values in DataFilesNeuralynx (SE=1 through Video=7), so
        /// the two sets must change together.
        /// </summary>
        private const int DATAFILETYPE_SESPIKE  = 1;
        private const int DATAFILETYPE_STSPIKE  = 2;
        private const int DATAFILETYPE_TIMESTAMP = 3;
        private const int DATAFILETYPE_TTSPIKE  = 4;
        private const int DATAFILETYPE_CSC = 5;
        private const int DATAFILETYPE_EVENT = 6;
        private const int DATAFILETYPE_VIDEO = 7;

        // Number of electrodes
        private const int TT_NUMELECTRODES     = 4;
        /// <summary>
        /// Electrode counts size the per-sample point arrays: a tetrode sample holds 4 Int16
        /// values, a stereotrode 2 and a single electrode 1.
        /// </summary>
        private const int ST_NUMELECTRODES     = 2;
        private const int SE_NUMELECTRODES     = 1;
        private const int MAX_PARAMS = 8;

        // Samples per waveform
        private const int SPIKE_NUMPOINTS      = 32;

        // Maximum number of EEG/CSC samples per data packet
        private const int MAX_CSC_SAMPLES      = 512;

        // Maximum event-specific params
        private const int EVENT_NUM_EXTRAS     = 8;

        private class TetPoint
        {
            /// <summary>
            /// Holds one A/D value per electrode for a single sample point.
            /// </summary>
            private Int16[] snADVal = new Int16[TT_NUMELECTRODES];
        };
        private class StereoPoint
        {
            private Int16[] snADVal = new Int16[ST_NUMELECTRODES];
        };
        private class SinglePoint
        {
            private Int16[] snADVal = new Int16[SE_NUMELECTRODES];
        };
        private class TTRec
        {
            private UInt64 qwTimeStamp = new UInt64();
            private UInt32 dwScNumber = new UInt32();   // These values are always = 0 in current system.
            private UInt32 dwCellNumber = new UInt32(); // Single cell number for this spike. 
            private Int32[] dnParams = new Int32[MAX_PARAMS];
            /// <summary>
            /// Allocates 32 slots but constructs no elements, so each slot is null until assigned.
            /// A full tetrode waveform is 32 × 4 = 128 Int16 values.
            /// </summary>
            private TetPoint[] snData = new TetPoint[SPIKE_NUMPOINTS];
        }
        private class STRec
        {
            private UInt64 qwTimeStamp = new UInt64();
            private UInt32 dwScNumber = new UInt32();   // These values are always = 0 in current system.
            private UInt32 dwCellNumber = new UInt32(); // Single cell number for this spike. 
            private Int32[] dnParams = new Int32[MAX_PARAMS];
            private StereoPoint[] snData = new StereoPoint[SPIKE_NUMPOINTS];
        }
        private class SERec
        {
            private UInt64 qwTimeStamp = new UInt64();
            private UInt32 dwScNumber = new UInt32();   // These values are always = 0 in current system.
            private UInt32 dwCellNumber = new UInt32(); // Single cell number for this spike. 
            private Int32[] dnParams = new Int32[MAX_PARAMS];
            private SinglePoint[] snData = new SinglePoint[SPIKE_NUMPOINTS];
        }
        /// <summary>
        /// Carries only the timestamp, cell fields and parameters, with no waveform array.
        /// </summary>
        private class SCRec		// for single sample only
        {
            private UInt64 qwTimeStamp = new UInt64();
            private UInt32 dwScNumber = new UInt32();   // These values are always = 0 in current system.
            private UInt32 dwCellNumber = new UInt32(); // Single cell number for this spike. 
            private Int32[] dnParams = new Int32[MAX_PARAMS];
        }
        private class CRRec
        {
            private UInt64 qwTimeStamp = new UInt64();
            private UInt32 dwChannelNum = new UInt32();
            private UInt32 dwSampleFreq = new UInt32();
            private UInt32 dwNumValidSamples = new UInt32();
            /// <summary>
            /// Always allocated at MAX_CSC_SAMPLES (512) entries.
            /// </summary>
            private Int16[] snSamples = new Int16[MAX_CSC_SAMPLES]; 
        }
        private class EventRec
        {
            private Int16 nstx = new Int16();
            private Int16 npkt_id = new Int16();
            private Int16 npkt_data_size = new Int16();
            private Int64 qwTimeStamp = new Int64();
            private Int16 nevent_id = new Int16();
            private Int16 nttl = new Int16();
            private Int16 ncrc = new Int16();
            private Int16 ndummy1 = new Int16(); 
            private Int16 ndummy2 = new Int16();
            private Int32[] dnExtra = new Int32[EVENT_NUM_EXTRAS];
            /// <summary>
            /// Uses NLX_EventRecStringSize (128), declared further down; C# constants can be
            /// referenced before their declaration.
            /// </summary>
            private Char[] EventString = new Char[NLX_EventRecStringSize];
        };
        struct SCMin
        {
            UInt64 qwTimeStamp;
            UInt32 dwCellNumber;          // The unit number for this spike, from 1 to 4.
        };
        
        private const int NLX_EventRecStringSize = 128;
        private const int RESERVED_EVENTID = 0;
        private const int DT3010_BOARD1_EVENTID = 1;
        private const int DT3010_BOARD2_EVENTID = 2;
        private const int DCDCB_EVENTID = 119;
        private const int CUBE_EVENTID = 105;
        private const int KEYBOARD_EVENTID = 4;
        private const int CONFIGFILE_DEFAULT_EVENTID = 5;
        private const int VIDEOEVENTGEN_EVENTID = 6;
        private const int DT3010_BOARD1_DAC_OUTPUT_STARTED = 7;
        private const int DT3010_BOARD2_DAC_OUTPUT_STARTED = 8;
        private const int DT3010_BOARD1_ADC_ACQ_STARTED = 12;
        private const int DT3010_BOARD2_ADC_ACQ_STARTED = 14;
        private const int ADDONDIGITALINPUT_EVENTID = 17;
        private const int OPTIONAL_DIGITALINPUT_EVENTID = 10;


        /// <summary>
        /// These two constants size the dwPoints and dntargets arrays in VideoRec.
        /// </summary>
        private const int NLX_VTREC_NUM_POINTS = 400;
        private const int NLX_VTREC_NUM_TARGETS = 50;

        // For the nttracking

        private const UInt32 VREC_COLOR_MASK = 0x7000F000;
        /// <summary>
        /// Each mask isolates bits of a packed UInt32 point. COLOR_MASK 0x7000F000 is the union of
        /// these four low bits (0x8000|0x4000|0x2000|0x1000 = 0xF000) and PR|PG|PB (0x70000000),
        /// while RS 0x80000000 lies outside it.
        /// </summary>
        private const UInt32 VREC_LU_MASK = 0x00008000;
        private const UInt32 VREC_RR_MASK = 0x00004000;
        private const UInt32 VREC_RG_MASK = 0x00002000;
        private const UInt32 VREC_RB_MASK = 0x00001000;
        private const UInt32 VREC_PR_MASK = 0x40000000;
        private const UInt32 VREC_PG_MASK = 0x20000000;
        private const UInt32 VREC_PB_MASK = 0x10000000;
        private const UInt32 VREC_RS_MASK = 0x80000000;
        /// <summary>
        /// X is the low 12 bits and Y is bits 16–27. For 0x00A50123, x = 0x123 = 291 and (p &amp;
        /// Y_MASK) &gt;&gt; 16 = 0xA5 = 165.
        /// </summary>
        private const UInt32 VREC_X_MASK = 0x00000FFF;
        private const UInt32 VREC_Y_MASK = 0x0FFF0000;

        private class VideoRec
        {
            private UInt16 swstx = new UInt16();
            private UInt16 swid = new UInt16();
            private UInt16 swdata_size = new UInt16();
            private UInt64 qwTimeStamp = new UInt64();
            private Int16 sncrc = new Int16();
            private Int32 dnextracted_x = new Int32();
            private Int32 dnextracted_y = new Int32();
            private Int32 dnextracted_angle = new Int32();
            /// <summary>
            /// Holds 400 packed points, each decodable with the VREC masks above.
            /// </summary>
            private UInt32[] dwPoints = new UInt32[NLX_VTREC_NUM_POINTS];
            private Int32[] dntargets = new Int32[NLX_VTREC_NUM_TARGETS];
        }
        #endregion
    }
}
