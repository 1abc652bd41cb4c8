using System;
using System.Runtime.InteropServices;
using AC_EventLog;

namespace GarvaLix
{
    /// <summary>
    /// The native helpers of the board: memory, the DSP's message mailbox and interrupt, and the
    /// send path to the message driver.
    /// </summary>
    static unsafe class Module1
    {
        public const UInt32 DSP_SIGNATURE = 0xA5A5U;
        /// <summary>
        /// Every word of a point past the trace file's last point (a NaN as a float).
        /// </summary>
        public const UInt32 NOTUSED_WORD = 0xFFFFFFFFU;
        /// <summary>
        /// A trace segment starts with driving port, sweep count, start index and stop index.
        /// </summary>
        public const int TRACE_INFO_WORDS = 4;
        public const int NUM_CHANNELS = 2;

        /// <summary>
        /// The DSP's outgoing mailbox: the message that the next interrupt hands on.
        /// </summary>
        private static PCMSG* dspMessage = null;
        private static volatile bool ackDspPending = false;

        /// <summary>
        /// Zeroed native memory.
        /// </summary>
        public static void* initialize(ulong byteCount)
        {
            byte* memory = (byte*)Marshal.AllocHGlobal((IntPtr)(long)byteCount);
            for (ulong i = 0; i < byteCount; i++)
            {
                memory[i] = 0;
            }
            return memory;
        }

        public static void uninitialize(void* memory)
        {
            delete(memory);
        }

        public static void delete(void* memory)
        {
            if (memory != null)
            {
                Marshal.FreeHGlobal((IntPtr)memory);
            }
        }

        /// <summary>
        /// Frees the driver's message cache.
        /// </summary>
        public static void FreeDspMsgCache(byte* pDspMsgCache)
        {
            delete(pDspMsgCache);
        }

        /// <summary>
        /// Releases a board: its handle on the factory, then its memory.
        /// </summary>
        public static void FreeDifBoard(void* pDriver)
        {
            CDifBoard* board = (CDifBoard*)pDriver;
            if (board == null)
                return;
            if (board->factory != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(board->factory).Free();
                board->factory = IntPtr.Zero;
            }
            delete(board);
        }

        public static void DeleteCriticalSection(_RTL_CRITICAL_SECTION* cs)
        {
            if (cs->lockObject != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(cs->lockObject).Free();
                cs->lockObject = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Sends the header, with the segment's word count, followed by the segment, in one send.
        /// </summary>
        public static void SendPcMsg(PCMSG* pMsg, UInt32* pSegment, int totalSegmentWord,
            IDspMsgDriver driver)
        {
            PCMSG_HEADER* header = (PCMSG_HEADER*)pMsg;
            header->segmentWords = (UInt32)totalSegmentWord;
            header->remainSegmentWords = 0;

            int headerBytes = sizeof(PCMSG_HEADER);
            int segmentBytes = totalSegmentWord * sizeof(UInt32);
            byte[] message = new byte[headerBytes + segmentBytes];
            fixed (byte* pMessage = message)
            {
                Buffer.MemoryCopy(header, pMessage, headerBytes, headerBytes);
                Buffer.MemoryCopy(pSegment, pMessage + headerBytes, segmentBytes, segmentBytes);
                ackDspPending = true;
                try
                {
                    driver.Send(pMessage, (UInt32)message.Length);
                }
                finally
                {
                    ackDspPending = false;
                }
            }
        }

        /// <summary>
        /// True only while a send waits for the DSP to take it.
        /// </summary>
        public static bool getAckDspPendingState()
        {
            return ackDspPending;
        }

        /// <summary>
        /// Builds in the DSP's mailbox the CT_DATA_TRACE message for points startIndex..stopIndex
        /// of the channel, taken from the port buffer from tracePointOffset on. Its segment holds
        /// driving port, sweep count, start and stop index, then one TRACE_PER_POINT a point.
        /// </summary>
        public static PCMSG* fill_msg_with_notused_values(int startIndex, int stopIndex,
            uint sweepCount, int tracePointOffset, int channelIndex, uint drivingPort,
            TRACE_PER_POINT* portData, int fileNumPoints)
        {
            int numPoints = stopIndex - startIndex + 1;
            int pointWords = sizeof(TRACE_PER_POINT) / sizeof(UInt32);
            int segmentWords = TRACE_INFO_WORDS + numPoints * pointWords;

            delete(dspMessage);
            dspMessage = (PCMSG*)initialize((ulong)(sizeof(PCMSG_HEADER) + segmentWords * sizeof(UInt32)));

            PCMSG_HEADER* header = (PCMSG_HEADER*)dspMessage;
            header->commandType = (UInt32)COMMAND_TYPE.CT_DATA_TRACE;
            header->channel = (UInt32)channelIndex;
            header->segmentWords = (UInt32)segmentWords;
            header->remainSegmentWords = 0;

            UInt32* segment = (UInt32*)(header + 1);
            segment[0] = drivingPort;
            segment[1] = sweepCount;
            segment[2] = (UInt32)startIndex;
            segment[3] = (UInt32)stopIndex;

            TRACE_PER_POINT* points = (TRACE_PER_POINT*)(segment + TRACE_INFO_WORDS);
            for (int i = 0; i < numPoints; i++)
            {
                int filePoint = tracePointOffset + i;
                if (filePoint < fileNumPoints)
                {
                    points[i] = portData[filePoint];
                }
                else
                {
                    UInt32* pointWord = (UInt32*)(points + i);
                    for (int w = 0; w < pointWords; w++)
                    {
                        pointWord[w] = NOTUSED_WORD;
                    }
                }
            }
            return dspMessage;
        }

        /// <summary>
        /// The DSP's interrupt: hands the mailbox message to the IDif of the factory that made
        /// the board, by message kind.
        /// </summary>
        public static void interrupt_from_dsp(UInt32 signature, byte commandType, CDifBoard* pDif)
        {
            if (signature != DSP_SIGNATURE)
            {
                ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.HAM,
                    "Interrupt with an invalid signature: " + signature.ToString("X"));
                return;
            }

            CHamClassFactory factory = (CHamClassFactory)GCHandle.FromIntPtr(pDif->factory).Target;
            IDif dif = factory.GetDifClass();
            byte* rawData = (byte*)dspMessage;
            switch ((COMMAND_TYPE)commandType)
            {
                case COMMAND_TYPE.CT_DATA_TRACE:
                    dif.NotifyRawTraceData(rawData);
                    break;
                case COMMAND_TYPE.CT_INFO:
                    dif.NotifyRawInfoDisplayData(rawData);
                    break;
                default:
                    dif.NotifyRawQueryAndConfigAckData(rawData);
                    break;
            }
        }

        /// <summary>
        /// The two channels in turn.
        /// </summary>
        public static int GetNextActiveChannel(int channelIndex)
        {
            return (channelIndex + 1) % NUM_CHANNELS;
        }
    }
}
