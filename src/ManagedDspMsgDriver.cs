/*
 * Sends PC messages to a DSP board and reads replies through a byte cache held by each message
 * driver. DspMsgDriver keeps a growable native buffer with write and read offsets under a lock
 * reached through a GCHandle: sends append to it, reads take the oldest bytes and zero-fill any
 * shortfall, and once everything written has been read both offsets return to zero. DspExec,
 * DspConfig and DspQuery build messages whose first two data words are the command type and the
 * channel, and hand them with a segment pointer and word count to Module1.SendPcMsg through a
 * driver from a system factory. The Vesuvius and Krakatoa subclasses differ only in which factory
 * supplies that driver, and DspQuery's reads use the same factory as its sends.
 */
using System;
using System.Collections.Generic;
using GarvaLix;
using AC_ManagedDspTypes;
using System.Runtime.InteropServices;
using AC_IntCommonInterfaces;


namespace GarvaLix
{
    partial class DspMsgDriver : IDspMsgDriver, IDisposable
    {
        protected static DspMsgDriver instance = null;
        protected static object driverLock = null;

        /// <summary>
        /// The size the message cache starts with; it grows when a send needs more room.
        /// </summary>
        protected const UInt32 DSP_MSG_CACHE_BYTES = 4096;
        /// <summary>
        /// Allocated size of the cache; starts at DSP_MSG_CACHE_BYTES and only grows.
        /// </summary>
        protected UInt32 cacheBytes;
        /// <summary>
        /// Offset just past the last byte written; kept between cacheRead and cacheBytes.
        /// </summary>
        protected UInt32 cacheWritten;
        /// <summary>
        /// Offset of the oldest unread byte; never passes cacheWritten.
        /// </summary>
        protected UInt32 cacheRead;

        /// <summary>
        /// Keeps the board and makes the message cache and its lock. The DSP on the board is a
        /// device: the cache stands for it, taking what is sent at once and answering reads with
        /// what it holds, oldest first.
        /// </summary>
        public unsafe DspMsgDriver(CDifBoard * pBoard)
        {
            pDriver = pBoard;
            // Cache memory comes from Module1.initialize and is released with FreeDspMsgCache.
            pDspMsgCache = (byte*)Module1.initialize(DSP_MSG_CACHE_BYTES);
            cacheBytes = DSP_MSG_CACHE_BYTES;
            // The critical section struct is allocated natively, but its lockObject field carries
            // a GCHandle to a managed object; CacheLock resolves it so the C# lock statement can
            // use it.
            cs_lock = (_RTL_CRITICAL_SECTION*)Module1.initialize((ulong)sizeof(_RTL_CRITICAL_SECTION));
            cs_lock->lockObject = GCHandle.ToIntPtr(GCHandle.Alloc(new object()));
        }

        /// <summary>
        /// Resolves the same object on every call, so every send and read on this driver is
        /// serialised on it.
        /// </summary>
        protected unsafe object CacheLock
        {
            get { return GCHandle.FromIntPtr(cs_lock->lockObject).Target; }
        }

        /// <summary>
        /// Returns once the DSP has taken the message into its cache.
        /// </summary>
        public virtual unsafe void SendAndWait(byte* pDataOut, UInt32 outByte)
        {
            lock (CacheLock)
            {
                if (cacheWritten + outByte > cacheBytes)
                {
                    // Moves what is still unread to the start of a cache with room for the send.
                    UInt32 held = cacheWritten - cacheRead;
                    // Example: cacheBytes 4096, cacheWritten 4000, cacheRead 1000, outByte 200.
                    // Since 4200 exceeds 4096, held is 3000 and newBytes is max(8192, 3200) =
                    // 8192; the offsets become 0 and 3000, and the send then ends at 3200.
                    UInt32 newBytes = Math.Max(2 * cacheBytes, held + outByte);
                    byte* newCache = (byte*)Module1.initialize(newBytes);
                    // The old buffer is freed only after the unread bytes have been copied out of
                    // it.
                    Buffer.MemoryCopy(pDspMsgCache + cacheRead, newCache, newBytes, held);
                    Module1.FreeDspMsgCache(pDspMsgCache);
                    pDspMsgCache = newCache;
                    cacheBytes = newBytes;
                    cacheRead = 0;
                    cacheWritten = held;
                }
                // Appended after any growth, so the write always fits within cacheBytes.
                Buffer.MemoryCopy(pDataOut, pDspMsgCache + cacheWritten, outByte, outByte);
                cacheWritten += outByte;
            }
        }

        /// <summary>
        /// Reads the oldest bytes the cache holds; what it does not hold reads as zero.
        /// </summary>
        public virtual unsafe void Recieve(byte* pDataIn, UInt32 inByte)
        {
            lock (CacheLock)
            {
                // Example: 10 bytes unread and 16 requested copies 10, writes zeros to bytes 10 to
                // 15, advances cacheRead by 10 and, as it then equals cacheWritten, resets both
                // offsets.
                UInt32 count = Math.Min(cacheWritten - cacheRead, inByte);
                Buffer.MemoryCopy(pDspMsgCache + cacheRead, pDataIn, inByte, count);
                for (UInt32 i = count; i < inByte; i++)
                {
                    pDataIn[i] = 0;
                }
                cacheRead += count;
                // Resetting on empty lets later sends reuse the front of the cache instead of
                // growing it.
                if (cacheRead == cacheWritten)
                {
                    cacheRead = 0;
                    cacheWritten = 0;
                }
            }
        }

        /// <summary>
        /// Pins the array for the pointer form, which writes inByte bytes, so inByte must not
        /// exceed the array's length.
        /// </summary>
        public virtual unsafe void Recieve(byte[] pDataIn, UInt32 inByte)
        {
            fixed (byte* pData = pDataIn)
            {
                Recieve(pData, inByte);
            }
        }

        public virtual unsafe void Send(byte* pDataOut, UInt32 outByte)
        {
            SendAndWait(pDataOut, outByte);
        }

        public virtual unsafe _RTL_CRITICAL_SECTION * Get_cs_lock()
        {
            return cs_lock;
        }

        /// <summary>
        /// Send and read each take the lock on their own, so another thread's send or read can fall
        /// between them.
        /// </summary>
        public virtual unsafe void SendAndReceive(byte* pDataOut,
            UInt32 outByte, byte* pDataIn, UInt32 inByte)
        {
            Send(pDataOut, outByte);
            Recieve(pDataIn, inByte);
        }

        /// <summary>
        /// Releases the driver, then the message cache, then the lock. The driver, cache and lock
        /// pointers are nulled so a repeated call skips them. An exception is logged and not
        /// rethrown, and the later steps are skipped.
        /// </summary>
        public virtual unsafe void Cleanup()
        {
            try
            {
                Module1.FreeDifBoard(pDriver);
                pDriver = null;

                if(pDspMsgCache != null)
                {
                    Module1.FreeDspMsgCache(pDspMsgCache);
                    pDspMsgCache = null;
                }
                if (cs_lock != null)
                {
                Module1.DeleteCriticalSection(cs_lock);
                    Module1.delete(cs_lock);
                    cs_lock = null;
            }
            }
            catch(System.Exception eX)
            {
                // Errors here go to the module log source, not the system one.
                AC_EventLog.ManagedEventLog.GetInstance().
                    WriteErrorFromSource(
                    AC_EventLog.ManagedEventLog.LogSources.LOG_MODULE,
                    "Exception handled in the Finalizer of the DspMsgDriver" +
                    " module : "
                    + eX.Message);
            }
        }

        /// <summary>
        /// Cleans up whatever the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Cleanup();
        }
        /// <summary>
        /// Native board handle, released by Cleanup through Module1.FreeDifBoard.
        /// </summary>
        unsafe protected CDifBoard * pDriver;
        unsafe protected byte* pDspMsgCache = null;
        unsafe protected _RTL_CRITICAL_SECTION * cs_lock = null;

        #region IDisposable member
        public void Dispose()
        {
            Dispose(true);

            System.GC.SuppressFinalize(this);
        }

        #endregion
    }

    partial class DspExec : IDspExec
    {
        public DspExec() : base()
        {
        }
        public DspExec(DspConst.CHANNEL_TYPE ch)
        {
            channelNumber = ch;
        }

        /// <summary>
        /// Sends a stop message carrying SF_SAVE_10MHZ_DAC_NUM and the DAC number.
        /// </summary>
        public virtual void Save10MHzDacNum(int dacNumber)
        {
            Stop(DspConst.STOP_FUNCTION.SF_SAVE_10MHZ_DAC_NUM, 
                dacNumber);
        }

        /// <summary>
        /// Sends a stop message carrying SF_SAVE_100MHZ_DAC_NUM and the DAC number.
        /// </summary>
        public virtual void Save100MHzDacNum(int dacNumber)
        {
            Stop(DspConst.STOP_FUNCTION.SF_SAVE_100MHZ_DAC_NUM, 
                dacNumber);
        }
        /// <summary>
        /// The base class sends through the Krakatoa driver, and model subclasses override this.
        /// Every path hands the message, the segment pointer and the total word count to
        /// Module1.SendPcMsg.
        /// </summary>
        protected virtual unsafe void Send(PCMSG * pMsg, UInt32 * pSegment,
                             int totalSegmentWord)
        {
            IDspMsgDriver driver =
                 HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface();
            Module1.SendPcMsg(pMsg, pSegment, totalSegmentWord, driver);
        }

        /// <summary>
        /// One message whose segment carries the stop function and its value.
        /// </summary>
        protected virtual unsafe void Stop(DspConst.STOP_FUNCTION stopFunction, int value)
        {
            PCMSG msg = new PCMSG();
            msg.data[0] = (UInt32)COMMAND_TYPE.CT_STOP;
            msg.data[1] = (UInt32)channelNumber;
            // The segment lives on the stack only until Stop returns, which covers the synchronous
            // Send call.
            UInt32* segment = stackalloc UInt32[2];
            segment[0] = (UInt32)stopFunction;
            segment[1] = (UInt32)value;
            Send(&msg, segment, 2);
        }

        /// <summary>
        /// Written into the second data word of every message; the parameterless constructor leaves
        /// it at its default.
        /// </summary>
        protected DspConst.CHANNEL_TYPE channelNumber;
    }

    /// <summary>
    /// Sends through the Vesuvius factory's driver; the stop messages are built as in the base
    /// class.
    /// </summary>
    class DspExecVesuvius : DspExec
    {
        public DspExecVesuvius(DspConst.CHANNEL_TYPE ch) : base(ch)
        {
        }

        protected override unsafe void Send(PCMSG* pMsg, UInt32* pSegment,
            int totalSegmentWord)
        {
            IDspMsgDriver driver =
                HamClassFactoryVesuvius.Instance.GetMsgDriverInterface();
            Module1.SendPcMsg(pMsg, pSegment, totalSegmentWord, driver);
        }
    }

    /// <summary>
    /// Sends through the Krakatoa factory's driver, as the base class does.
    /// </summary>
    class DspExecKrakatoa : DspExec
    {
        public DspExecKrakatoa(DspConst.CHANNEL_TYPE ch) : base(ch)
        {
        }

        protected override unsafe void Send(PCMSG* pMsg, UInt32* pSegment,
            int totalSegmentWord)
        {
            IDspMsgDriver driver =
                HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface();
            Module1.SendPcMsg(pMsg, pSegment, totalSegmentWord, driver);
        }

    }

    partial class DspConfig : IDspConfig
    {
        public DspConfig() : base()
        {
        }

        /// <summary>
        /// Serializes each item in turn into one stream, so the result is their encodings back to
        /// back; an empty array yields an empty byte array. BinaryFormatter throws on any item
        /// whose type is not serializable.
        /// </summary>
        protected byte[] RawSerializeObjectArray(object[] itemList)
        {
            int iter;

            System.IO.MemoryStream m_Stream =
                new System.IO.MemoryStream();
            System.Runtime.Serialization.IFormatter bf =
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

            for (iter = 0; iter < itemList.Length; iter++)
            {
                bf.Serialize(m_Stream, itemList[iter]);
            }

            return (m_Stream.ToArray());

        }

        public DspConfig(DspConst.CHANNEL_TYPE ch)
        {
            channelNumber = ch;
        }

        public virtual void SendSerialNumber(UInt32 serialNum)
        {
        }

        public virtual void UpdateFirmware(List<string> tmp, UInt32 type)
        {
        }

        public virtual void UpdateFirmware(string tmp, UInt32 type)
        {
        }

        /// <summary>
        /// Sends through the Krakatoa driver; the model subclasses replace only the factory.
        /// </summary>
        public virtual unsafe void Send(PCMSG* pMsg, UInt32* pSegment,
                             int totalSegmentWord)
        {
            IDspMsgDriver driver =
                HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface();
            Module1.SendPcMsg(pMsg, pSegment, totalSegmentWord, driver);
        }

        protected DspConst.CHANNEL_TYPE channelNumber;

    }

    class DspConfigVesuvius : DspConfig
    {
        public DspConfigVesuvius(DspConst.CHANNEL_TYPE ch) : base(ch)
        {
        }

        public override unsafe void Send(PCMSG* pMsg, UInt32* pSegment,
            int totalSegmentWord)
        {
            IDspMsgDriver driver =
                HamClassFactoryVesuvius.Instance.GetMsgDriverInterface();
            Module1.SendPcMsg(pMsg, pSegment, totalSegmentWord, driver);
        }
    }

    class DspConfigKrakatoa : DspConfig
    {
        public DspConfigKrakatoa(DspConst.CHANNEL_TYPE ch) : base(ch)
        {
        }


        public override unsafe void Send(PCMSG* pMsg, UInt32* pSegment,
            int totalSegmentWord)
        {
            IDspMsgDriver driver =
                HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface();
            Module1.SendPcMsg(pMsg, pSegment, totalSegmentWord, driver);
        }
    }


    partial class DspQuery : IDspQuery
    {
        public DspQuery() : base()
        {
        }

        public DspQuery(DspConst.CHANNEL_TYPE ch)
        {
            channelNumber = ch;
        }


        /// <summary>
        /// PT_WRITE sends the configuration; every other value reads one back into passThruConfig.
        /// </summary>
        public virtual DspConst.STATUS_TYPE GetPassThroughMode(
            DspConst.PASS_THROUGH_ENUM type,
            ref DspConst.PASS_THROUGH_CONFIG passThruConfig, UInt32 size)
        {

            DspConst.STATUS_TYPE ret;
            if (type == DspConst.PASS_THROUGH_ENUM.PT_WRITE)
            {
                ret = PassThroughWrite(ref passThruConfig, size);
            }
            else
            {
                ret = PassThroughRead(ref passThruConfig, size);
            }
            return ret;
        }

        /// <summary>
        /// Returns 0.0f and sends no message.
        /// </summary>
        public virtual float GetTemperatureSensor()
        {
            return 0.0f;
        }

        /// <summary>
        /// Copies the first Marshal.SizeOf(anytype) bytes to unmanaged memory and marshals them
        /// into a new object of that type; a shorter array throws before anything is allocated.
        /// </summary>
        private static object RawDeserialize(byte[] rawdatas,
            Type anytype)
        {
            int rawsize = Marshal.SizeOf(anytype);
            if (rawsize > rawdatas.Length)
                throw new Exception("Size too small");

            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            Marshal.Copy(rawdatas, 0, buffer, rawsize);
            object retobj = Marshal.PtrToStructure(buffer,
                anytype);
            Marshal.FreeHGlobal(buffer);
            return retobj;
        }

        /// <summary>
        /// Copies the caller's size rather than the type's size. PtrToStructure reads the type's
        /// full marshalled size from the buffer, so size is expected to be at least that.
        /// </summary>
        private static object RawDeserializeWSize(byte[] rawdatas,
            Type anytype, int size)
        {
            if (size > rawdatas.Length)
                throw new Exception("Size too small");

            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.Copy(rawdatas, 0, buffer, size);
            object retobj = Marshal.PtrToStructure(buffer,
                anytype);
            Marshal.FreeHGlobal(buffer);
            return retobj;
        }
        public virtual unsafe void Send(PCMSG* pMsg, UInt32* pSegment,
            int totalSegmentWord)
        {
            IDspMsgDriver driver =
                HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface();
            Module1.SendPcMsg(pMsg, pSegment, totalSegmentWord, driver);
        }

        /// <summary>
        /// Sends the configuration; size is its length in bytes.
        /// </summary>
        protected virtual unsafe DspConst.STATUS_TYPE PassThroughWrite(
            ref DspConst.PASS_THROUGH_CONFIG passThruConfig, UInt32 size)
        {
            SendPassThrough(COMMAND_TYPE.CT_PASS_THROUGH_WRITE, ref passThruConfig, size);
            // Reports success whatever the send did.
            return DspConst.STATUS_TYPE.SUCCESS;
        }

        /// <summary>
        /// Sends the request, then reads the reply's header and segment into the configuration.
        /// </summary>
        protected virtual unsafe DspConst.STATUS_TYPE PassThroughRead(
            ref DspConst.PASS_THROUGH_CONFIG passThruConfig, UInt32 size)
        {
            SendPassThrough(COMMAND_TYPE.CT_PASS_THROUGH_READ, ref passThruConfig, size);

            PCMSG_HEADER replyHeader;
            // Reads exactly one header's worth of bytes from the driver cache; a short cache
            // leaves the rest zero.
            ReadPcMsgHeader(&replyHeader, sizeof(PCMSG_HEADER));
            // Reply length in bytes is segmentWords times four: 8 words give 32 bytes.
            byte[] reply = new byte[replyHeader.segmentWords * sizeof(UInt32)];
            ReadPcMsgSegmentData(reply, reply.Length);
            // Rebuilds the configuration from the first size bytes of the reply; a size larger
            // than the reply throws "Size too small".
            passThruConfig = (DspConst.PASS_THROUGH_CONFIG)RawDeserializeWSize(reply,
                typeof(DspConst.PASS_THROUGH_CONFIG), (int)size);
            return DspConst.STATUS_TYPE.SUCCESS;
        }

        /// <summary>
        /// Builds a message with the command type and channel and sends the pinned configuration as
        /// its segment.
        /// </summary>
        private unsafe void SendPassThrough(COMMAND_TYPE commandType,
            ref DspConst.PASS_THROUGH_CONFIG passThruConfig, UInt32 size)
        {
            PCMSG msg = new PCMSG();
            msg.data[0] = (UInt32)commandType;
            msg.data[1] = (UInt32)channelNumber;
            fixed (DspConst.PASS_THROUGH_CONFIG* pConfig = &passThruConfig)
            {
                // The word count is size divided by four, rounded down: a size of 10 sends 2
                // words, and the last 2 bytes are not sent.
                Send(&msg, (UInt32*)pConfig, (int)(size / sizeof(UInt32)));
            }
        }

        /// <summary>
        /// The base class reads from the Krakatoa driver's cache, matching its Send.
        /// </summary>
        public virtual void ReadPcMsgSegmentData(byte[] pRawData, int len)
        {
            HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface().
                Recieve(pRawData, (UInt32)len);
        }

        public virtual unsafe void ReadPcMsgHeader(PCMSG_HEADER
            * pcMsgHdr, int len)
        {
            HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface().
                Recieve((byte*)pcMsgHdr, (UInt32)len);
        }

        protected DspConst.CHANNEL_TYPE channelNumber;
    }

    /// <summary>
    /// Overrides the send and both reads, so a pass-through read gets its reply from the same
    /// Vesuvius driver it sent through.
    /// </summary>
    class DspQueryVesuvius : DspQuery
    {
        public DspQueryVesuvius(DspConst.CHANNEL_TYPE ch) : base(ch)
        {
        }

        public override unsafe void Send(PCMSG* pMsg, UInt32* pSegment,
            int totalSegmentWord)
        {
            IDspMsgDriver driver =
                HamClassFactoryVesuvius.Instance.GetMsgDriverInterface();
            Module1.SendPcMsg(pMsg, pSegment, totalSegmentWord, driver);
        }

        public override void ReadPcMsgSegmentData(byte[] pRawData, int len)
        {
            HamClassFactoryVesuvius.Instance.GetMsgDriverInterface().
                Recieve(pRawData, (UInt32)len);
        }

        public override unsafe void ReadPcMsgHeader(PCMSG_HEADER
            * pcMsgHdr, int len)
        {
            HamClassFactoryVesuvius.Instance.GetMsgDriverInterface().
                Recieve((byte*)pcMsgHdr, (UInt32)len);
        }

    }

    /// <summary>
    /// Overrides the send and both reads with the Krakatoa driver, as the base class uses.
    /// </summary>
    class DspQueryKrakatoa : DspQuery
    {
        public DspQueryKrakatoa(DspConst.CHANNEL_TYPE ch) : base(ch)
        {
        }

        public override unsafe void Send(PCMSG* pMsg, UInt32* pSegment,
            int totalSegmentWord)
        {
            IDspMsgDriver driver =
                HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface();
            Module1.SendPcMsg(pMsg, pSegment, totalSegmentWord, driver);
        }

        public override void ReadPcMsgSegmentData(byte[] pRawData, int len)
        {
            HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface().
                Recieve(pRawData, (UInt32)len);
        }

        public override unsafe void ReadPcMsgHeader(PCMSG_HEADER
            * pcMsgHdr, int len)
        {
            HamClassFactoryKrakatoa.Instance.GetMsgDriverInterface().
                Recieve((byte*)pcMsgHdr, (UInt32)len);
        }

    }
}
