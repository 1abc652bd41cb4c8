using System;
using AC_ManagedDspTypes;
using AC_IntCommonInterfaces;


namespace GarvaLix
{
    /// <summary>
    /// Class factory for various types
    /// </summary>
    public abstract partial class CHamClassFactory : IDisposable 
    {          
        protected HamConfig hamConfig;        
        protected DspSystemChannel dspSystemChannel;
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

        public virtual unsafe IDspMsgDriver GetMsgDriverInterface()
        {
            if (this.dspMsgDriver == null)
            {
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

 
        protected virtual void Dispose(bool disposing)
        {
             if (disposing)
            {
                this.hamFactoryCleanUp();                
            }
            else
            {
                this.hamFactoryCleanUp_2();
            }                             
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this); 
        }


    }
}
