/*
 * Declares P/Invoke bindings into one native library, plus a group of integer option constants.
 * Calls take box identifiers and return counts, return strings as raw pointers, or return results
 * through ref parameters.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace App
{
    static class NeuroLibNative
    {

        #region Tray Device Mapping Legacy 
        public
         const int OptionOne = 0x01;
        public
         const int OptionTwo = 0x02;
        public
         const int OptionThree = 0x03;
        public
         const int OptionNine = 0x09;
        public
         const int OptionTen = 0x0a;
        public
         const int OptionTwentyOne = 0x15;
        /// <summary>
        /// Every DllImport below names this constant, so changing it retargets all entry points.
        /// </summary>
        public
         const string LibraryFileName = "NS_Library.dll";

        #endregion

        /// <summary>
        /// Returns an unmanaged pointer rather than a string, so callers must convert it
        /// themselves.
        /// </summary>
        [DllImport(LibraryFileName, EntryPoint = "GetMPCText")]
        public static extern IntPtr GetMPCText(ref int id);

        [DllImport(LibraryFileName, EntryPoint = "GetBehTask")]
        public static extern int GetBehTask(ref int id, ref int task, ref int status);

        [DllImport(LibraryFileName, EntryPoint = "GetNumEventTypes")]
        public static extern int GetNumEventTypes(int boxId);

        [DllImport(LibraryFileName, EntryPoint = "GetSubjectNumber")]
        public static extern int GetSubjectNumber(int boxId);

        [DllImport(LibraryFileName, EntryPoint = "SetFirstBoxID")]
        public static extern void SetFirstBoxID(int firstBoxId);

        /// <summary>
        /// Takes the box as uint, unlike the int box arguments of most other imports.
        /// </summary>
        [DllImport(LibraryFileName, EntryPoint = "SetRunningStatus")]
        public static extern void SetRunningStatus(uint box, bool running);

        [DllImport(LibraryFileName, EntryPoint = "ResetBoxNames")]
        public static extern void ResetBoxNames(int boxIndex);

        /// <summary>
        /// count is passed by ref so the native side can write it back alongside the returned
        /// pointer.
        /// </summary>
        [DllImport(LibraryFileName, EntryPoint = "GetEventNameList")]
        public static extern IntPtr GetEventNameList(int boxIndex, ref int count);

        [DllImport(LibraryFileName, EntryPoint = "GetProgramName")]
        public static extern IntPtr GetProgramName(int boxIndex);

        /// <summary>
        /// MarshalAs I1 reads the return as one byte, while default bool marshalling expects four.
        /// </summary>
        [DllImport(LibraryFileName, EntryPoint = "GetEvent")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetEvent(ref int boxId, ref short eventType, ref long timestamp);

        /// <summary>
        /// Has the same one-byte bool return, and all five ref arguments are filled by the call.
        /// </summary>
        [DllImport(LibraryFileName, EntryPoint = "GetVideoEvent")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetVideoEvent(ref int boxId, ref int eventType, ref int value1, ref int value2, ref long timestamp);

        [DllImport(LibraryFileName, EntryPoint = "IsRunning")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsRunning(uint box);

        [DllImport(LibraryFileName, EntryPoint = "NeuroPhysSendEventToPython")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool NeuroPhysSendEventToPython(uint id, int eventCode, int value1, int value2);
    }
}
