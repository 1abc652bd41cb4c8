/*
 * Checks what the DSP channels and the system channel send to the message driver. Each test drives
 * a shared factory's objects and then uses ReadMessage on the model's driver to get back the
 * header and segment words of a message it received. One test swaps in a driver that records the
 * ack-pending flag during Send, and another checks that the message driver accepts a second
 * Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AC_IntCommonInterfaces;
using AC_ManagedDspTypes;
using GarvaLix;
using Xunit;

namespace GarvaLix.Tests
{
    public class DriverTests : TestFolder
    {
        [Fact]
        public void SaveDacNumbersSendTheirStopFunctionToTheChannelModelsDriver()
        {
            // Krakatoa channel 1 and Vesuvius channel 0 each send a CT_STOP message whose segment
            // is the stop function followed by the DAC number, and each message is read from its
            // own factory's driver.
            HamClassFactoryKrakatoa.Instance.GetDspChannel(1).Execute.Save10MHzDacNum(7);
            HamClassFactoryVesuvius.Instance.GetDspChannel(0).Execute.Save100MHzDacNum(9);

            PCMSG_HEADER header;
            uint[] segment = ReadMessage(HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface(), out header);
            Assert.Equal((uint)COMMAND_TYPE.CT_STOP, header.commandType);
            Assert.Equal(new uint[] { (uint)DspConst.STOP_FUNCTION.SF_SAVE_10MHZ_DAC_NUM, 7 }, segment);

            segment = ReadMessage(HamClassFactoryVesuvius.Instance.GetMsgDriverInterface(), out header);
            Assert.Equal((uint)COMMAND_TYPE.CT_STOP, header.commandType);
            Assert.Equal(new uint[] { (uint)DspConst.STOP_FUNCTION.SF_SAVE_100MHZ_DAC_NUM, 9 }, segment);
        }

        [Fact]
        public void PassThroughWriteSendsTheConfigAndReadFillsItFromTheReply()
        {
            IDspQuery query = HamClassFactoryKrakatoa.Instance.GetDspChannel(0).Query;
            uint size = (uint)Marshal.SizeOf(typeof(DspConst.PASS_THROUGH_CONFIG));
            DspConst.PASS_THROUGH_CONFIG written = new DspConst.PASS_THROUGH_CONFIG { address = 0x40, data = 0x1234 };
            DspConst.PASS_THROUGH_CONFIG read = new DspConst.PASS_THROUGH_CONFIG { address = 0x40 };

            query.GetPassThroughMode(DspConst.PASS_THROUGH_ENUM.PT_WRITE, ref written, size);
            // The DSP answers the read with the oldest message it holds: the write.
            query.GetPassThroughMode(DspConst.PASS_THROUGH_ENUM.PT_READ, ref read, size);
            Assert.Equal(0x1234u, read.data);

            PCMSG_HEADER header;
            uint[] request = ReadMessage(HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface(), out header);
            Assert.Equal((uint)COMMAND_TYPE.CT_PASS_THROUGH_READ, header.commandType);
            // The request read from the driver is the read itself: address 0x40 and the data word
            // of read, which was still 0 when it was sent.
            Assert.Equal(new uint[] { 0x40, 0 }, request);
        }

        [Fact]
        public void SystemChannelSendsEveryFrequencyTableEntryInOrder()
        {
            // More entries than the driver's cache first holds.
            List<DspConst.TBS_FREQ_TABLE> table = Enumerable.Range(0, 300).Select(i =>
                new DspConst.TBS_FREQ_TABLE { index = (uint)i, dacNum = (uint)(1000 + i), frequency = 1e9 + i }).ToList();
            HamClassFactoryKrakatoa.Instance.GetDspSystemChannel().TbsConfig.AllFrequencyTable(table);

            PCMSG_HEADER header;
            uint[] segment = ReadMessage(HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface(), out header);
            Assert.Equal((uint)COMMAND_TYPE.CT_TBS_FREQ_TABLE, header.commandType);
            // TBS_FREQ_TABLE holds two UInt32 and a double, 16 bytes, so each entry takes 4 words
            // and 300 entries take 1200 segment words.
            int entryWords = Marshal.SizeOf(typeof(DspConst.TBS_FREQ_TABLE)) / 4;
            Assert.Equal(300 * entryWords, segment.Length);
            for (int i = 0; i < 300; i++)
            {
                Assert.Equal((uint)i, segment[i * entryWords]);
                Assert.Equal((uint)(1000 + i), segment[i * entryWords + 1]);
                // The double spans words 2 and 3, and joining their bytes in that order rebuilds
                // it, the low word first on a little-endian machine.
                Assert.Equal(1e9 + i, BitConverter.ToDouble(BitConverter.GetBytes(segment[i * entryWords + 2])
                    .Concat(BitConverter.GetBytes(segment[i * entryWords + 3])).ToArray(), 0));
            }
        }

        /// <summary>
        /// Records the pending flag as seen from inside Send; every other member does nothing.
        /// </summary>
        private class WatchingDriver : IDspMsgDriver
        {
            public bool PendingDuringSend;
            public unsafe void Send(byte* pDataOut, uint outByte) { PendingDuringSend = Module1.getAckDspPendingState(); }
            public unsafe void SendAndReceive(byte* pDataOut, uint outByte, byte* pDataIn, uint inByte) { }
            public unsafe void Recieve(byte* pDataIn, uint inByte) { }
            public void Recieve(byte[] pDataIn, uint inByte) { }
            public void Cleanup() { }
            public unsafe _RTL_CRITICAL_SECTION* Get_cs_lock() { return null; }
        }

        [Fact]
        public unsafe void AckIsPendingOnlyWhileASendWaits()
        {
            WatchingDriver driver = new WatchingDriver();
            PCMSG msg = new PCMSG();
            uint word = 1;
            // One segment word on the stack. SendPcMsg sets the flag before Send and clears it in
            // finally, so it reads true inside Send and false after it returns.
            Module1.SendPcMsg(&msg, &word, 1, driver);
            Assert.True(driver.PendingDuringSend);
            Assert.False(HamClassFactoryKrakatoa.Instance.GetDspSystemChannel().GetAckDspPendingState());
        }

        [Fact]
        public unsafe void SecondCleanupOfTheDriverDoesNoHarm()
        {
            IDspMsgDriver driver = HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface();
            // Cleanup must be repeatable, and afterwards the driver holds no lock.
            driver.Cleanup();
            driver.Cleanup();
            Assert.True(driver.Get_cs_lock() == null);
        }
    }
}
