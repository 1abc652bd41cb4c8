/*
 * Declares the contracts between the parts. IDif raises events for raw traces, info data and GPIO
 * changes, and takes each DSP message through a Notify method. IDspMsgDriver moves raw message
 * bytes, and IDspSystemChannel exposes the TBS objects and the ack-pending flag.
 */
using System;

namespace GarvaLix
{
    public interface IDif
    {
        event EventHandler OnRawTraceData;
        event EventHandler OnRawInfoDisplayData;
        event EventHandler OnGpioStatusChanged;

        void Start();
        void Stop();
        bool SetDeviceIdx(UInt32 idx, bool FakeMeasData);
        /// <summary>
        /// Module1.interrupt_from_dsp calls this for CT_DATA_TRACE, the info method for CT_INFO and
        /// the ack method for any other kind, each with the DSP's mailbox pointer.
        /// </summary>
        unsafe void NotifyRawTraceData(byte* rawData);
        unsafe void NotifyRawInfoDisplayData(byte* rawData);
        unsafe void NotifyRawQueryAndConfigAckData(byte* rawData);
    }

    public interface IDspSystemChannel
    {
        AC_IntCommonInterfaces.IDspTbsQuery TbsQuery { get; }
        AC_IntCommonInterfaces.IDspTbsConfig TbsConfig { get; }
        bool GetAckDspPendingState();
    }

    public interface IDspMsgDriver
    {
        unsafe void Send(byte* pDataOut, UInt32 outByte);
        unsafe void SendAndReceive(byte* pDataOut, UInt32 outByte, byte* pDataIn, UInt32 inByte);
        unsafe void Recieve(byte* pDataIn, UInt32 inByte);
        void Recieve(byte[] pDataIn, UInt32 inByte);
        void Cleanup();
        unsafe _RTL_CRITICAL_SECTION* Get_cs_lock();
    }

    interface IReceivePacketState
    {
        unsafe void Receive(byte* rawData);
    }

    delegate void ReceiveCompletePacketCallBack(byte[] rawData);
}
