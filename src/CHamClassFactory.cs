/*
 * Builds and caches, per factory, the objects that talk to a DIF board: the native board block, a
 * message driver on it, and either a simulated or a real DIF object, chosen by settings read from
 * HamConfig.xml. Each getter makes its object on first call and returns the same one after that.
 * The message driver and the real DIF object both get the board through GetDspDriverInterface, so
 * the board is created first whichever of them is asked for. Subclasses supply the channel
 * collection and channel getters. Dispose tears down the DIF objects, then the driver, then any
 * board that no driver owns.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using AC_ManagedDspTypes;
using AC_IntCommonInterfaces;


namespace GarvaLix
{
    /// <summary>
    /// Class factory for various types
    /// </summary>
    public abstract partial class CHamClassFactory : IDisposable 
    {          
        /// <summary>
        /// Settings loaded once in the constructor; every Is... query and DataSource read from it.
        /// </summary>
        protected HamConfig hamConfig;        
        protected DspSystemChannel dspSystemChannel;
        /// <summary>
        /// Native board block; null until GetDspDriverInterface first runs, and null again after
        /// cleanup.
        /// </summary>
        protected unsafe CDifBoard* pDifBoard;       
        protected IDspMsgDriver dspMsgDriver;        
        protected DifTestClass difTestClass;
        protected DifClass difClass;
        protected DspChannelCollectionKrakatoa dspChannelCollectionKrakatoa;
        protected DspChannelCollectionVesuvius dspChannelCollectionVesuvius;

        protected unsafe _RTL_CRITICAL_SECTION* cs;
                
        public unsafe CHamClassFactory()
        {                      
            pDifBoard = null;           
            this.dspMsgDriver = null;                                    
            this.difTestClass = null;
            this.difClass = null;
            this.dspChannelCollectionKrakatoa = null;
            this.dspChannelCollectionVesuvius = null;
            // Reads the serialized settings file HamConfig.xml from the serialization folder; if
            // it is absent, the defaults are written there so the next start finds a file.
            Serializer <HamConfig> serializerOBJ = new Serializer<HamConfig>("HamConfig");
            if (serializerOBJ.IsFileExit())
            {
                this.hamConfig = serializerOBJ.Deserialize();
            }
            else
            {
                HamConfig ham = new HamConfig();
                this.hamConfig = ham;
                serializerOBJ.Serialize(ham);
            }         
        }
                        
        public abstract AC_IntCommonInterfaces.IDspChannelCollection GetDspChannelCollection();
        
        public abstract IDspChannel GetDspChannel(int channelIndex);
        
        public abstract IDif GetDifClass();        

        /// <summary>
        /// The factory's board, made once; it knows the factory that made it.
        /// </summary>
        public virtual unsafe CDifBoard* GetDspDriverInterface()
        {
            // A null pointer marks that no board has been made yet, so repeated calls return the
            // same block.
            if (this.pDifBoard == null)
            {
                this.pDifBoard = (CDifBoard*)Module1.initialize((ulong)sizeof(CDifBoard));
                // A normal GCHandle keeps this factory reachable while the board holds it, and
                // GCHandle.FromIntPtr on the stored IntPtr gives the factory back.
                this.pDifBoard->factory = GCHandle.ToIntPtr(GCHandle.Alloc(this));
            }
            return this.pDifBoard;
        }

        /// <summary>
        /// In simulation a DifTestClass whose trace files are imported once, otherwise a DifClass
        /// on the factory's board. Made once and kept.
        /// </summary>
        protected unsafe IDif GetDifClass(SystemMode simulationMode, SystemMode systemId)
        {
            if (this.IsSimulationMode())
            {
                if (this.difTestClass == null)
                {
                    DifTestClass dif = new DifTestClass(simulationMode);
                    // Paths are relative to the working directory; the second folder is tried when
                    // A1F.TXT is not in the first.
                    string dataFolder = "..\\Dependencies\\DataFiles\\";
                    if (!File.Exists(dataFolder + "A1F.TXT"))
                    {
                        dataFolder = "..\\Bin\\Dependencies\\DataFiles\\";
                    }
                    // The A file is passed in both the a1 and a2 slots, so for each port the two A
                    // traces hold the same data.
                    string a1f = dataFolder + "A1F.TXT", b1f = dataFolder + "B1F.TXT", b2f = dataFolder + "B2F.TXT";
                    string a2r = dataFolder + "A2R.TXT", b1r = dataFolder + "B1R.TXT", b2r = dataFolder + "B2R.TXT";
                    // Ports one and three take the forward traces, ports two and four the reverse ones.
                    dif.ImportTraceData(a1f, a1f, b1f, b2f, DspConst.PORT_NUM_TYPE.PORT_NUM_TYPE_ONE);
                    dif.ImportTraceData(a2r, a2r, b1r, b2r, DspConst.PORT_NUM_TYPE.PORT_NUM_TYPE_TWO);
                    dif.ImportTraceData(a1f, a1f, b1f, b2f, DspConst.PORT_NUM_TYPE.PORT_NUM_TYPE_THREE);
                    dif.ImportTraceData(a2r, a2r, b1r, b2r, DspConst.PORT_NUM_TYPE.PORT_NUM_TYPE_FOUR);
                    this.difTestClass = dif;
                }
                return this.difTestClass;
            }
            // On real hardware the DIF object is built on the factory's board with the configured
            // data source and the given system id, then kept for later calls.
            if (this.difClass == null)
            {
                this.difClass = new DifClass(this.DataSource(), false, this.GetDspDriverInterface(), systemId);
            }
            return this.difClass;
        }

        public virtual unsafe IDspMsgDriver GetMsgDriverInterface()
        {
            if (this.dspMsgDriver == null)
            {
                // Asking for the driver also creates the board if none exists yet.
                this.dspMsgDriver = new DspMsgDriver(this.GetDspDriverInterface());        
            }
            return (this.dspMsgDriver);
        }
                 
        public virtual IDspSystemChannel GetDspSystemChannel()
        {
            if (this.dspSystemChannel == null)
            {
                this.dspSystemChannel = new DspSystemChannel();
            }
            return (this.dspSystemChannel);
        }

        public virtual bool IsSimulationMode()
        {
            // Returns the configured flag unchanged; the same holds for the two queries below.
            if (this.hamConfig.UseSimulatedData == false)
                return false;
            else
                return true;
        }

        public virtual bool IsFakeMeasData()
        {
            if (this.hamConfig.UseFakeMeasData == false)
                return false;
            else
                return true;
        } 

        public virtual bool IsBypassPhaseLckCheck()
        {
            if (this.hamConfig.BypassPhaseLckCheck == false)
                return false;
            else
                return true;
        }

        public virtual int DataSource()
        {
            return this.hamConfig.DataSource;
        }

 
        /// <summary>
        /// Disposes the DIF objects and the message driver, which releases the board it owns.
        /// </summary>
        protected virtual unsafe void hamFactoryCleanUp()
        {
            // Each object is disposed before its field is cleared, so a second cleanup call finds
            // nulls and skips it.
            if (this.difTestClass != null)
            {
                this.difTestClass.Dispose();
                this.difTestClass = null;
            }
            if (this.difClass != null)
            {
                this.difClass.Dispose();
                this.difClass = null;
            }
            this.dspChannelCollectionKrakatoa = null;
            this.dspChannelCollectionVesuvius = null;
            if (this.dspMsgDriver != null)
            {
                this.dspMsgDriver.Cleanup();
                this.dspMsgDriver = null;
                // With a driver present, its Cleanup stands for the board's release, so the board
                // field is cleared together with the driver field.
                this.pDifBoard = null;
            }
            // Without a driver, this call frees the board that was made directly through
            // GetDspDriverInterface.
            this.hamFactoryReleaseBoard();
        }

        /// <summary>
        /// Releases the board where no driver was made to own it.
        /// </summary>
        protected virtual unsafe void hamFactoryReleaseBoard()
        {
            // The board is freed here only when no message driver holds it.
            if (this.dspMsgDriver == null)
            {
                Module1.FreeDifBoard(this.pDifBoard);
                this.pDifBoard = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
             // The disposing path may touch managed objects and runs the full cleanup; the
             // finalizer path only frees the native board.
             if (disposing)
            {
                this.hamFactoryCleanUp();                
            }
            else
            {
                this.hamFactoryReleaseBoard();
            }                             
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Cleanup has already run, so the runtime need not finalize this object.
            GC.SuppressFinalize(this); 
        }


    }
}
