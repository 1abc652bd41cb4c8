// Stand-in for the outside assembly AC_ManagedDspTypes (the DSP's shared constants and types).
// Only the members that GarvaLix uses; the values are this project's own.
using System;
using System.Runtime.InteropServices;

namespace AC_ManagedDspTypes
{
    public static class DspConst
    {
        public enum CHANNEL_TYPE
        {
            CH1 = 0,
            CH2 = 1,
            DSP_CHANNEL_ONE = CH1,
            DSP_CHANNEL_TWO = CH2
        }

        /// <summary>
        /// P8 stands past PORT_4: the simulated sweep takes it as the end of the port round.
        /// </summary>
        public enum PORT_NUM_TYPE
        {
            P1 = 1,
            P2 = 2,
            P3 = 3,
            P4 = 4,
            P8 = 8,
            PORT_1 = P1,
            PORT_2 = P2,
            PORT_3 = P3,
            PORT_4 = P4,
            PORT_NUM_TYPE_ONE = P1,
            PORT_NUM_TYPE_TWO = P2,
            PORT_NUM_TYPE_THREE = P3,
            PORT_NUM_TYPE_FOUR = P4
        }

        public enum STOP_FUNCTION
        {
            SF_SAVE_10MHZ_DAC_NUM = 1,
            SF_SAVE_100MHZ_DAC_NUM = 2
        }

        public enum STATUS_TYPE
        {
            SUCCESS = 0
        }

        public enum PASS_THROUGH_ENUM
        {
            PT_WRITE = 0,
            PT_READ = 1
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PASS_THROUGH_CONFIG
        {
            public UInt32 address;
            public UInt32 data;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TBS_FREQ_TABLE
        {
            public UInt32 index;
            public UInt32 dacNum;
            public double frequency;
        }
    }
}
