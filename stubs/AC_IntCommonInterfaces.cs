// Stand-in for the outside assembly AC_IntCommonInterfaces (the interfaces the instrument's
// callers program against). Only the members that GarvaLix implements or calls.
using System;
using System.Collections.Generic;
using AC_ManagedDspTypes;

namespace AC_IntCommonInterfaces
{
    public interface IDspChannelCollection
    {
        IDspChannel GetChannel(int n);
    }

    public interface IDspChannel
    {
        IDspQuery Query { get; }
        IDspConfig Config { get; }
        IDspExec Execute { get; }
        int NumPoints { get; set; }
        int NumProcessPoints { get; set; }
        int TracePointOffset { get; set; }
        int StartIndex { get; set; }
        int StopIndex { get; set; }
        int SweepCount { get; set; }
        DspConst.CHANNEL_TYPE ChannelNumber { get; }
        void StartSweep();
        void StopSweep();
    }

    public interface IDspExec
    {
        void Save10MHzDacNum(int dacNumber);
        void Save100MHzDacNum(int dacNumber);
    }

    public interface IDspConfig
    {
    }

    public interface IDspQuery
    {
        DspConst.STATUS_TYPE GetPassThroughMode(DspConst.PASS_THROUGH_ENUM type,
            ref DspConst.PASS_THROUGH_CONFIG passThruConfig, UInt32 size);
        float GetTemperatureSensor();
    }

    public interface IDspTbsQuery
    {
    }

    public interface IDspTbsConfig
    {
        void AllFrequencyTable(List<DspConst.TBS_FREQ_TABLE> tbsFreqTableCollection);
    }
}
