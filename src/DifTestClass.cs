/*
 * Plays back recorded trace files as if they came from the DIF board. Each of four text files is
 * parsed into a native CMPLX array, and ImportTraceData packs them into a per-port buffer of
 * TRACE_PER_POINT. Start enables a repeating 2 ms timer whose static handler, OnTimedEvent, runs
 * one step per tick. It finds the active factory's DifTestClass and channel collection, builds a
 * message over the current channel window and the driving port's buffer, and hands it to
 * Module1.interrupt_from_dsp. It then moves the window, trace offset, port and channel on. Mode,
 * channel, port and point count live in static fields shared by every instance and by that
 * handler.
 */
using System;
using System.Timers;
using AC_ManagedDspTypes;
using AC_EventLog;
using AC_IntCommonInterfaces;

namespace GarvaLix
{
    /// <summary>
    /// Simulation variant of DifClass: Start and Stop drive the playback timer instead of hardware.
    /// </summary>
    public class DifTestClass : DifClass
    {
        /// <summary>
        /// Native trace arrays, one per file kind, each sized by the last parse of that kind; they
        /// belong to this object and are released through Module1.
        /// </summary>
        protected unsafe CMPLX* a1;
        protected unsafe CMPLX* b1;
        protected unsafe CMPLX* a2;
        protected unsafe CMPLX* b2;
        protected unsafe CMPLX* s11;
        protected unsafe CMPLX* s21;
        protected System.Timers.Timer timer;
        protected unsafe CMPLX* a3;
        protected unsafe CMPLX* a4;
        protected unsafe CMPLX* b3;
        protected unsafe CMPLX* b4;
		/// <summary>
		/// Point count of the most recently parsed file; it is static, so every instance and
		/// OnTimedEvent see the same value, and it also bounds the trace offset wrap.
		/// </summary>
		public static int fileNumPoints;
		/// <summary>
		/// Index of the channel being played; OnTimedEvent moves it on through
		/// Module1.GetNextActiveChannel after the last port.
		/// </summary>
		public static int channelIndex;
        public static DspConst.PORT_NUM_TYPE drivingPort;
        public static CircularPorts circularPorts;
        /// <summary>
        /// Per-port playback buffers, built by CreatePortBuffer and read by GetPortBuffer.
        /// </summary>
        protected unsafe TRACE_PER_POINT* port1Data;
        protected unsafe TRACE_PER_POINT* port2Data;
        protected unsafe TRACE_PER_POINT* port3Data;
        protected unsafe TRACE_PER_POINT* port4Data;
        /// <summary>
        /// Chooses which factory singleton OnTimedEvent uses; only the constructor that takes a
        /// mode changes it.
        /// </summary>
        public static SystemMode systemMode = SystemMode.SIMULATION_MODE;

        /// <summary>
        /// Resets the shared playback state to channel 0, a new port cycle and its first port, so
        /// every new instance restarts playback for all instances.
        /// </summary>
        protected void Init()
        {
            channelIndex = 0;
            timer = new System.Timers.Timer();
            // Hook up the Elapsed event for the timer.
            timer.AutoReset = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            // Interval is in milliseconds, so ticks are due every 2 ms while the timer is enabled;
            // AutoReset keeps them coming until Stop or a handler disables it.
            timer.Interval = 2.0;
            circularPorts = new CircularPorts();
            drivingPort   = circularPorts.GetNexPort();         
        }

        /// <summary>
        /// Write-only setters: assigning a file path parses it into the matching trace and records
        /// its point count in fileNumPoints, so the last setter used decides that count.
        /// </summary>
        protected string A1
        {
            set
            {
                fileNumPoints = ParseRawDataFile(value, TRs.A1);
            }
        }

        protected string A2
        {
            set
            {
                fileNumPoints = ParseRawDataFile(value, TRs.A2);
            }
        }

        protected string B1
        {
            set
            {
                fileNumPoints = ParseRawDataFile(value, TRs.B1);
            }
        }

        protected string B2
        {
            set
            {
                fileNumPoints = ParseRawDataFile(value, TRs.B2);
            }
        }

        protected string B3
        {
            set
            {
                fileNumPoints = ParseRawDataFile(value, TRs.B3);
            }
        }

        protected string B4
        {
            set
            {
                fileNumPoints = ParseRawDataFile(value, TRs.B4);
            }
        }

        protected string A3
        {
            set
            {
                fileNumPoints = ParseRawDataFile(value, TRs.A3);
            }
        }

        protected string A4
        {
            set
            {
                fileNumPoints = ParseRawDataFile(value, TRs.A4);
            }
        }

        
        protected unsafe int  ParseRawDataFile(string value, TRs tr)
        {
            // Parsing stops the playback timer, so a running simulation stays halted after an
            // import until Start is called again.
            this.timer.Enabled = false;
            string whole;
            using (System.IO.StreamReader reader=new System.IO.StreamReader(value))
            {
                whole = reader.ReadToEnd();
            }

            char[] delimiters = new char[] {' ','\t','\r','\n'};
            // Splitting on each single delimiter leaves empty strings between runs of whitespace;
            // the loop below drops them.
            string[] allParseline = whole.Split(delimiters);

            // remove empty
            int numSweepPoints = 0;
            // Nonempty tokens are packed to the front; parseline is sized to the raw split, so its
            // tail stays null.
            string[] parseline = new string[allParseline.Length];
            foreach(string s in allParseline)
            {
                if (s.Length != 0)
                {
                    parseline[numSweepPoints] = s;
                    numSweepPoints++;
                }
            }
            // Three tokens make one point, and a partial triple is dropped by integer division:
            // 302 tokens give 100 points.
            numSweepPoints/= 3;
           
            switch (tr)
            {
                case TRs.A1:
                    // The old array of this kind is released before a new one of numSweepPoints
                    // CMPLX entries is taken, so a repeat import replaces the trace rather than
                    // growing it; the other cases do the same.
                    Module1.uninitialize(a1);
                    a1 = (CMPLX*)Module1.initialize((ulong)(numSweepPoints * sizeof(CMPLX)));
                    ParseForwardReverse(parseline, a1, numSweepPoints);
                    break;
                case TRs.A2:
                    Module1.uninitialize(a2);
                    a2 = (CMPLX*)Module1.initialize((ulong)(numSweepPoints * sizeof(CMPLX)));
                    ParseForwardReverse(parseline, a2, numSweepPoints);
                    break;
                
                case TRs.B1:
                    Module1.uninitialize(b1);
                    b1 = (CMPLX*)Module1.initialize((ulong)(numSweepPoints * sizeof(CMPLX)));
                    ParseForwardReverse(parseline, b1, numSweepPoints);
                    break;
                
                case TRs.B2:
                    Module1.uninitialize(b2);
                    b2 = (CMPLX*)Module1.initialize((ulong)(numSweepPoints * sizeof(CMPLX)));
                    ParseForwardReverse(parseline, b2, numSweepPoints);
                    break;
                
                case TRs.B3:
                    Module1.uninitialize(b3);
                    b3 = (CMPLX*)Module1.initialize((ulong)(numSweepPoints * sizeof(CMPLX)));
                    ParseForwardReverse(parseline, b3, numSweepPoints);                    
                    break;
                case TRs.B4:
                    Module1.uninitialize(b4);
                    b4 = (CMPLX*)Module1.initialize((ulong)(numSweepPoints * sizeof(CMPLX)));
                    ParseForwardReverse(parseline, b4, numSweepPoints);                    
                    break;

                case TRs.A3:
                    Module1.uninitialize(a3);
                    a3 = (CMPLX*)Module1.initialize((ulong)(numSweepPoints * sizeof(CMPLX)));
                    ParseForwardReverse(parseline, a3, numSweepPoints);
                    break;
                case TRs.A4:
                    Module1.uninitialize(a4);
                    a4 = (CMPLX*)Module1.initialize((ulong)(numSweepPoints * sizeof(CMPLX)));
                    ParseForwardReverse(parseline, a4, numSweepPoints);
                    break;

                // Any other TRs value parses the file only for its count.
                default:
                    break;
                                                                                           
            }
            // Zero when the file holds fewer than three tokens.
            return numSweepPoints;

        }

        /// <summary>
        /// Parses the four trace files through the A1/A2/B1/B2 setters and fills the driving
        /// port's buffer with one TRACE_PER_POINT a point.
        /// </summary>
        public unsafe void ImportTraceData(string a1File, string a2File, string b1File, string b2File, DspConst.PORT_NUM_TYPE drivingPort)
        {
            // Each setter parses a file and overwrites fileNumPoints, so after B2 it holds the B2
            // count; a1, a2 and b1 must hold at least that many points, because the loop reads
            // them up to that count.
            A1 = a1File;
            A2 = a2File;
            B1 = b1File;
            B2 = b2File;

            // The port's previous buffer is replaced; CreatePortBuffer throws for a port outside
            // PORT_1 to PORT_4.
            TRACE_PER_POINT* portData = CreatePortBuffer(drivingPort, fileNumPoints);
            for (int i = 0; i < fileNumPoints; i++)
            {
                portData[i].a1 = a1[i];
                portData[i].a2 = a2[i];
                portData[i].b1 = b1[i];
                portData[i].b2 = b2[i];
            }
        }

        /// <summary>
        /// Each point is three numbers: frequency, real and imaginary part.
        /// </summary>
        protected unsafe void ParseForwardReverse(string[] parseline, CMPLX* trace, int numSweepPoints)
        {
            // Token 3i, the frequency, is skipped; for point 0 the real part is token 1 and the
            // imaginary part token 2, parsed with the invariant culture so a dot is the decimal
            // mark whatever the machine's locale.
            for (int i = 0; i < numSweepPoints; i++)
            {
                trace[i].re = float.Parse(parseline[3 * i + 1], System.Globalization.CultureInfo.InvariantCulture);
                trace[i].im = float.Parse(parseline[3 * i + 2], System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public unsafe void ConfigFrequencyIndex(PCMSG* pcMsg) 
        {
        }
        
        public override void Start()
		{
            try
            {
                // Enabling the timer starts the 2 ms ticks that call OnTimedEvent; any exception
                // is printed and swallowed.
                this.timer.Enabled = true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
           
		}

        public override void Stop()
		{
            try
            {
                // Disabling halts the ticks; OnTimedEvent also calls this at the start of each
                // tick and calls Start at its end.
                this.timer.Enabled = false;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
		}


        public unsafe void DeleteAllPortBuffers()
        {
            // Each port buffer is released and its field nulled, so a later CreatePortBuffer or
            // Dispose call passes null rather than a stale pointer.
            Module1.delete(port1Data);
            port1Data = null;

            Module1.delete(port2Data);
            port2Data = null;

            Module1.delete(port3Data);
            port3Data = null;

            Module1.delete(port4Data);
            port4Data = null;
        }

        public unsafe TRACE_PER_POINT* CreatePortBuffer(DspConst.PORT_NUM_TYPE drivingPort,Int32 numPoints)
        {

            // Each case releases that port's previous buffer and takes a new one of numPoints
            // TRACE_PER_POINT entries, which is stored in the port's field and returned.
            switch (drivingPort)
            {
                case DspConst.PORT_NUM_TYPE.PORT_1:
                                        
                    Module1.delete(port1Data);
                    port1Data = (TRACE_PER_POINT*)Module1.initialize((ulong)(numPoints * sizeof(TRACE_PER_POINT)));
                    return port1Data;
                    
                  
                case DspConst.PORT_NUM_TYPE.PORT_2:
                    Module1.delete(port2Data);
                    port2Data = (TRACE_PER_POINT*)Module1.initialize((ulong)(numPoints * sizeof(TRACE_PER_POINT)));
                    return port2Data;
                    
                   
                case DspConst.PORT_NUM_TYPE.PORT_3:
                    Module1.delete(port3Data);
                    port3Data = (TRACE_PER_POINT*)Module1.initialize((ulong)(numPoints * sizeof(TRACE_PER_POINT)));
                    return port3Data;
                    
                    
                case DspConst.PORT_NUM_TYPE.PORT_4:
                    Module1.delete(port4Data);
                    port4Data = (TRACE_PER_POINT*)Module1.initialize((ulong)(numPoints * sizeof(TRACE_PER_POINT)));
                    return port4Data; 
                    
                    
            } 
            // Reached for any port outside PORT_1 to PORT_4; no buffer is changed.
            throw new Exception();  
                        
        }

        public unsafe void DeletePortBuffer(DspConst.PORT_NUM_TYPE drivingPort)
        {
            // Releases and nulls one port's buffer; an unknown port throws.
            switch (drivingPort)
            {
                    
                case DspConst.PORT_NUM_TYPE.PORT_1:
                    Module1.delete(port1Data);
                    port1Data = null;
                    break;
                case DspConst.PORT_NUM_TYPE.PORT_2:
                    Module1.delete(port2Data);
                    port2Data = null;
                    break;
                case DspConst.PORT_NUM_TYPE.PORT_3:
                    Module1.delete(port3Data);
                    port3Data = null;
                    break;
                case DspConst.PORT_NUM_TYPE.PORT_4:
                    Module1.delete(port4Data);
                    port4Data = null;
                    break;
                default:
                    throw new Exception();
            }            
        }

        public unsafe TRACE_PER_POINT* GetPortBuffer(DspConst.PORT_NUM_TYPE drivingPort)
        {
            TRACE_PER_POINT* pTemp;
            switch (drivingPort)
            {

                case DspConst.PORT_NUM_TYPE.PORT_1:
                    pTemp = port1Data;
                    break;
                case DspConst.PORT_NUM_TYPE.PORT_2:
                    pTemp = port2Data;
                    break;
                case DspConst.PORT_NUM_TYPE.PORT_3:
                    pTemp = port3Data;
                    break;
                case DspConst.PORT_NUM_TYPE.PORT_4:
                    pTemp = port4Data;
                    break;
                default:
                    // An unknown port is logged as an error and falls back to the PORT_1 buffer
                    // instead of throwing.
                    pTemp = port1Data;
                    ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.HAM, "Invalid driving port received");
                    break;
            }
            return pTemp;
        }
       
        public unsafe DifTestClass()
        {   
            a1 = null;
            b1 = null;
            b2 = null;
            s11 = null;
            s21 = null;
            // If Init throws, the base object is disposed before the exception goes on, so a
            // half-built instance does not keep its resources.
            try
            {
                fileNumPoints = 0;
                
                Init();
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="enumMode"></param>
        public unsafe DifTestClass(SystemMode enumMode)
        {            
            a1 = null;
            b1 = null;
            b2 = null;
            s11 = null;
            s21 = null;
           
            try
            {
                fileNumPoints = 0;
                // Sets the static mode before Init, so OnTimedEvent picks this mode's factory for
                // every instance.
                systemMode = enumMode;
                Init();
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="disposing"></param>
        protected unsafe override void Dispose(bool disposing)
        {
            // With disposing true only the base class is disposed; the native traces and port
            // buffers are released on the finalizer path below.
            if (disposing)
            {
                base.Dispose(true);
            }
            else
            {
                try
                {
                    Module1.delete(a1);
                    Module1.delete(a2);
                    Module1.delete(b1);
                    Module1.delete(b2);                   
                    Module1.delete(b3);
                    Module1.delete(b4);
                    Module1.delete(a4);
                    Module1.delete(a3);
                    Module1.delete(port1Data);
                    port1Data = null;
                    Module1.delete(port2Data);
                    port2Data = null;                   
                    Module1.delete(port3Data);
                    port3Data = null;
                    Module1.delete(port4Data);
                    port4Data = null;
                }                
                finally
                {
                    // The finally runs base.Dispose(false) even when a release throws.
                    base.Dispose(false);
                }
            }
           
        }

        /// <summary>
        /// Timer handler for one playback step. It stops the timer first and starts it again as its
        /// last step, so the timer stays off while a tick runs; an exception along the way leaves
        /// it stopped.
        /// </summary>
        public static unsafe void OnTimedEvent(Object source, ElapsedEventArgs e) 
        {
            CDifBoard* pDif=null;
            IDspChannel channel;
            int stopPoint;
            DifTestClass difTestClass=null;
            int startPoint;
            IDspChannelCollection dspChannelCollection = null;
            int nChannelPoints;

            PCMSG* pcMsg ;

            // The mode selects which factory singleton supplies the DifTestClass, the channel
            // collection and the board.
            if (systemMode == SystemMode.VESUVIUS_MODE)
            {
                difTestClass = (DifTestClass)HamClassFactoryVesuvius.Instance.GetDifClass();
            }
            else if (systemMode == SystemMode.KRAKATOA_MODE)
            {
                difTestClass = (DifTestClass)HamClassFactoryKrakatoa.Instance.GetDifClass();
            }

            difTestClass.Stop();


            if (systemMode == SystemMode.VESUVIUS_MODE)
            {
                dspChannelCollection = HamClassFactoryVesuvius.Instance.GetDspChannelCollection();
            }
            else if (systemMode == SystemMode.KRAKATOA_MODE)
            {
                dspChannelCollection = HamClassFactoryKrakatoa.Instance.GetDspChannelCollection();
            }

            // Locking the collection keeps this tick's reads and writes of the channel window
            // apart from other code that locks the same collection.
            lock(dspChannelCollection)
            {
                if (systemMode == SystemMode.VESUVIUS_MODE)
                {
                    channel = (DspChannelVesuvius)dspChannelCollection.GetChannel(channelIndex);
                }
                else if (systemMode == SystemMode.KRAKATOA_MODE)
                {
                    channel = (DspChannelKrakatoa)dspChannelCollection.GetChannel(channelIndex);
                }
                else
                {
                    channel = (DspChannel)dspChannelCollection.GetChannel(channelIndex);
                }
                pcMsg = null;
                try
                {
                    if (systemMode == SystemMode.VESUVIUS_MODE)
                    {
                        // The message carries the channel's window, sweep count and trace offset,
                        // the channel and driving port, and the port's buffer with its point
                        // count.
                        pcMsg = Module1.fill_msg_with_notused_values(channel.StartIndex, channel.StopIndex, (uint)channel.SweepCount, ((DspChannelVesuvius)channel).TracePointOffset, channelIndex, (uint)drivingPort, difTestClass.GetPortBuffer(drivingPort), fileNumPoints);
                    }
                    else if (systemMode == SystemMode.KRAKATOA_MODE)
                    {
                        pcMsg = Module1.fill_msg_with_notused_values(channel.StartIndex, channel.StopIndex, (uint)channel.SweepCount, ((DspChannelKrakatoa)channel).TracePointOffset, channelIndex, (uint)drivingPort, difTestClass.GetPortBuffer(drivingPort), fileNumPoints);
                    }
                    else
                    {
                        pcMsg = Module1.fill_msg_with_notused_values(channel.StartIndex, channel.StopIndex, (uint)channel.SweepCount, ((DspChannel)channel).TracePointOffset, channelIndex, (uint)drivingPort, difTestClass.GetPortBuffer(drivingPort), fileNumPoints);
                    }
                }
                catch(System.Exception myEx)
                {
                    Console.WriteLine(myEx.Message);
                    throw;
                }

                if (systemMode == SystemMode.VESUVIUS_MODE)
                {
                    pDif = HamClassFactoryVesuvius.Instance.GetDspDriverInterface();
                }
                else if (systemMode == SystemMode.KRAKATOA_MODE)
                {
                    pDif = HamClassFactoryKrakatoa.Instance.GetDspDriverInterface();
                }

                // The message's first data byte and the factory's board go to
                // Module1.interrupt_from_dsp along with Module1.DSP_SIGNATURE.
                Module1.interrupt_from_dsp(Module1.DSP_SIGNATURE, (byte)pcMsg->data[0], pDif);
                if (systemMode == SystemMode.VESUVIUS_MODE)
                {
                    ((DspChannelVesuvius)channel).TracePointOffset += ((DspChannelVesuvius)channel).NumProcessPoints;
                    // The offset steps by NumProcessPoints and wraps to 0 once it reaches the file
                    // length: with 401 points and a step of 50 it runs 0, 50, ..., 400, and then
                    // 450 wraps to 0.
                    if (((DspChannelVesuvius)channel).TracePointOffset >= fileNumPoints)
                    {
                        ((DspChannelVesuvius)channel).TracePointOffset = 0;
                    }
                }
                else if (systemMode == SystemMode.KRAKATOA_MODE)
                {
                    ((DspChannelKrakatoa)channel).TracePointOffset += ((DspChannelKrakatoa)channel).NumProcessPoints;
                    if (((DspChannelKrakatoa)channel).TracePointOffset >= fileNumPoints)
                    {
                        ((DspChannelKrakatoa)channel).TracePointOffset = 0;
                    }
                }
                else
                {
                    ((DspChannel)channel).TracePointOffset += ((DspChannel)channel).NumProcessPoints;
                    if (((DspChannel)channel).TracePointOffset >= fileNumPoints)
                    {
                        ((DspChannel)channel).TracePointOffset = 0;
                    }
                }
                try
                {
                    nChannelPoints = channel.NumPoints;
                    if (systemMode == SystemMode.VESUVIUS_MODE)
                    {
                        // The next window is the current one shifted by NumProcessPoints.
                        startPoint = ((DspChannelVesuvius)channel).StartIndex + ((DspChannelVesuvius)channel).NumProcessPoints;
                        stopPoint = ((DspChannelVesuvius)channel).StopIndex + ((DspChannelVesuvius)channel).NumProcessPoints;
                    }
                    else if (systemMode == SystemMode.KRAKATOA_MODE)
                    {
                        startPoint = ((DspChannelKrakatoa)channel).StartIndex + ((DspChannelKrakatoa)channel).NumProcessPoints;
                        stopPoint = ((DspChannelKrakatoa)channel).StopIndex + ((DspChannelKrakatoa)channel).NumProcessPoints;
                    }
                    else
                    {
                        startPoint = ((DspChannel)channel).StartIndex + ((DspChannel)channel).NumProcessPoints;
                        stopPoint = ((DspChannel)channel).StopIndex + ((DspChannel)channel).NumProcessPoints;
                    }
                    bool nextPort = false;
                    // Worked case with NumPoints 201 and a step of 50: window 150..199 moves to
                    // 200..249, which straddles the end, so it is clipped to 200..200. The next
                    // tick gives 250..250, wholly past the end, which takes the branch below.
                    if (((stopPoint >= nChannelPoints) && (startPoint < nChannelPoints)))
                    {
                        stopPoint = nChannelPoints - 1;
                        nextPort = true;
                    }
                    else if (((stopPoint >= nChannelPoints) && (startPoint >= nChannelPoints)))
                    {
                        // A window wholly past the end restarts at 0..NumProcessPoints-1 and moves
                        // to the next driving port.
                        startPoint = 0;
                        if (systemMode == SystemMode.VESUVIUS_MODE)
                        {
                            stopPoint = ((DspChannelVesuvius)channel).NumProcessPoints - 1;
                        }
                        else if (systemMode == SystemMode.KRAKATOA_MODE)
                        {
                            stopPoint = ((DspChannelKrakatoa)channel).NumProcessPoints - 1;
                        }
                        else
                        {
                            stopPoint = ((DspChannel)channel).NumProcessPoints - 1;
                        }
                        drivingPort = circularPorts.GetNexPort();
                        // When CircularPorts yields a value past PORT_4, it is advanced once more,
                        // the port goes back to PORT_1 and playback moves to the next active
                        // channel.
                        if (drivingPort > DspConst.PORT_NUM_TYPE.PORT_4)
                        {
                            circularPorts.GetNexPort();
                            drivingPort   = DspConst.PORT_NUM_TYPE.PORT_1;
                            channelIndex = Module1.GetNextActiveChannel(channelIndex);
                           
                        }
                        nextPort = true;
                    }

                    channel.StartIndex = startPoint;
                    channel.StopIndex  = stopPoint;
                }
                catch (System.Exception myEx)
                {
                    Console.WriteLine(myEx.Message);
                    throw;
                }

                // A window starting at 0 begins a new pass over the channel, so the sweep count
                // goes up.
                if (channel.StartIndex == 0)
                {
                    channel.SweepCount = channel.SweepCount+1;                   
                }
                
                // Restarting the timer last lets the next tick see the updated window, port and
                // channel.
                difTestClass.Start();
                
            }
          
        }

  
    }
}
