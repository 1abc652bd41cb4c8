/*
 * Builds DSP channel objects for simulated and USB-backed hardware, and packs TBS frequency tables
 * into outgoing messages. Each channel class keeps sweep geometry (point count, processed point
 * count, start/stop window) together with query, config and exec objects, and it starts or stops
 * sweeps through an IDif. The two collection classes create one channel for each enum value from
 * CH1 to CH2. Each of those channels is either a simulated channel or a DspChannel wired to USB
 * interface objects built from the IDif's data filter. DspTbsQuery and DspTbsConfig forward
 * message traffic to a DspQuery, which DspSystemChannel shares between the two on CH1, and
 * CircularPorts hands out ports in a fixed rotating order.
 */
using System;
using System.Collections.Generic;

namespace GarvaLix
{
    /// <summary>
    /// Relays message sends and reads for one channel to a DspQuery; it keeps no message state of
    /// its own.
    /// </summary>
    class DspTbsQuery : AC_IntCommonInterfaces.IDspTbsQuery
    {
        private AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelNumber;
        /// <summary>
        /// Target of every forwarded call; only the two-argument constructor assigns it.
        /// </summary>
        private DspQuery dspQuery;

        /// <summary>
        /// Rebuilds a structure of the given type from the leading bytes of the array, so extra
        /// trailing bytes are ignored; e.g. a 16-byte structure read from a 20-byte array uses
        /// bytes 0 to 15. An array shorter than Marshal.SizeOf(anytype) throws before any memory is
        /// allocated.
        /// </summary>
        static object RawDeserialize(byte[] rawdatas, Type anytype)
        {
            unsafe
            {
                int rawsize = System.Runtime.InteropServices.Marshal.SizeOf(anytype);
                if (rawsize > rawdatas.Length)
                {
                    throw new Exception("Size too small");
                }

                // PtrToStructure reads from a pointer, so the bytes are staged in a temporary
                // unmanaged buffer, which is released once the structure object has been built.
                IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(rawsize);
                System.Runtime.InteropServices.Marshal.Copy(rawdatas, 0, buffer, rawsize);

                object retobj = System.Runtime.InteropServices.Marshal.PtrToStructure(buffer, anytype);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);

                return retobj;

            } // unsafe
        }

        /// <summary>
        /// Passes a message header pointer and a segment of totalSegmentWord 32-bit words to the
        /// DspQuery; both pointers must stay valid and unmoved until the call returns.
        /// </summary>
        unsafe void Send(PCMSG* pMsg, uint* pSegment, int totalSegmentWord)
        {
            this.dspQuery.Send(pMsg, pSegment, totalSegmentWord);
        }

        /// <summary>
        /// The read methods fill the caller's buffer or header through the DspQuery, passing len
        /// through unchanged.
        /// </summary>
        void ReadPcMsgSegmentData(byte[] pRawData, int len)
        {
            this.dspQuery.ReadPcMsgSegmentData(pRawData, len);
        }

        unsafe void ReadPcMsgHeader(PCMSG_HEADER* pcMsgHdr, int len)
        {
            this.dspQuery.ReadPcMsgHeader(pcMsgHdr, len);
        }


        public DspTbsQuery() { }

        /// <summary>
        /// Used by the Vesuvius and Krakatoa channels and by DspSystemChannel, each handing over a
        /// query object it also uses elsewhere, so both objects talk through the same DspQuery.
        /// </summary>
        public DspTbsQuery(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE ch, DspQuery dspQueryObj)
        {
            channelNumber = ch;
            dspQuery = dspQueryObj;
        }

        public DspTbsQuery(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE ch)
        {
            this.channelNumber = ch;
        }
    }

    /// <summary>
    /// One measurement channel: it holds the sweep window settings and the query, config and exec
    /// objects, and it starts and stops sweeps through the IDif it was given.
    /// </summary>
    public class DspChannel : AC_IntCommonInterfaces.IDspChannel
    {
        /// <summary>
        /// numPoints is the trace length, startIndex and stopIndex bound a window that the setters
        /// keep below numPoints, and numProcessPoints is a processed count that the NumPoints
        /// setter caps at numPoints.
        /// </summary>
        private int numPoints;
        private int startIndex;
        private int stopIndex;
        private int sweepCount;
        private int tracePointOffset;
        private int numProcessPoints;
        private AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelNumber;
        private AC_IntCommonInterfaces.IDspExec dspExec;
        private AC_IntCommonInterfaces.IDspConfig dspConfig;
        private AC_IntCommonInterfaces.IDspQuery dspQuery;
        private AC_IntCommonInterfaces.IDspTbsQuery dspTbsQuery;

        private IDif difClass;

        
        /// <summary>
        /// Takes already-built config, exec and query objects and keeps the channel value exactly
        /// as given, with no CH2 remapping.
        /// </summary>
        public DspChannel(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelNumber, AC_IntCommonInterfaces.IDspConfig dspConfig, AC_IntCommonInterfaces.IDspExec dspExec, AC_IntCommonInterfaces.IDspQuery dspQuery, IDif difClass)
        {
            // Order matters because the setters depend on each other. Setting NumPoints to 201
            // while NumProcessPoints is still 0 leaves stopIndex at -1. Then NumProcessPoints
            // becomes 21, StartIndex 0, and StopIndex 200, which is below 201 and so is kept. The
            // result is 201 points, 21 processed points, and a window from 0 to 200.
            this.NumPoints = 201;
            this.NumProcessPoints = 21;
            this.StartIndex = 0;
            this.StopIndex = this.NumPoints - 1;
            this.tracePointOffset = 0;
            this.channelNumber = channelNumber;
            this.dspExec = dspExec;
            this.dspConfig = dspConfig;
            this.dspQuery = dspQuery;
            this.difClass = difClass;
        }


        /// <summary>
        /// Leaves every field at its default, so Query, Config and Execute throw until the fields
        /// are set some other way.
        /// </summary>
        public DspChannel() { }


        /// <summary>
        /// Builds its own exec, config, query and TBS query objects for the channel after any CH2
        /// request has been remapped.
        /// </summary>
        public DspChannel(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelNumber, IDif difClass)
        {
            this.NumPoints = 201;
            this.NumProcessPoints = 21;
            this.StartIndex = 0;
            this.StopIndex = this.NumPoints - 1;
            this.tracePointOffset = 0;

            // A CH2 request is stored and passed on as CH1, so a channel built here always
            // addresses CH1 even when the collection asks for CH2.
            if(channelNumber == AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH2)
                channelNumber = AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH1;
            this.channelNumber = channelNumber;

            // The sub-objects receive the remapped value, so they agree with ChannelNumber.
            this.dspExec = new DspExec(channelNumber);
            this.dspConfig = new DspConfig(channelNumber);
            this.dspQuery = new DspQuery(channelNumber);
            this.dspTbsQuery = new DspTbsQuery(channelNumber);

            this.difClass = difClass;
        }

        /// <summary>
        /// Throws instead of returning null, so a caller sees at once that the channel was built
        /// without a query object; Config and Execute below follow the same pattern.
        /// </summary>
        public virtual AC_IntCommonInterfaces.IDspQuery Query
        {
            get
            {
                if(this.dspQuery == null)
                    throw new NullReferenceException("No Query Object in this Channel");

                return this.dspQuery;
            }
        }

        public virtual AC_IntCommonInterfaces.IDspConfig Config
        {
            get
            {
                if(this.dspConfig == null)
                    throw new NullReferenceException("No Config Object in this Channel");
                return this.dspConfig;
            }
        }

        public virtual AC_IntCommonInterfaces.IDspExec Execute
        {
            get
            {
                if(this.dspExec == null)
                    throw new NullReferenceException("No Exec Object in this Channel");
                return this.dspExec;
            }
        }

        /// <summary>
        /// Changing the point count also resets the window to start at 0 and end at
        /// NumProcessPoints - 1. For example, NumPoints = 101 with 21 processed points gives a
        /// window from 0 to 20.
        /// </summary>
        public virtual int NumPoints
        {
            get { return this.numPoints; }
            set
            {
                this.numPoints = value;

                // Caps the processed count at the new length. For example, NumPoints = 10 with 21
                // processed points makes NumProcessPoints 10 and the window 0 to 9.
                if(this.numPoints < this.NumProcessPoints) 
                    this.NumProcessPoints = this.numPoints;

                this.StartIndex = 0;
                this.StopIndex = this.NumProcessPoints - 1;
            }
        }

        public virtual int NumProcessPoints { get { return this.numProcessPoints; } set { this.numProcessPoints = value; } }
        public virtual int TracePointOffset { get { return this.tracePointOffset; } set { this.tracePointOffset = value; } }

        /// <summary>
        /// Any value at or above NumPoints is clamped to NumPoints - 1 (500 becomes 200 when there
        /// are 201 points); values below that, including negative ones, are stored unchanged.
        /// StopIndex follows the same rule.
        /// </summary>
        public virtual int StartIndex
        {
            get { return this.startIndex; }
            set
            {
                if(value >= this.NumPoints)
                    this.startIndex = this.NumPoints - 1;
                else
                    this.startIndex = value;
            }
        }

        public virtual int StopIndex
        {
            get { return this.stopIndex; }
            set
            {
                if(value >= this.NumPoints)
                    this.stopIndex = this.NumPoints - 1;
                else
                    this.stopIndex = value;
            }
        }

        public virtual int SweepCount { get { return this.sweepCount; } set { this.sweepCount = value; } }

        public virtual AC_ManagedDspTypes.DspConst.CHANNEL_TYPE ChannelNumber { get { return this.channelNumber; } }

        /// <summary>
        /// Sweeps are driven through the IDif rather than through the Execute object; StopSweep
        /// mirrors this.
        /// </summary>
        public virtual void StartSweep()
        {
            this.difClass.Start();
        }

        public virtual void StopSweep()
        {
            this.difClass.Stop();
        }

        public virtual void SetFrequencyList(double[] frequencyList)
        {
        }
    }


    /// <summary>
    /// Same state and rules as DspChannel, but its own two-argument constructor builds
    /// Vesuvius-specific exec, config and query objects.
    /// </summary>
    public class DspChannelVesuvius : AC_IntCommonInterfaces.IDspChannel
    {
        private int numPoints;
        private int startIndex;
        private int stopIndex;
        private int sweepCount;
        private int tracePointOffset;
        private int numProcessPoints;
        private AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelNumber;
        private AC_IntCommonInterfaces.IDspExec dspExec;
        private AC_IntCommonInterfaces.IDspConfig dspConfig;
        private AC_IntCommonInterfaces.IDspQuery dspQuery;
        private AC_IntCommonInterfaces.IDspTbsQuery dspTbsQuery;

        private IDif difClass;


        /// <summary>
        /// Like the matching DspChannel constructor, it keeps the channel as given and does not
        /// create a TBS query object.
        /// </summary>
        public DspChannelVesuvius(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelNumber, AC_IntCommonInterfaces.IDspConfig dspConfig, AC_IntCommonInterfaces.IDspExec dspExec, AC_IntCommonInterfaces.IDspQuery dspQuery, IDif difClass)
        {
            this.NumPoints = 201;
            this.NumProcessPoints = 21;
            this.StartIndex = 0;
            this.StopIndex = this.NumPoints - 1;
            this.tracePointOffset = 0;
            this.channelNumber = channelNumber;
            this.dspExec = dspExec;
            this.dspConfig = dspConfig;
            this.dspQuery = dspQuery;
            this.difClass = difClass;
        }


        /// <summary>
        /// Used by the Vesuvius collection in simulation mode; CH2 is remapped to CH1 before any
        /// sub-object is built.
        /// </summary>
        public DspChannelVesuvius(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelNumber, IDif difClass)
        {
            this.NumPoints = 201;
            this.NumProcessPoints = 21;
            this.StartIndex = 0;
            this.StopIndex = this.NumPoints - 1;
            this.tracePointOffset = 0;

            if (channelNumber == AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH2)
                channelNumber = AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH1;
            this.channelNumber = channelNumber;

            this.dspExec = new DspExecVesuvius(channelNumber);
            this.dspConfig = new DspConfigVesuvius(channelNumber);
            // The concrete query object is held in a local so the same instance can be both the
            // channel's Query and the DspTbsQuery's forwarding target.
            DspQueryVesuvius dspQuery = new DspQueryVesuvius(channelNumber);
            this.dspQuery = dspQuery;
            this.dspTbsQuery = new DspTbsQuery(channelNumber, dspQuery);

            this.difClass = difClass;
        }

        public virtual AC_IntCommonInterfaces.IDspQuery Query
        {
            get
            {
                if (this.dspQuery == null)
                    throw new NullReferenceException("No Query Object in this Channel");

                return this.dspQuery;
            }
        }

        public virtual AC_IntCommonInterfaces.IDspConfig Config
        {
            get
            {
                if (this.dspConfig == null)
                    throw new NullReferenceException("No Config Object in this Channel");
                return this.dspConfig;
            }
        }

        public virtual AC_IntCommonInterfaces.IDspExec Execute
        {
            get
            {
                if (this.dspExec == null)
                    throw new NullReferenceException("No Exec Object in this Channel");
                return this.dspExec;
            }
        }

        public virtual int NumPoints
        {
            get { return this.numPoints; }
            set
            {
                this.numPoints = value;

                if (this.numPoints < this.NumProcessPoints)
                    this.NumProcessPoints = this.numPoints;

                this.StartIndex = 0;
                this.StopIndex = this.NumProcessPoints - 1;
            }
        }

        public virtual int NumProcessPoints { get { return this.numProcessPoints; } set { this.numProcessPoints = value; } }
        public virtual int TracePointOffset { get { return this.tracePointOffset; } set { this.tracePointOffset = value; } }

        public virtual int StartIndex
        {
            get { return this.startIndex; }
            set
            {
                if (value >= this.NumPoints)
                    this.startIndex = this.NumPoints - 1;
                else
                    this.startIndex = value;
            }
        }

        public virtual int StopIndex
        {
            get { return this.stopIndex; }
            set
            {
                if (value >= this.NumPoints)
                    this.stopIndex = this.NumPoints - 1;
                else
                    this.stopIndex = value;
            }
        }

        public virtual int SweepCount { get { return this.sweepCount; } set { this.sweepCount = value; } }

        public virtual AC_ManagedDspTypes.DspConst.CHANNEL_TYPE ChannelNumber { get { return this.channelNumber; } }

        public virtual void StartSweep()
        {
            this.difClass.Start();
        }

        public virtual void StopSweep()
        {
            this.difClass.Stop();
        }

        public virtual void SetFrequencyList(double[] frequencyList)
        {
        }
    }

    /// <summary>
    /// Same state and rules as DspChannel, with Krakatoa-specific sub-objects; it has only the
    /// two-argument constructor.
    /// </summary>
    public class DspChannelKrakatoa : AC_IntCommonInterfaces.IDspChannel
    {
        private int numPoints;
        private int startIndex;
        private int stopIndex;
        private int sweepCount;
        private int tracePointOffset;
        private int numProcessPoints;
        private AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelNumber;
        private AC_IntCommonInterfaces.IDspExec dspExec;
        private AC_IntCommonInterfaces.IDspConfig dspConfig;
        private AC_IntCommonInterfaces.IDspQuery dspQuery;
        private AC_IntCommonInterfaces.IDspTbsQuery dspTbsQuery;

        private IDif difClass;

        public DspChannelKrakatoa(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelNumber, IDif difClass)
        {
            this.NumPoints = 201;
            this.NumProcessPoints = 21;
            this.StartIndex = 0;
            this.StopIndex = this.NumPoints - 1;
            this.tracePointOffset = 0;

            if (channelNumber == AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH2)
                channelNumber = AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH1;
            this.channelNumber = channelNumber;

            this.dspExec = new DspExecKrakatoa(channelNumber);
            this.dspConfig = new DspConfigKrakatoa(channelNumber);
            // As in the Vesuvius channel, one query instance serves both Query and the TBS query,
            // so their traffic goes through the same object.
            DspQueryKrakatoa dspQuery = new DspQueryKrakatoa(channelNumber);
            this.dspQuery = dspQuery;
            this.dspTbsQuery = new DspTbsQuery(channelNumber, dspQuery);

            this.difClass = difClass;
        }

        public virtual AC_IntCommonInterfaces.IDspQuery Query
        {
            get
            {
                if (this.dspQuery == null)
                    throw new NullReferenceException("No Query Object in this Channel");

                return this.dspQuery;
            }
        }

        public virtual AC_IntCommonInterfaces.IDspConfig Config
        {
            get
            {
                if (this.dspConfig == null)
                    throw new NullReferenceException("No Config Object in this Channel");
                return this.dspConfig;
            }
        }

        public virtual AC_IntCommonInterfaces.IDspExec Execute
        {
            get
            {
                if (this.dspExec == null)
                    throw new NullReferenceException("No Exec Object in this Channel");
                return this.dspExec;
            }
        }

        public virtual int NumPoints
        {
            get { return this.numPoints; }
            set
            {
                this.numPoints = value;

                if (this.numPoints < this.NumProcessPoints)
                    this.NumProcessPoints = this.numPoints;

                this.StartIndex = 0;
                this.StopIndex = this.NumProcessPoints - 1;
            }
        }

        public virtual int NumProcessPoints { get { return this.numProcessPoints; } set { this.numProcessPoints = value; } }
        public virtual int TracePointOffset { get { return this.tracePointOffset; } set { this.tracePointOffset = value; } }

        public virtual int StartIndex
        {
            get { return this.startIndex; }
            set
            {
                if (value >= this.NumPoints)
                    this.startIndex = this.NumPoints - 1;
                else
                    this.startIndex = value;
            }
        }

        public virtual int StopIndex
        {
            get { return this.stopIndex; }
            set
            {
                if (value >= this.NumPoints)
                    this.stopIndex = this.NumPoints - 1;
                else
                    this.stopIndex = value;
            }
        }

        public virtual int SweepCount { get { return this.sweepCount; } set { this.sweepCount = value; } }

        public virtual AC_ManagedDspTypes.DspConst.CHANNEL_TYPE ChannelNumber { get { return this.channelNumber; } }

        public virtual void StartSweep()
        {
            this.difClass.Start();
        }

        public virtual void StopSweep()
        {
            this.difClass.Stop();
        }

        public virtual void SetFrequencyList(double[] frequencyList)
        {
        }
    }

    /// <summary>
    /// Holds the channels for a Vesuvius setup, built once in the constructor; GetChannel indexes
    /// them by list position.
    /// </summary>
    public class DspChannelCollectionVesuvius : AC_IntCommonInterfaces.IDspChannelCollection
    {
        private List<AC_IntCommonInterfaces.IDspChannel> channelCollection;

        public DspChannelCollectionVesuvius([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]bool isSimulation, int dataSource, IDif difClass)
        {
            this.channelCollection = new List<AC_IntCommonInterfaces.IDspChannel>(2);

            // Adds one channel for each enum value from CH1 through CH2 inclusive, in ascending
            // order, so the channel for CH1 sits at index 0.
            for(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelNumber = AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH1; channelNumber <= AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH2; channelNumber++)
            {
                this.channelCollection.Add(this.CreateDspChannel((int)channelNumber, isSimulation, dataSource, difClass));
            }
        }

        /// <summary>
        /// n is a list position, not an enum value; an n outside the list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public virtual AC_IntCommonInterfaces.IDspChannel GetChannel(int n)
        {
            return this.channelCollection[n];
        }

        /// <summary>
        /// Simulation takes priority over dataSource. Without simulation, a positive dataSource
        /// builds a DspChannel on USB interface objects; otherwise the method returns null, and the
        /// constructor adds that null to the list.
        /// </summary>
        private AC_IntCommonInterfaces.IDspChannel CreateDspChannel(int channelIndex, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]bool isSimulation, int dataSource, IDif difClass)
        {
            AC_IntCommonInterfaces.IDspChannel dspChannel = null;

            if(isSimulation)
            {
                dspChannel = new DspChannelVesuvius((AC_ManagedDspTypes.DspConst.CHANNEL_TYPE)channelIndex, difClass);
            }
            else if(dataSource > 0)
            {
                // The USB path requires the IDif to be a DifClass; any other implementation throws
                // InvalidCastException here.
                var dif = (DifClass)difClass;
                var dspConfig = new Mobius_USB_Interface_Vesuvius.DspConfig(dif.GetDataFilter());
                // The exec object gets the config instance created just above, along with the same
                // data filter source that config and query use.
                var dspExec = new Mobius_USB_Interface_Vesuvius.DspExec(dif.GetDataFilter(), dspConfig);
                var dspQuery = new Mobius_USB_Interface_Vesuvius.DspQuery(dif.GetDataFilter());

                dspChannel = new DspChannel((AC_ManagedDspTypes.DspConst.CHANNEL_TYPE)channelIndex, dspConfig, dspExec, dspQuery, difClass);
            }

            return dspChannel;
        }
    }


    /// <summary>
    /// Same structure and selection rules as the Vesuvius collection, using the Krakatoa simulated
    /// channel and the Krakatoa USB interface objects.
    /// </summary>
    public class DspChannelCollectionKrakatoa : AC_IntCommonInterfaces.IDspChannelCollection
    {
        private List<AC_IntCommonInterfaces.IDspChannel> channelCollection;

        public DspChannelCollectionKrakatoa([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]bool isSimulation, int dataSource, IDif difClass)
        {
            this.channelCollection = new List<AC_IntCommonInterfaces.IDspChannel>(2);

            for (AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelNumber = AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH1; channelNumber <= AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH2; channelNumber++)
            {
                this.channelCollection.Add(this.CreateDspChannel((int)channelNumber, isSimulation, dataSource, difClass));
            }
        }

        public virtual AC_IntCommonInterfaces.IDspChannel GetChannel(int n)
        {
            return this.channelCollection[n];
        }

        /// <summary>
        /// Simulation wins over dataSource, a positive dataSource builds the USB-backed DspChannel,
        /// and any other case returns null.
        /// </summary>
        private AC_IntCommonInterfaces.IDspChannel CreateDspChannel(int channelIndex, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]bool isSimulation, int dataSource, IDif difClass)
        {
            AC_IntCommonInterfaces.IDspChannel dspChannel = null;

            if (isSimulation)
            {
                dspChannel = new DspChannelKrakatoa((AC_ManagedDspTypes.DspConst.CHANNEL_TYPE)channelIndex, difClass);
            }
            else if (dataSource > 0)
            {
                var dif = (DifClass)difClass;
                var dspConfig = new Mobius_USB_Interface_Krakatoa.DspConfig(dif.GetDataFilter());
                var dspExec = new Mobius_USB_Interface_Krakatoa.DspExec(dif.GetDataFilter(), dspConfig);
                var dspQuery = new Mobius_USB_Interface_Krakatoa.DspQuery(dif.GetDataFilter());

                dspChannel = new DspChannel((AC_ManagedDspTypes.DspConst.CHANNEL_TYPE)channelIndex, dspConfig, dspExec, dspQuery, difClass);
            }

            return dspChannel;
        }
    }

    partial class DspTbsConfig : AC_IntCommonInterfaces.IDspTbsConfig
    {
        private AC_ManagedDspTypes.DspConst.CHANNEL_TYPE channelNumber;
        /// <summary>
        /// Shared with DspTbsQuery when built by DspSystemChannel, so configuration and query
        /// messages leave through one DspQuery.
        /// </summary>
        private DspQuery dspQuery;

        public DspTbsConfig() { }

        public DspTbsConfig(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE ch, DspQuery dspQueryObj)
        {
            this.channelNumber = ch;
            this.dspQuery = dspQueryObj;
        }

        public DspTbsConfig(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE ch)
        {
            this.channelNumber = ch;
        }

        /// <summary>
        /// Boxes each table entry into a ValueType array in list order and hands it to the array
        /// overload. A null list throws when Count is read.
        /// </summary>
        public virtual void AllFrequencyTable(List<AC_ManagedDspTypes.DspConst.TBS_FREQ_TABLE> tbsFreqTableCollection)
        {
            int i;
            ValueType[] freqStruct = new ValueType[tbsFreqTableCollection.Count];

            i = 0;
            foreach(AC_ManagedDspTypes.DspConst.TBS_FREQ_TABLE tbsFreqTableEntry in tbsFreqTableCollection)
            {
                freqStruct[i] = tbsFreqTableEntry;
                i++;
            }

            this.AllFrequencyTable(freqStruct);
        }

        /// <summary>
        /// Same forwarding as DspTbsQuery.Send: the header and segment pointers go to the DspQuery
        /// along with the segment length in 32-bit words.
        /// </summary>
        unsafe void Send(PCMSG* pMsg, uint* pSegment, int totalSegmentWord)
        {
            this.dspQuery.Send(pMsg, pSegment, totalSegmentWord);
        }

        /// <summary>
        /// Marshals the entries back to back, in array order, and sends them as one message.
        /// </summary>
        public virtual unsafe void AllFrequencyTable(ValueType[] freqStruct)
        {
            // The size of each entry is measured from its runtime type, so entries of different
            // structure types can be mixed. For example, three 12-byte entries give totalBytes =
            // 36.
            int totalBytes = 0;
            foreach (ValueType entry in freqStruct)
            {
                totalBytes += System.Runtime.InteropServices.Marshal.SizeOf(entry);
            }

            byte[] segment = new byte[totalBytes];
            // The array is pinned so the garbage collector cannot move it while StructureToPtr
            // writes into it and Send reads it. An empty input gives a zero-length array, for
            // which fixed yields a null pointer.
            fixed (byte* pSegment = segment)
            {
                int offset = 0;
                foreach (ValueType entry in freqStruct)
                {
                    // Each entry is written at the running offset; with 12-byte entries the
                    // offsets are 0, 12 and 24. Passing false skips freeing any prior contents,
                    // since the buffer starts freshly zeroed.
                    System.Runtime.InteropServices.Marshal.StructureToPtr(entry, (IntPtr)(pSegment + offset), false);
                    offset += System.Runtime.InteropServices.Marshal.SizeOf(entry);
                }

                // msg is a local struct, so its address can be taken without pinning. The first
                // data word carries the TBS frequency table command and the second carries the
                // channel.
                PCMSG msg = new PCMSG();
                msg.data[0] = (uint)COMMAND_TYPE.CT_TBS_FREQ_TABLE;
                msg.data[1] = (uint)this.channelNumber;
                // The word count is the byte total divided by four, e.g. 36 bytes give 9 words.
                this.Send(&msg, (uint*)pSegment, totalBytes / sizeof(uint));
            }
        }
    }

    /// <summary>
    /// System-level channel that exposes TBS query and configuration objects, both bound to CH1 and
    /// to one shared DspQuery.
    /// </summary>
    public class DspSystemChannel : IDspSystemChannel
    {
        private DspTbsQuery dspTbsQuery;
        private DspTbsConfig dspTbsConfig;

        public DspSystemChannel()
        {
            // A single DspQuery instance is passed to both TBS objects, so their messages flow
            // through the same query path.
            DspQuery dspQuery = new DspQuery(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH1);
            this.dspTbsQuery = new DspTbsQuery(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH1, dspQuery);
            this.dspTbsConfig = new DspTbsConfig(AC_ManagedDspTypes.DspConst.CHANNEL_TYPE.CH1, dspQuery);
        }

        public virtual AC_IntCommonInterfaces.IDspTbsQuery TbsQuery
        {
            get
            {
                if(this.dspTbsQuery == null)
                    throw new NullReferenceException("No TbsQuery Object in this Channel");

                return this.dspTbsQuery;
            }
        }

        public virtual AC_IntCommonInterfaces.IDspTbsConfig TbsConfig
        {
            get
            {
                if(this.dspTbsConfig == null)
                    throw new NullReferenceException("No TbsConfig Object in this Channel");
                return this.dspTbsConfig;
            }
        }

        /// <summary>
        /// The U1 attribute marshals the bool return as a single byte for interop callers; the
        /// value itself comes straight from Module1.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public virtual bool GetAckDspPendingState()
        {
            return Module1.getAckDspPendingState();
        }
    }

    /// <summary>
    /// Hands out ports in the fixed cycle P1, P2, P3, P4, P8 and then repeats from P1.
    /// </summary>
    public class CircularPorts
    {
        private Queue<AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE> portQueue;

        public CircularPorts()
        {
            // The capacity of 5 matches the five ports enqueued below, so the queue never has to
            // grow.
            this.portQueue = new Queue<AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE>(5);
            this.portQueue.Enqueue(AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE.P1);
            this.portQueue.Enqueue(AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE.P2);
            this.portQueue.Enqueue(AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE.P3);
            this.portQueue.Enqueue(AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE.P4);
            this.portQueue.Enqueue(AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE.P8);
        }

        /// <summary>
        /// Takes the port at the head of the queue and puts it back at the tail, so calls return
        /// P1, P2, P3, P4, P8, P1 and so on.
        /// </summary>
        public AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE GetNexPort()
        {
            AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE nextPort;

            // Dequeue and re-enqueue run under one lock, so concurrent callers each receive the
            // next port in the cycle and none is skipped or handed out twice in a round.
            lock(this.portQueue)
            {
                nextPort = this.portQueue.Dequeue();
                this.portQueue.Enqueue(nextPort);
            }

            return nextPort;
        }
    }
}
