// Stand-in for the outside assemblies Mobius_USB_Interface, Mobius_USB_Interface_Vesuvius and
// Mobius_USB_Interface_Krakatoa: the USB device library. A device is not rebuilt here: this plain
// stand-in keeps what it is told and invents no measurement.
using System;
using System.ComponentModel;
using AC_ManagedDspTypes;
using AC_IntCommonInterfaces;

namespace Mobius_USB_Interface
{
    public interface IMobius
    {
        void Subscribe(BackgroundWorker worker, bool isYoda);
        void SetDeviceIdx(UInt32 idx, bool fakeMeasData);
        void Cleanup();
        bool IsStarted { get; }
    }

    /// <summary>
    /// Keeps the worker it is subscribed to, the device index and the fake-data flag. No device
    /// is attached, so it never runs the worker.
    /// </summary>
    public class DataFilter : IMobius
    {
        public BackgroundWorker Worker;
        public bool IsYoda;
        public UInt32 DeviceIdx;
        public bool FakeMeasData;

        public void Subscribe(BackgroundWorker worker, bool isYoda)
        {
            this.Worker = worker;
            this.IsYoda = isYoda;
        }

        public void SetDeviceIdx(UInt32 idx, bool fakeMeasData)
        {
            this.DeviceIdx = idx;
            this.FakeMeasData = fakeMeasData;
        }

        public void Cleanup()
        {
            this.Worker = null;
            this.DeviceIdx = 0;
            this.FakeMeasData = false;
        }

        public bool IsStarted
        {
            get { return this.Worker != null; }
        }
    }

    public class DspConfig : IDspConfig
    {
        public IMobius DataFilter;

        public DspConfig(IMobius dataFilter)
        {
            this.DataFilter = dataFilter;
        }
    }

    public class DspExec : IDspExec
    {
        public IMobius DataFilter;
        public DspConfig Config;
        public int Dac10MHzNum;
        public int Dac100MHzNum;

        public DspExec(IMobius dataFilter, DspConfig dspConfig)
        {
            this.DataFilter = dataFilter;
            this.Config = dspConfig;
        }

        public void Save10MHzDacNum(int dacNumber)
        {
            this.Dac10MHzNum = dacNumber;
        }

        public void Save100MHzDacNum(int dacNumber)
        {
            this.Dac100MHzNum = dacNumber;
        }
    }

    /// <summary>
    /// A pass-through read answers with the last configuration written; there is no temperature
    /// sensor, so the temperature is NaN.
    /// </summary>
    public class DspQuery : IDspQuery
    {
        public IMobius DataFilter;
        private DspConst.PASS_THROUGH_CONFIG passThroughConfig;

        public DspQuery(IMobius dataFilter)
        {
            this.DataFilter = dataFilter;
        }

        public DspConst.STATUS_TYPE GetPassThroughMode(DspConst.PASS_THROUGH_ENUM type,
            ref DspConst.PASS_THROUGH_CONFIG passThruConfig, UInt32 size)
        {
            if (type == DspConst.PASS_THROUGH_ENUM.PT_WRITE)
                this.passThroughConfig = passThruConfig;
            else
                passThruConfig = this.passThroughConfig;
            return DspConst.STATUS_TYPE.SUCCESS;
        }

        public float GetTemperatureSensor()
        {
            return float.NaN;
        }
    }
}

namespace Mobius_USB_Interface_Vesuvius
{
    public class DataFilter : Mobius_USB_Interface.DataFilter { }

    public class DspConfig : Mobius_USB_Interface.DspConfig
    {
        public DspConfig(Mobius_USB_Interface.IMobius dataFilter) : base(dataFilter) { }
    }

    public class DspExec : Mobius_USB_Interface.DspExec
    {
        public DspExec(Mobius_USB_Interface.IMobius dataFilter, DspConfig dspConfig) : base(dataFilter, dspConfig) { }
    }

    public class DspQuery : Mobius_USB_Interface.DspQuery
    {
        public DspQuery(Mobius_USB_Interface.IMobius dataFilter) : base(dataFilter) { }
    }
}

namespace Mobius_USB_Interface_Krakatoa
{
    public class DataFilter : Mobius_USB_Interface.DataFilter { }

    public class DspConfig : Mobius_USB_Interface.DspConfig
    {
        public DspConfig(Mobius_USB_Interface.IMobius dataFilter) : base(dataFilter) { }
    }

    public class DspExec : Mobius_USB_Interface.DspExec
    {
        public DspExec(Mobius_USB_Interface.IMobius dataFilter, DspConfig dspConfig) : base(dataFilter, dspConfig) { }
    }

    public class DspQuery : Mobius_USB_Interface.DspQuery
    {
        public DspQuery(Mobius_USB_Interface.IMobius dataFilter) : base(dataFilter) { }
    }
}
