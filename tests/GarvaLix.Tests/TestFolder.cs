/*
 * Base class for the tests. It finds the example Sweep folder once and makes it the working folder
 * for each test. On Dispose it releases both singleton factories there before restoring the folder
 * the run started in. Helpers build and read DSP messages as arrays of 32-bit words and stop a
 * running sweep. Tests run one at a time because the working folder and the factory instances are
 * process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;
using System.Threading;
using GarvaLix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarvaLix.Tests
{
    /// <summary>
    /// Each test runs in the example's working folder (simulation on, trace files beside it) and
    /// leaves both factories released.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        /// <summary>
        /// Found once from the test binary's folder and shared by every test.
        /// </summary>
        protected static readonly string ExampleFolder = FindExampleFolder();
        private readonly string startFolder = Environment.CurrentDirectory;

        protected TestFolder()
        {
            Environment.CurrentDirectory = ExampleFolder;
        }

        public void Dispose()
        {
            // Factories are released from the example folder even when a test moved elsewhere, as
            // EnterConfigFolder does; the start folder is restored last.
            Environment.CurrentDirectory = ExampleFolder;
            HamClassFactoryKrakatoa.Instance.Dispose();
            HamClassFactoryVesuvius.Instance.Dispose();
            Environment.CurrentDirectory = startFolder;
        }

        private static string FindExampleFolder()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs parent folders until one holds examples/Sweep/HamConfig.xml; past the root
            // Parent is null and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "examples/Sweep/HamConfig.xml")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "examples/Sweep");
        }

        /// <summary>
        /// Makes a new working folder holding only a HamConfig.xml written as the factory writes it.
        /// </summary>
        protected static void EnterConfigFolder(object config)
        {
            // A fresh GUID-named temp folder for each call, so no trace files sit beside the
            // config.
            string folder = Path.Combine(Path.GetTempPath(), "garvalix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            using (FileStream file = new FileStream(Path.Combine(folder, "HamConfig.xml"), FileMode.Create))
                new SoapFormatter().Serialize(file, config);
            Environment.CurrentDirectory = folder;
        }

        protected static unsafe uint[] ReadMessage(IDspMsgDriver driver, out PCMSG_HEADER header)
        {
            PCMSG_HEADER received;
            // Reads the fixed-size header first and then exactly segmentWords × 4 payload bytes;
            // the header says how much follows, so the order matters.
            driver.Recieve((byte*)&received, (uint)sizeof(PCMSG_HEADER));
            header = received;
            byte[] segment = new byte[received.segmentWords * 4];
            driver.Recieve(segment, (uint)segment.Length);
            return Words(segment);
        }

        protected static unsafe void NotifyRawTraceData(IDif dif, byte[] message)
        {
            // Pinning keeps the array from moving while the DIF reads through the raw pointer.
            fixed (byte* rawData = message)
                dif.NotifyRawTraceData(rawData);
        }

        protected static uint[] Words(byte[] bytes)
        {
            // Bytes past a multiple of four are dropped: 10 bytes give 2 words.
            uint[] words = new uint[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, words, 0, words.Length * 4);
            return words;
        }

        protected static byte[] Message(COMMAND_TYPE kind, uint channel, uint remainWords, params uint[] segment)
        {
            // Header words are kind, channel, segment length and words still to follow;
            // Message(kind, 1, 5, 1, 2) gives 6 words, 24 bytes, with word 2 = 2.
            uint[] words = new uint[4 + segment.Length];
            words[0] = (uint)kind;
            words[1] = channel;
            words[2] = (uint)segment.Length;
            words[3] = remainWords;
            segment.CopyTo(words, 4);
            byte[] bytes = new byte[words.Length * 4];
            Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// The sweep's timer restarts itself under the channel collection's lock, so the sweep is
        /// stopped there, again until no packet comes.
        /// </summary>
        protected static void StopSweep(CHamClassFactory factory, List<TraceDataEventArgs> packets)
        {
            int count;
            do
            {
                // The count is taken before stopping, so a packet that lands during the stop or
                // the 50 ms sleep makes the loop run again.
                lock (packets) count = packets.Count;
                lock (factory.GetDspChannelCollection()) factory.GetDspChannel(0).StopSweep();
                Thread.Sleep(50);
            } while (count != packets.Count);
        }
    }
}
