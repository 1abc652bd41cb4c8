using System;
using System.Runtime.InteropServices;

namespace GarvaLix
{
    /// <summary>
    /// The board driver. It knows the factory that made it through a GCHandle, so that an
    /// interrupt from the DSP reaches that factory's IDif.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CDifBoard
    {
        public IntPtr factory;
    }

    /// <summary>
    /// Replacement for the Windows critical section: a GCHandle of the object that is locked.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct _RTL_CRITICAL_SECTION
    {
        public IntPtr lockObject;
    }

    /// <summary>
    /// The header words at the start of every DSP message. The message kind comes first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PCMSG_HEADER
    {
        public UInt32 commandType;
        public UInt32 channel;
        public UInt32 segmentWords;
        public UInt32 remainSegmentWords;
    }

    /// <summary>
    /// A DSP message as words: the header words, then the segment words. A message that carries a
    /// segment is allocated with room for it after the header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct PCMSG
    {
        public fixed UInt32 data[4];
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CMPLX
    {
        public float re;
        public float im;
    }

    /// <summary>
    /// The raw receiver values of one sweep point.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TRACE_PER_POINT
    {
        public CMPLX a1;
        public CMPLX a2;
        public CMPLX b1;
        public CMPLX b2;
    }

    public enum SystemMode
    {
        SIMULATION_MODE,
        VESUVIUS_SYSTEM_ID,
        KRAKATOA_SYSTEM_ID,
        VESUVIUS_MODE,
        KRAKATOA_MODE
    }

    public enum TRs
    {
        A1, A2, A3, A4, B1, B2, B3, B4
    }

    public enum COMMAND_TYPE
    {
        CT_DATA_TRACE = 1,
        CT_INFO = 2,
        CT_STOP = 3,
        CT_PASS_THROUGH_WRITE = 4,
        CT_PASS_THROUGH_READ = 5,
        CT_TBS_FREQ_TABLE = 6
    }
}
