/*
 * Checks how a factory is configured and what it builds. The tests that need a config put one in
 * the working folder through EnterConfigFolder and then construct a factory with new, while the
 * simulation tests use the shared instances. They cover reading HamConfig, refusing a file of
 * another type, the classes chosen for simulation and for the USB data source, the path a packet
 * takes from the USB worker to the IDif's event, the channel's point window, and what Dispose
 * releases.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using AC_IntCommonInterfaces;
using GarvaLix;
using Xunit;

namespace GarvaLix.Tests
{
    public class FactoryTests : TestFolder
    {
        /// <summary>
        /// Turns simulation off and picks data source 2, which the USB test below shows gives
        /// channels backed by the model's Mobius objects.
        /// </summary>
        private static HamConfig UsbConfig()
        {
            HamConfig config = new HamConfig();
            config.UseSimulatedData = false;
            config.DataSource = 2;
            return config;
        }

        [Fact]
        public void FactoryReadsHamConfigFromTheWorkingFolder()
        {
            HamConfig config = UsbConfig();
            config.DataSource = 3;
            config.UseFakeMeasData = true;
            config.BypassPhaseLckCheck = true;
            // The config is written before the factory is built, because the constructor reads
            // HamConfig from the working folder; each value must come back through the factory's
            // getters.
            EnterConfigFolder(config);

            using (HamClassFactoryVesuvius factory = new HamClassFactoryVesuvius())
            {
                Assert.False(factory.IsSimulationMode());
                Assert.Equal(3, factory.DataSource());
                Assert.True(factory.IsFakeMeasData());
                Assert.True(factory.IsBypassPhaseLckCheck());
            }
        }

        [Serializable]
        public class NotAConfig
        {
            public static bool Made;
            [OnDeserialized] private void Deserialized(StreamingContext context) { Made = true; }
        }

        [Fact]
        public void SerializerReadsOnlyAHamConfigAndFromTheFileThatFileNameChooses()
        {
            EnterConfigFolder(UsbConfig());
            Serializer<HamConfig> serializer = new Serializer<HamConfig>("Other");
            // The name given at construction is replaced, so the file written as HamConfig is read
            // and its DataSource 2 comes back.
            serializer.FileName = "HamConfig";
            Assert.Equal(2, serializer.Deserialize().DataSource);

            // NotAConfig is serializable and has an OnDeserialized hook. The factory must fail
            // with a SerializationException before any NotAConfig is built, which Made staying
            // false shows.
            EnterConfigFolder(new NotAConfig());
            Assert.ThrowsAny<SerializationException>(() => new HamClassFactoryKrakatoa());
            Assert.False(NotAConfig.Made);
        }

        [Fact]
        public void DifWithoutADataSourceStartsTwice()
        {
            HamConfig config = UsbConfig();
            config.DataSource = 0;
            EnterConfigFolder(config);
            // Data source 0 with simulation off: a second Start on the same IDif must not throw.
            using (CHamClassFactory factory = new HamClassFactoryKrakatoa())
            {
                IDif dif = factory.GetDifClass();
                dif.Start();
                dif.Start();
            }
        }

        [Fact]
        public void SimulationGivesTwoChannelsOfEachModelsOwnClass()
        {
            CHamClassFactory krakatoa = HamClassFactoryKrakatoa.Instance;
            // The shared instances give a DifTestClass, the same object on each call, and each
            // model's collection gives two distinct channels of that model's own channel class.
            Assert.IsType<DifTestClass>(krakatoa.GetDifClass());
            Assert.Same(krakatoa.GetDifClass(), krakatoa.GetDifClass());
            Assert.IsType<DspChannelKrakatoa>(krakatoa.GetDspChannel(0));
            Assert.IsType<DspChannelKrakatoa>(krakatoa.GetDspChannel(1));
            Assert.NotSame(krakatoa.GetDspChannel(0), krakatoa.GetDspChannel(1));

            CHamClassFactory vesuvius = HamClassFactoryVesuvius.Instance;
            Assert.IsType<DspChannelVesuvius>(vesuvius.GetDspChannel(0));
            Assert.IsType<DspChannelVesuvius>(vesuvius.GetDspChannel(1));
        }

        [Fact]
        public void UsbDataSourceChannelsCarryTheModelsMobiusObjects()
        {
            EnterConfigFolder(UsbConfig());
            using (CHamClassFactory factory = new HamClassFactoryKrakatoa())
            {
                IDspChannel channel = factory.GetDspChannel(1);
                Assert.IsType<Mobius_USB_Interface_Krakatoa.DspExec>(channel.Execute);
                Assert.IsType<Mobius_USB_Interface_Krakatoa.DspConfig>(channel.Config);
                Assert.IsType<Mobius_USB_Interface_Krakatoa.DspQuery>(channel.Query);
                AssertDeviceIdxAndPacketsReachTheDif((DifClass)factory.GetDifClass());
            }
            using (CHamClassFactory factory = new HamClassFactoryVesuvius())
            {
                IDspChannel channel = factory.GetDspChannel(0);
                Assert.IsType<Mobius_USB_Interface_Vesuvius.DspExec>(channel.Execute);
                Assert.IsType<Mobius_USB_Interface_Vesuvius.DspConfig>(channel.Config);
                Assert.IsType<Mobius_USB_Interface_Vesuvius.DspQuery>(channel.Query);
                Assert.IsType<Mobius_USB_Interface_Vesuvius.DataFilter>(((DifClass)factory.GetDifClass()).GetDataFilter());
            }
        }

        private static void AssertDeviceIdxAndPacketsReachTheDif(DifClass dif)
        {
            Mobius_USB_Interface_Krakatoa.DataFilter filter =
                Assert.IsType<Mobius_USB_Interface_Krakatoa.DataFilter>(dif.GetDataFilter());
            dif.SetDeviceIdx(5, true);
            Assert.Equal(5u, filter.DeviceIdx);
            Assert.True(filter.FakeMeasData);
            Assert.True(filter.IsYoda);

            TraceDataEventArgs received = null;
            ManualResetEvent done = new ManualResetEvent(false);
            dif.OnRawTraceData += (sender, e) => { received = (TraceDataEventArgs)e; done.Set(); };
            // The worker runs on another thread, so the handler signals an event that the test
            // waits on for up to five seconds.
            filter.Worker.RunWorkerAsync(Message(COMMAND_TYPE.CT_DATA_TRACE, 1, 0, 7, 8));
            Assert.True(done.WaitOne(5000));
            Assert.Equal(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH2, received.channelIndex);
            // Header channel 1 maps to CH2. byteData holds the header words (kind, channel, two
            // segment words, none remaining) followed by the segment words 7 and 8.
            Assert.Equal(new uint[] { (uint)COMMAND_TYPE.CT_DATA_TRACE, 1, 2, 0, 7, 8 }, Words(received.byteData));
        }

        [Fact]
        public void ChannelWindowFollowsNumPointsAndClampsAtTheLastPoint()
        {
            IDspChannel channel = HamClassFactoryKrakatoa.Instance.GetDspChannel(0);
            Assert.Equal(0, channel.StartIndex);
            Assert.Equal(200, channel.StopIndex);

            channel.NumPoints = 10;
            Assert.Equal(10, channel.NumProcessPoints);
            Assert.Equal(0, channel.StartIndex);
            Assert.Equal(9, channel.StopIndex);

            // Raising NumPoints to 100 leaves the window at 10 points, but the last-point limit
            // becomes 99, so a start of 500 and a stop of 100 both clamp to 99.
            channel.NumPoints = 100;
            Assert.Equal(10, channel.NumProcessPoints);
            Assert.Equal(9, channel.StopIndex);

            channel.StartIndex = 500;
            channel.StopIndex = 100;
            Assert.Equal(99, channel.StartIndex);
            Assert.Equal(99, channel.StopIndex);
        }

        [Fact]
        public unsafe void DisposeReleasesTheDifTheDriverAndTheBoard()
        {
            CHamClassFactory factory = HamClassFactoryKrakatoa.Instance;
            IDif dif = factory.GetDifClass();
            IDspMsgDriver driver = factory.GetMsgDriverInterface();
            CDifBoard* board = factory.GetDspDriverInterface();
            // The board holds a GCHandle to the factory that made it; interrupt_from_dsp follows
            // this handle back to the IDif.
            Assert.Same(factory, System.Runtime.InteropServices.GCHandle.FromIntPtr(board->factory).Target);

            // After Dispose the driver's lock is gone, the old IDif fails on a trace packet, and
            // the next requests build a new IDif and a new driver.
            factory.Dispose();

            Assert.True(driver.Get_cs_lock() == null);
            Assert.Throws<NullReferenceException>(() => NotifyRawTraceData(dif, Message(COMMAND_TYPE.CT_DATA_TRACE, 0, 0)));
            Assert.NotSame(dif, factory.GetDifClass());
            Assert.NotSame(driver, factory.GetMsgDriverInterface());
        }
    }
}
