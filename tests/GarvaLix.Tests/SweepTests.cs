/*
 * Tests the Krakatoa factory's DIF object. A running sweep's trace packets are checked word by
 * word against the example trace files. Hand-built messages check how split segments are joined
 * into one packet, and DSP interrupts check which event each command kind raises. Two more tests
 * cover trace-file parsing and the error when trace files are absent. Handlers on the shared
 * factory instance collect events into lists, and TestFolder gives each test the example folder
 * and releases the factories afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GarvaLix;
using Xunit;

namespace GarvaLix.Tests
{
    public class SweepTests : TestFolder
    {
        /// <summary>
        /// The real or imaginary parts (column 1 or 2) of a trace file's points.
        /// </summary>
        private static float[] TraceColumn(string name, int column)
        {
            string[] numbers = File.ReadAllText(Path.Combine(ExampleFolder, "../Dependencies/DataFiles/" + name + ".TXT"))
                .Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Keeps every third token starting at index column, so each point line must give
            // exactly three tokens; for "1e9 0.5 -0.25", column 1 gives 0.5 and column 2 gives
            // -0.25.
            return numbers.Where((number, i) => i % 3 == column)
                .Select(number => float.Parse(number, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void SweepGivesTheDrivingPortsTraceInTheChannelsWindowsPortByPortThenTheOtherChannel()
        {
            CHamClassFactory factory = HamClassFactoryKrakatoa.Instance;
            List<TraceDataEventArgs> packets = new List<TraceDataEventArgs>();
            // Packets arrive from another thread while the test reads the list, so adding takes
            // the same lock that StopSweep's count read takes.
            factory.GetDifClass().OnRawTraceData += (sender, e) => { lock (packets) packets.Add((TraceDataEventArgs)e); };
            // With 42 points, each port's trace comes as two 21-point windows (see start below).
            factory.GetDspChannel(0).NumPoints = 42;
            factory.GetDspChannel(1).NumPoints = 42;

            factory.GetDspChannel(0).StartSweep();
            // Polls up to 500 × 20 ms, about ten seconds, for 20 packets; more may arrive before
            // StopSweep returns, and only the first 20 are checked.
            for (int wait = 0; wait < 500 && packets.Count < 20; wait++)
                Thread.Sleep(20);
            StopSweep(factory, packets);

            // Two windows of 21 points a port, ports one to four, then the other channel.
            string[][] portFiles = { new[] { "A1F", "A1F", "B1F", "B2F" }, new[] { "A2R", "A2R", "B1R", "B2R" } };
            int[] offset = new int[2];
            for (int n = 0; n < 20; n++)
            {
                // Traced for n = 0..19: channel is 0 for n 0–7, 1 for 8–15 and 0 again for 16–19;
                // port steps 1,1,2,2,3,3,4,4; start alternates 0 and 21.
                int channel = n / 8 % 2;
                int port = n / 2 % 4 + 1;
                int start = n % 2 * 21;
                uint[] words = Words(packets[n].byteData);
                Assert.Equal(channel, (int)packets[n].channelIndex);
                // Words 4–7 follow the four-word message header: the port, a count that is the
                // port's place in the channel's pass plus 4 once both channels have run (n = 17
                // gives 4 + 0), and the window's first and last point.
                Assert.Equal(new uint[] { (uint)port, (uint)(n / 16 * 4 + n % 8 / 2), (uint)start, (uint)start + 20 },
                    words.Skip(4).Take(4).ToArray());

                for (int receiver = 0; receiver < 4; receiver++)
                {
                    // Through (port + 1) % 2, ports 1 and 3 take the forward files and ports 2 and
                    // 4 the reverse ones.
                    float[] re = TraceColumn(portFiles[(port + 1) % 2][receiver], 1);
                    float[] im = TraceColumn(portFiles[(port + 1) % 2][receiver], 2);
                    for (int k = 0; k < 21; k++)
                    {
                        int filePoint = offset[channel] + k;
                        // Each point holds eight floats after the eight header words, real then
                        // imaginary for receivers 0–3; k = 1, receiver 2 reads float 8 + 8 + 4 =
                        // 20, at byte 80.
                        float gotRe = BitConverter.ToSingle(packets[n].byteData, (8 + k * 8 + receiver * 2) * 4);
                        float gotIm = BitConverter.ToSingle(packets[n].byteData, (9 + k * 8 + receiver * 2) * 4);
                        // Points past the file's end are expected as NaN.
                        Assert.Equal(filePoint < re.Length ? re[filePoint] : float.NaN, gotRe);
                        Assert.Equal(filePoint < im.Length ? im[filePoint] : float.NaN, gotIm);
                    }
                }
                // Each channel's offset goes 0, 21, then 42 wraps to 0, so every port's two
                // windows read file points 0–41 afresh.
                offset[channel] += 21;
                if (offset[channel] >= 40)
                    offset[channel] = 0;
            }
        }

        [Fact]
        public void MultiSegmentPacketReachesOnRawTraceDataWholeThenANewPacketStarts()
        {
            IDif dif = HamClassFactoryKrakatoa.Instance.GetDifClass();
            List<TraceDataEventArgs> packets = new List<TraceDataEventArgs>();
            dif.OnRawTraceData += (sender, e) => packets.Add((TraceDataEventArgs)e);

            // remainWords counts the words still to come: 5 after [1, 2] covers [3, 4, 5] and then
            // [6, 7], and nothing is raised until a segment reports 0 remaining.
            NotifyRawTraceData(dif, Message(COMMAND_TYPE.CT_DATA_TRACE, 1, 5, 1, 2));
            NotifyRawTraceData(dif, Message(COMMAND_TYPE.CT_DATA_TRACE, 1, 2, 3, 4, 5));
            Assert.Empty(packets);
            NotifyRawTraceData(dif, Message(COMMAND_TYPE.CT_DATA_TRACE, 1, 0, 6, 7));
            NotifyRawTraceData(dif, Message(COMMAND_TYPE.CT_DATA_TRACE, 0, 0, 9));

            Assert.Equal(2, packets.Count);
            // Channel word 1 maps to CH2 and 0 to CH1; the finished packet carries a four-word
            // header and then every joined segment word.
            Assert.Equal(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH2, packets[0].channelIndex);
            Assert.Equal(new uint[] { 1, 2, 3, 4, 5, 6, 7 }, Words(packets[0].byteData).Skip(4).ToArray());
            Assert.Equal(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH1, packets[1].channelIndex);
            Assert.Equal(new uint[] { 9 }, Words(packets[1].byteData).Skip(4).ToArray());
        }

        [Fact]
        public unsafe void DspInterruptHandsTheMessageOnByKindAndOnlyWithItsSignature()
        {
            CHamClassFactory factory = HamClassFactoryKrakatoa.Instance;
            IDif dif = factory.GetDifClass();
            List<string> raised = new List<string>();
            dif.OnRawTraceData += (sender, e) => raised.Add("trace");
            // Records word 6 of the info message, which the assertion expects to be 3 after the
            // fill call below.
            dif.OnRawInfoDisplayData += (sender, e) => raised.Add("info " + Words(((DspInfoEventArgs)e).byteData)[6]);
            dif.OnGpioStatusChanged += (sender, e) => raised.Add("query");

            TRACE_PER_POINT* points = stackalloc TRACE_PER_POINT[1];
            Module1.fill_msg_with_notused_values(3, 3, 0, 0, 0, 1, points, 1);
            CDifBoard* board = factory.GetDspDriverInterface();
            // A signature other than DSP_SIGNATURE is expected to raise nothing, so the list
            // starts with the next call's info event.
            Module1.interrupt_from_dsp(0xA5A4U, (byte)COMMAND_TYPE.CT_INFO, board);
            Module1.interrupt_from_dsp(Module1.DSP_SIGNATURE, (byte)COMMAND_TYPE.CT_INFO, board);
            Module1.interrupt_from_dsp(Module1.DSP_SIGNATURE, (byte)COMMAND_TYPE.CT_PASS_THROUGH_READ, board);
            Module1.interrupt_from_dsp(Module1.DSP_SIGNATURE, (byte)COMMAND_TYPE.CT_DATA_TRACE, board);

            // CT_PASS_THROUGH_READ reaches OnGpioStatusChanged, and the events appear in the order
            // of the interrupts.
            Assert.Equal(new[] { "info 3", "query", "trace" }, raised);
        }

        [Fact]
        public unsafe void TraceFileMayHoldAPointALine()
        {
            string file = Path.GetTempFileName();
            // One CRLF and one LF line end, so both kinds must end a point.
            File.WriteAllText(file, "1e9 0.5 -0.25\r\n2e9 1.5 -1.25\n");
            using (DifTestClass dif = new DifTestClass(SystemMode.KRAKATOA_MODE))
            {
                // The same file serves all four receivers, so b2 of point 1 must hold the second
                // line's real and imaginary values.
                dif.ImportTraceData(file, file, file, file, AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE.PORT_1);
                Assert.Equal(2, DifTestClass.fileNumPoints);
                TRACE_PER_POINT* points = dif.GetPortBuffer(AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE.PORT_1);
                Assert.Equal(1.5f, points[1].b2.re);
                Assert.Equal(-1.25f, points[1].b2.im);
            }
            File.Delete(file);
        }

        [Fact]
        public void MissingTraceFileFailsWithTheReadersError()
        {
            // Simulation is on in a folder that holds only the config, so the trace files it reads
            // are absent.
            HamConfig config = new HamConfig();
            config.UseSimulatedData = true;
            EnterConfigFolder(config);
            using (CHamClassFactory factory = new HamClassFactoryKrakatoa())
            {
                Assert.ThrowsAny<IOException>(() => factory.GetDifClass());
                // A second call fails the same way, so a failed first attempt leaves nothing that
                // GetDifClass returns later.
                Assert.ThrowsAny<IOException>(() => factory.GetDifClass());
            }
        }
    }
}
