// Runs a simulated sweep on the Krakatoa model for about a second and prints the trace packets.
// Run it from this folder: HamConfig.xml here turns simulation on, and the trace files are read
// from ..\Dependencies\DataFiles.
using System;
using System.Collections.Generic;
using System.Threading;
using AC_IntCommonInterfaces;
using GarvaLix;

class Program
{
    static void Main()
    {
        HamClassFactoryKrakatoa factory = HamClassFactoryKrakatoa.Instance;
        List<TraceDataEventArgs> packets = new List<TraceDataEventArgs>();
        factory.GetDifClass().OnRawTraceData += (sender, e) =>
        {
            lock (packets) packets.Add((TraceDataEventArgs)e);
        };

        IDspChannel channel = factory.GetDspChannel(0);
        channel.StartSweep();
        Thread.Sleep(1000);
        // The timer restarts itself under the collection's lock, so the sweep is stopped there.
        lock (factory.GetDspChannelCollection()) channel.StopSweep();

        lock (packets)
        {
            Console.WriteLine("packets: " + packets.Count);
            for (int i = 0; i < Math.Min(5, packets.Count); i++)
            {
                // After the 16-byte header: driving port, sweep count, start and stop index, then
                // a1, a2, b1, b2 (real, imaginary) of each point.
                byte[] data = packets[i].byteData;
                Console.WriteLine("channel {0} port P{1} points {2}..{3} a1 {4} {5} b1 {6} {7} b2 {8} {9}",
                    (int)packets[i].channelIndex, BitConverter.ToUInt32(data, 16),
                    BitConverter.ToUInt32(data, 24), BitConverter.ToUInt32(data, 28),
                    BitConverter.ToSingle(data, 32), BitConverter.ToSingle(data, 36),
                    BitConverter.ToSingle(data, 48), BitConverter.ToSingle(data, 52),
                    BitConverter.ToSingle(data, 56), BitConverter.ToSingle(data, 60));
            }
        }
        factory.Dispose();
    }
}
