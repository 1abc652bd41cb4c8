/*
 * Reassembles packets that arrive in segments, each led by a PCMSG_HEADER giving the words in that
 * segment and the words still to come, and hands every complete packet to a callback that raises
 * an event on DifClass. PacketController is a small state machine: its CurrentState starts as the
 * single-packet state, which delivers a one-segment packet at once or buffers a first segment and
 * switches to the multi-packet state. The multi-packet state appends each later segment's payload
 * until the last one, then joins the pieces, resets the controller and delivers. DifClass owns
 * three controllers, for trace, info and query-return data, each wired to its own handler, plus an
 * optional data filter and background worker that feed USB packets into the trace path. No lock is
 * taken, so each controller expects its segments in order from one caller at a time; defining
 * TRACE keeps the Trace.Assert call compiled in.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.IO;
using AC_ManagedDspTypes;
using GarvaLix;

namespace GarvaLix
{
    /// <summary>
    /// Carries the two counts copied from a segment header. Both are in 32-bit words, not bytes.
    /// </summary>
    class PacketInfo
    {
        public PacketInfo()
        {
        }

        /// <summary>
        /// Words still to come after this segment; zero marks the segment that completes the
        /// packet.
        /// </summary>
        public UInt32 m_Remain_Segment_Words;
        /// <summary>
        /// Payload words in this segment, not counting the header.
        /// </summary>
        public UInt32 m_Segment_Words;
    }

    partial class ReceiveSinglePacketClass : IReceivePacketState, IDisposable
    {
        /// <summary>
        /// The controller whose segment list, state fields and callback this state reads and
        /// writes.
        /// </summary>
        protected PacketController pController;

        public ReceiveSinglePacketClass(PacketController hostController)
        {
            pController = hostController;
        }

        /// <summary>
        /// A packet whose header has no words still to come is complete and goes to the callback
        /// as header and segment. Otherwise its first segment, header included, starts the
        /// collection and the controller waits for more.
        /// </summary>
        public unsafe void Receive(byte* rawData)
        {
            PCMSG_HEADER* header = (PCMSG_HEADER*)rawData;
            PacketInfo packetInfo = new PacketInfo();
            packetInfo.m_Segment_Words = header->segmentWords;
            packetInfo.m_Remain_Segment_Words = header->remainSegmentWords;

            // The copy takes the header plus its payload, so the header stays at the front of what
            // is delivered or buffered: with segmentWords 10 it is sizeof(PCMSG_HEADER) + 40
            // bytes.
            byte[] packet = new byte[sizeof(PCMSG_HEADER) + packetInfo.m_Segment_Words * sizeof(UInt32)];
            // Reads packet.Length bytes from rawData, so the caller's buffer must hold at least
            // the header and the whole segment it announces.
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)rawData, packet, 0, packet.Length);
            if (packetInfo.m_Remain_Segment_Words == 0)
            {
                pController.OnReceiveCompletePacket(packet);
            }
            else
            {
                // The first segment is kept with its header, so the reassembled packet begins with
                // that header. Switching the state sends the next Receive on this controller to
                // the multi-packet state.
                MemoryStream segmentStream = pController.GetMemoryStream(packet.Length);
                segmentStream.Write(packet, 0, packet.Length);
                pController.SegmentStreams.Add(segmentStream);
                pController.CurrentState = pController.ReceiveMorePacketState;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

    partial class ReceiveMultiPacketClass : IReceivePacketState, IDisposable
    {
        protected PacketController pController;

        /// <summary>
        /// Joins every buffered segment in arrival order. The capacities only presize the result;
        /// from each stream only the bytes up to Position are copied, and ToArray trims to what was
        /// written. Example: a first segment of header plus 40 bytes and a second of 20 bytes give
        /// one array of sizeof(PCMSG_HEADER) + 60 bytes.
        /// </summary>
        protected virtual byte[] GetBytesFromStream()
        {
            int totalBytesRequired = 0;
            foreach ( MemoryStream memStream in pController.SegmentStreams )
            {
                totalBytesRequired += memStream.Capacity;
            }

            MemoryStream returnStream = 
                new MemoryStream(totalBytesRequired);
            foreach ( MemoryStream memStream in pController.SegmentStreams )
            {
                // Each stream is written once and never rewound, so Position equals the bytes
                // written.
                Int64 length = memStream.Position;
                // GetBuffer exposes the stream's own array without a copy; only its first Position
                // bytes are meaningful.
                returnStream.Write(memStream.GetBuffer(), 0,
                    (int)length);
            }

            return returnStream.ToArray();
        }

        public ReceiveMultiPacketClass(PacketController hostController)
        {
            pController = hostController;
        }

        /// <summary>
        /// Adds the segment's words to the collection. The last segment, with no words still to
        /// come, delivers the whole packet and returns the controller to a new packet.
        /// </summary>
        public unsafe void Receive(byte* rawData)
        {
            PCMSG_HEADER* header = (PCMSG_HEADER*)rawData;
            PacketInfo packetInfo = new PacketInfo();
            packetInfo.m_Segment_Words = header->segmentWords;
            packetInfo.m_Remain_Segment_Words = header->remainSegmentWords;

            // Byte count is words times four; segmentWords 5 gives 20 bytes.
            int segmentBytes = (int)packetInfo.m_Segment_Words * sizeof(UInt32);
            byte[] segment = new byte[segmentBytes];
            // header + 1 points just past the header, so only the payload is kept and later
            // headers never enter the packet.
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)(header + 1), segment, 0, segmentBytes);
            MemoryStream segmentStream = pController.GetMemoryStream(segmentBytes);
            segmentStream.Write(segment, 0, segmentBytes);
            pController.SegmentStreams.Add(segmentStream);

            if (packetInfo.m_Remain_Segment_Words == 0)
            {
                // The packet is built before Clear, which empties SegmentStreams. Clear also runs
                // before the callback, so the controller is already back in its single-packet
                // state if the callback throws or sends more data.
                byte[] packet = GetBytesFromStream();
                pController.Clear();
                pController.OnReceiveCompletePacket(packet);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

    partial class DataTraceMultiPacketClass : ReceiveMultiPacketClass
    {
        public DataTraceMultiPacketClass(PacketController hostController)
            : base(hostController)
        {
        }

        /// <summary>
        /// Passes the same flag on to the base; the base call sits in finally so it runs whatever
        /// the try block does.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                try
                {
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }

    /// <summary>
    /// Routes each incoming segment to the current state and holds what the states share: the
    /// segment list, the two state objects and the completion callback.
    /// </summary>
    class PacketController : IDisposable
    {
        /// <summary>
        /// The command type selects the multi-packet class: CT_DATA_TRACE gets
        /// DataTraceMultiPacketClass, every other type ReceiveMultiPacketClass. Both setups start
        /// in the single-packet state.
        /// </summary>
        public PacketController(COMMAND_TYPE commandType, bool isSimulation)
        {
            IsSimulationMode = isSimulation;
            SegmentStreams = new List<System.IO.MemoryStream>(8);
            System.Diagnostics.Trace.Assert(SegmentStreams != null);
            if(commandType == COMMAND_TYPE.CT_DATA_TRACE)
            {
                ReceiveSinglePacketState = 
                    new ReceiveSinglePacketClass(this);
                ReceiveMorePacketState = 
                    new DataTraceMultiPacketClass (this);
            }
            else
            {
                ReceiveSinglePacketState =  
                    new ReceiveSinglePacketClass(this);
                ReceiveMorePacketState = 
                    new ReceiveMultiPacketClass(this);
            }
            CurrentState = ReceiveSinglePacketState;
        }
        /// <summary>
        /// Returns a new stream whose capacity is preset to the bytes the caller is about to write.
        /// </summary>
        public  MemoryStream GetMemoryStream(int byteCount)
        {
            return new MemoryStream(byteCount);
        }

        /// <summary>
        /// Drops the segment list. Receive and Clear both read SegmentStreams, so the controller is
        /// not to be used after this.
        /// </summary>
        public  void Cleanup()
        {
            SegmentStreams = null;
            
        }
        /// <summary>
        /// Delegates to whichever state is current; that state may replace CurrentState before
        /// returning.
        /// </summary>
        public unsafe void Receive(byte * rawData)
        {
            CurrentState.Receive(rawData);
        }

        /// <summary>
        /// Empties each buffered stream, drops them from the list and returns to the single-packet
        /// state, ready for the next packet's first segment.
        /// </summary>
        public void Clear()
        {
            foreach (System.IO.MemoryStream streamItem in SegmentStreams )
            {
                streamItem.SetLength(0);
            }
            SegmentStreams.Clear();
            CurrentState = ReceiveSinglePacketState;
        }

        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                Cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// State that handles the next segment; set by the constructor, by the single-packet state
        /// when more words are to come, and by Clear.
        /// </summary>
        public IReceivePacketState CurrentState;
        public IReceivePacketState ReceiveSinglePacketState;
        public IReceivePacketState ReceiveMorePacketState;

        /// <summary>
        /// One stream per segment of the packet being assembled; the first holds the header as well
        /// as its payload.
        /// </summary>
        public List<System.IO.MemoryStream> SegmentStreams;

        /// <summary>
        /// Invoked with every complete packet, header first.
        /// </summary>
        public ReceiveCompletePacketCallBack OnReceiveCompletePacket;
        public bool IsSimulationMode;
    }


 
    /// <summary>
    ///  class for passing around raw trace data.  This is not processed data. 
    ///  The trace data is created from the received 
    ///  packets into a managed object for transport internally.
    /// </summary>
    public class TraceDataEventArgs : EventArgs
    {
        /// <summary>
        /// Set by OnTraceData from the channel field of the packet's header.
        /// </summary>
        public AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelIndex;
        /// <summary>
        /// The complete reassembled packet, header included.
        /// </summary>
        public byte[] byteData;
    }


    /// <summary>
    ///  class for passing around raw info data. This is not processed data. 
    ///  This is used during debugging,simulation and production both.
    /// </summary>
    public class DspInfoEventArgs : EventArgs
    {
        public byte[] byteData;
    }
    /// <summary>
    /// DifClass will be based on IDif interface. Also DifClass
    /// will internally maintain a DataFilter as shown in the 
    /// main diagram. The DataFilter will be changed based on the boards
    /// set.
    /// </summary>
    public partial class DifClass : System.IDisposable, IDif
    {
        /// <summary>
        /// isStarted belongs to each DifClass instance, and each constructor sets it to false.
        /// </summary>
        protected static DifClass instance = null;
        /// <summary>
        /// Set to true by the first Start call.
        /// </summary>
        private bool isStarted = false;
        /// <summary>
        /// Reassembles trace segments and passes packets to OnTraceData.
        /// </summary>
        PacketController TracepacketController;
        /// <summary>
        /// Reassembles info segments and passes packets to OnInfoData.
        /// </summary>
        PacketController InfoPacketController;
        /// <summary>
        /// Reassembles query and configuration acknowledgements and passes packets to OnQueryData.
        /// </summary>
        PacketController QueryReturnDataPacketController;
        /// <summary>
        /// Native board pointer, set by a constructor or SetDifBoard and nulled by CleanupInternal.
        /// </summary>
        private unsafe void* difBoard;
        private SystemMode systemMode;
        /// <summary>
        /// Created by CreateYodaBridge for the given system mode and subscribed to the background
        /// worker.
        /// </summary>
        private Mobius_USB_Interface.IMobius dataFilter;
        private System.ComponentModel.BackgroundWorker backgroundWorker;

        public virtual event EventHandler OnRawTraceData;
        public virtual event EventHandler OnRawInfoDisplayData;
        public virtual event EventHandler OnGpioStatusChanged;

        /// <summary>
        /// Builds a cancellable worker whose DoWork feeds packets into the trace path, picks the
        /// data filter class by system mode and subscribes the filter to the worker.
        /// </summary>
        public void CreateYodaBridge(int dataSource, SystemMode enumMode)
        {
            backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork +=
            new System.ComponentModel.DoWorkEventHandler(
            this.backgroundWorker_DoWork);

            // A dataSource of 2 sets the flag passed to Subscribe; any other positive value passes
            // false.
            bool isYoda = (dataSource == 2);
            if (enumMode == SystemMode.VESUVIUS_SYSTEM_ID)
            {
                dataFilter = new Mobius_USB_Interface_Vesuvius.DataFilter();
            }
            else if (enumMode == SystemMode.KRAKATOA_SYSTEM_ID)
            {
                dataFilter = new Mobius_USB_Interface_Krakatoa.DataFilter();
            }

            dataFilter.Subscribe(backgroundWorker, isYoda);
        }

        public virtual Mobius_USB_Interface.IMobius GetDataFilter() { return dataFilter; }

        /// <summary>
        /// The worker is run with a packet from the USB data source, which takes the trace path.
        /// </summary>
        private unsafe void backgroundWorker_DoWork(object sender,
            System.ComponentModel.DoWorkEventArgs e)
        {
            // The worker argument must be a byte array holding one segment; any other type fails
            // the cast.
            byte[] packet = (byte[])e.Argument;
            // Pinning keeps the pointer valid while the trace controller reads it; the controller
            // copies whatever it keeps, so nothing refers to the array afterwards.
            fixed (byte* rawData = packet)
            {
                NotifyRawTraceData(rawData);
            }
        }

        /// <summary>
        /// Raises OnRawTraceData with the complete packet and the channel of its header.
        /// </summary>
        public unsafe void OnTraceData(byte[] rawData)
        {
            TraceDataEventArgs traceArgs = new TraceDataEventArgs();
            // The header sits at the start of the packet, so the array must be at least one header
            // long.
            fixed (byte* pData = rawData)
            {
                traceArgs.channelIndex =
                    (AC_ManagedDspTypes.DspConst.CHANNEL_TYPE)((PCMSG_HEADER*)pData)->channel;
            }
            traceArgs.byteData = rawData;
            // Reading the delegate into a local once means a handler removed between the null
            // check and the call cannot leave the call with null.
            EventHandler handler = OnRawTraceData;
            if (handler != null)
            {
                handler(this, traceArgs);
            }
        }

        /// <summary>
        /// Query-return packets raise OnGpioStatusChanged rather than the info event.
        /// </summary>
        public void OnQueryData(byte[] rawData)
        {
            DspInfoEventArgs queryArgs = new DspInfoEventArgs();
            queryArgs.byteData = rawData;
            EventHandler handler = OnGpioStatusChanged;
            if (handler != null)
            {
                handler(this, queryArgs);
            }
        }

        /// <summary>
        /// Only this constructor stores the system mode and can build the bridge. The three
        /// controllers are wired to their handlers; the query-return controller uses CT_INFO, so it
        /// gets the plain multi-packet class.
        /// </summary>
        public unsafe DifClass(int dataSource, bool isSimulation,
            void * pBoard, SystemMode enumMode) : base()
        {
            isStarted = false;
            systemMode = enumMode;
            difBoard = pBoard;

            // With a dataSource of zero or less, no bridge is built and dataFilter stays null.
            // SetDeviceIdx then has no filter to call.
            if (dataSource > 0)
            {
                CreateYodaBridge(dataSource, enumMode);
            }
			
            TracepacketController = new PacketController(
                COMMAND_TYPE.CT_DATA_TRACE, isSimulation);
            TracepacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnTraceData);

            InfoPacketController = new PacketController(
                COMMAND_TYPE.CT_INFO, isSimulation);
            InfoPacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnInfoData);

            QueryReturnDataPacketController = new PacketController(
                COMMAND_TYPE.CT_INFO, isSimulation);
            QueryReturnDataPacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnQueryData);
        }

        /// <summary>
        /// Like the full constructor but with no bridge, so dataFilter stays null and systemMode
        /// keeps its default.
        /// </summary>
        public unsafe DifClass (bool isSimulation,
            void * pBoard)
            : base()
        {
            
            isStarted = false;
            TracepacketController = new PacketController(
                COMMAND_TYPE.CT_DATA_TRACE, isSimulation);
            TracepacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnTraceData);

            InfoPacketController = new PacketController(
                COMMAND_TYPE.CT_INFO, isSimulation);
            InfoPacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnInfoData);

            QueryReturnDataPacketController = new PacketController(
                COMMAND_TYPE.CT_INFO, isSimulation);
            QueryReturnDataPacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnQueryData);

            difBoard = pBoard;
        }

        /// <summary>
        /// Simulation mode is fixed to true for all three controllers.
        /// </summary>
        public unsafe DifClass(void * pBoard) : base()
        {
            isStarted = false;
            TracepacketController = new PacketController(
                COMMAND_TYPE.CT_DATA_TRACE, true);
            TracepacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnTraceData);

            InfoPacketController = new PacketController(
                COMMAND_TYPE.CT_INFO, true);
            InfoPacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnInfoData);

            QueryReturnDataPacketController = new PacketController(
                COMMAND_TYPE.CT_INFO, true);
            QueryReturnDataPacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnQueryData);

            difBoard = pBoard;
        }

        /// <summary>
        /// Simulation is true, and the board comes from the Krakatoa factory.
        /// </summary>
        public unsafe DifClass()
            : base()
        {
            isStarted = false;
            TracepacketController = new PacketController(
                COMMAND_TYPE.CT_DATA_TRACE, true);
            TracepacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnTraceData);

            InfoPacketController = new PacketController(
                COMMAND_TYPE.CT_INFO, true);
            InfoPacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnInfoData);

            QueryReturnDataPacketController = new PacketController(
                COMMAND_TYPE.CT_INFO, true);
            QueryReturnDataPacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnQueryData);

            difBoard =
                HamClassFactoryKrakatoa.Instance.GetDspDriverInterface();
        }

        /// <summary>
        /// Simulation is true; the board comes from the factory for the given mode, and any other
        /// mode leaves difBoard null.
        /// </summary>
        public unsafe DifClass(SystemMode systemMode)
            : base()
        {
            isStarted = false;
            TracepacketController = new PacketController(
                COMMAND_TYPE.CT_DATA_TRACE, true);
            TracepacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnTraceData);

            InfoPacketController = new PacketController(
                COMMAND_TYPE.CT_INFO, true);
            InfoPacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnInfoData);

            QueryReturnDataPacketController = new PacketController(
                COMMAND_TYPE.CT_INFO, true);
            QueryReturnDataPacketController.OnReceiveCompletePacket =
                new ReceiveCompletePacketCallBack(OnQueryData);

            // get the HAM driver object based on system first.
            if (systemMode == SystemMode.VESUVIUS_SYSTEM_ID)
            {
                difBoard = HamClassFactoryVesuvius.Instance.GetDspDriverInterface();
            }
            else if (systemMode == SystemMode.KRAKATOA_SYSTEM_ID)
            {
                difBoard =
                 HamClassFactoryKrakatoa.Instance.GetDspDriverInterface();
            }
        }

        public unsafe void SetDifBoard(void * board)
        {
            difBoard = board;
        }
        /// <summary>
        /// Forwards to the data filter and returns true whatever the filter does.
        /// </summary>
        public virtual bool SetDeviceIdx(UInt32 idx, bool FakeMeasData)
        {
            dataFilter.SetDeviceIdx(idx, FakeMeasData);
            return true;
        }
        public void OnInfoData(byte[] rawData)
        {
            DspInfoEventArgs infoArgs = new DspInfoEventArgs();
            infoArgs.byteData = rawData;
            EventHandler handler = OnRawInfoDisplayData;
            if (handler != null)
            {
                handler(this, infoArgs);
            }
        }

        /// <summary>
        /// Each Notify method hands one segment to its own controller, so the three streams are
        /// assembled independently.
        /// </summary>
        public virtual unsafe void NotifyRawQueryAndConfigAckData(
            byte * rawData)
        {
            QueryReturnDataPacketController.Receive(rawData);
        }

        /// <summary>
        /// Called when new data is received
        /// </summary>
        /// <param name="rawData">data that was received</param>        
        public virtual unsafe void NotifyRawTraceData(byte * rawData)
        {
            TracepacketController.Receive(rawData);
        }

        public virtual unsafe void NotifyRawInfoDisplayData(byte * rawData)
        {
            InfoPacketController.Receive(rawData);
        }

        public virtual void InputFowardData(float[] A1, float[] B1,
            float[] B2, int numPoints)
        {
        }

        public virtual void InputReverseData(float[] A2, float[] B1,
            float[] B2, int numPoints)
        {
        }

        /// <summary>
        /// Releases the controllers, the filter and the worker, nulling each so a second call skips
        /// them. Any exception is logged and the steps after it are skipped.
        /// </summary>
        public unsafe void CleanupInternal()
        {
            try
            {
                if (TracepacketController != null)
                {
                    TracepacketController.Cleanup();
                    TracepacketController = null;
                }

                if (InfoPacketController != null)
                {
                    InfoPacketController.Cleanup();
                    InfoPacketController = null;
                }

                if (QueryReturnDataPacketController != null)
                {
                    QueryReturnDataPacketController.Cleanup();
                    QueryReturnDataPacketController = null;
                }

                if (dataFilter != null)
                {
                    dataFilter.Cleanup();
                    dataFilter = null;
                }

                if (backgroundWorker != null)
                {
                    // CancelAsync only requests cancellation and does not wait for DoWork to
                    // finish.
                    backgroundWorker.CancelAsync();
                    if (backgroundWorker != null)
                    {
                        backgroundWorker.Dispose();
                    }
                    backgroundWorker = null;
                }

                difBoard = null;
            }
            catch (Exception eX)
            {
                AC_EventLog.ManagedEventLog.GetInstance().
                    WriteErrorFromSource(
                    AC_EventLog.ManagedEventLog.LogSources.LOG_SYSTEM,
                    "Exception handled in the Finalizer of the Dif Class : "
                    + eX.Message);
            }
        }
        /// <summary>
        /// The first call marks the instance started; later calls change no state.
        /// </summary>
        public virtual void Start()
        {
            if (!isStarted)
            {
                isStarted = true;
            }
            else
            {
                bool isMobiusStarted = dataFilter != null && dataFilter.IsStarted;
            }
        }

        public virtual void Stop()
        {
        }

        /// <summary>
        /// Cleans up whatever the flag, so a finalizer path and an explicit Dispose do the same
        /// work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            CleanupInternal();
        }

        #region IDisposable member


        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion
    };
}


namespace msclr
{
    internal struct _detail_class
    {
        public struct dummy_struct
        {
            public static readonly string dummy_string = "";
        };

        public static string _safe_true = 
            dummy_struct.dummy_string;
        public static string _safe_false = null;
}
}
