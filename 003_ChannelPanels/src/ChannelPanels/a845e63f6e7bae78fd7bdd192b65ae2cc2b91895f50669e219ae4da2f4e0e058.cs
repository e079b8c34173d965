using System;
using System.Windows.Forms;
using ClassLibraryShared;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using MiteVex;

namespace ChannelPanels {
    /// <summary>
    /// This interface is implemented by each of the classes that wish to provide support for the NTP protocol.
    /// This protocol supports the updating of a PC time of day clock from a master NTP timeserver.
    /// </summary>
    internal interface INtpClient
    {
        /// <summary>
        /// Get timeserver address
        /// </summary>
        string TimeServer
        {
            get;
        }

        /// <summary>
        /// Get timeout for timeserver in milliseconds
        /// </summary>
        int Timeout
        {
            get;
        }

        /// <summary>
        /// Get manual reset event object
        /// </summary>
        System.Threading.ManualResetEvent DoneEvent
        {
            get;
        }

        /// <summary>
        /// Get the result of received time data
        /// </summary>
        DateTime DateTimeResult
        {
            get;
        }

        /// <summary>
        /// Callback method to set the datetime value
        /// </summary>
        /// <param name="dtResult"></param>
        void QueryTime(object dtResult);
    }

    /// <summary>
    /// Off is 0, so a SyncMode field that is never assigned reads as Off.
    /// </summary>
    internal enum SyncMode
    {
        Off = 0,

        Client = 1,

        Server = 2,
    }

    /// <summary>
    /// Unknown is 0, so an unset status reads as Unknown rather than Success or Failure.
    /// </summary>
    internal enum ResponseStatus
    {
        Unknown = 0x0,

        /// <summary>
        /// Success and Failure keep fixed numbers, 5 and 6, so reordering members does not change
        /// what an integer cast yields.
        /// </summary>
        Success = 0x5,

        Failure = 0x6,

    }

    /// <summary>
    /// The explicit numbers tie each kind to a stable integer; renumbering changes what any stored
    /// or cast value maps to. Empty is the default.
    /// </summary>
    internal enum FieldKind
    {
        Empty = 0,
        Byte = 1,
        Short = 2,
        Int = 3,
        Long = 4,
        Float = 5,
        Double = 6,
        Char = 7,
        Bool = 8,
        Decimal = 9,
        Object = 10,
    }

    /// <summary>
    /// This enum is used for the data packet token -to define the type.
    /// </summary>
    internal enum ValueFormat
    {
        /// <summary>
        /// The number in the packet token selects the encoding, so existing values must not be
        /// renumbered.
        /// </summary>
        Raw = 0,                                  // raw bytes
        Integer = 1,                             // Integer type. Standard Int32.
        String = 2,                            // A Unicode-UTF-8-char ASCII string (not Ansi).
        /// <summary>
        /// The Date formats differ only in their digit count of 14, 16 or 13.
        /// </summary>
        Date14 = 3,                                 // Datetime with 14 char ASCII digits
        Date16 = 4,                                 // Datetime with 16 char ASCII digits
        Date13 = 5,                                  // Datetime with 13 char ASCII digits
    }

    internal interface IWindowLayout
    {
        void Reset();
        void Apply();
        void Resize(int width, int height);
    }
}

namespace MiteVex
{ 
    /// <summary>
    /// Dock is 0 and is the default style.
    /// </summary>
    public enum GridDockModeStyle
    {
        Dock = 0,
        Float = 1,
    }
}
