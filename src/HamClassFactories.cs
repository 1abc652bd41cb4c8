/*
 * Gives each of the two instrument models, Krakatoa and Vesuvius, a factory that hands out its
 * IDif and its DSP channels. Each model class keeps its own shared instance, made on the first
 * read of Instance. The IDif comes from the base class's GetDifClass with the model's mode and
 * system ID. The channel collection is made once, from the base class's simulation flag, its data
 * source and that IDif, so every channel request goes through the one cached collection.
 */
using System;
using AC_IntCommonInterfaces;

namespace GarvaLix
{
    /// <summary>
    /// Class factory of the Krakatoa model.
    /// </summary>
    public class HamClassFactoryKrakatoa : CHamClassFactory
    {
        protected static HamClassFactoryKrakatoa instance = null;

        /// <summary>
        /// There is no lock here: the first caller creates the instance and later callers get the
        /// same one. Tests also build factories with new, which leaves this field untouched.
        /// </summary>
        public static HamClassFactoryKrakatoa Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new HamClassFactoryKrakatoa();
                }
                return instance;
            }
        }

        public override IDif GetDifClass()
        {
            return this.GetDifClass(SystemMode.KRAKATOA_MODE, SystemMode.KRAKATOA_SYSTEM_ID);
        }

        public override IDspChannelCollection GetDspChannelCollection()
        {
            // Built on the first request and kept in the inherited field, so later calls return
            // the same collection.
            if (this.dspChannelCollectionKrakatoa == null)
            {
                this.dspChannelCollectionKrakatoa = new DspChannelCollectionKrakatoa(this.IsSimulationMode(), this.DataSource(), this.GetDifClass());
            }
            return this.dspChannelCollectionKrakatoa;
        }

        public override IDspChannel GetDspChannel(int channelIndex)
        {
            return this.GetDspChannelCollection().GetChannel(channelIndex);
        }
    }

    /// <summary>
    /// Class factory of the Vesuvius model.
    /// </summary>
    public class HamClassFactoryVesuvius : CHamClassFactory
    {
        protected static HamClassFactoryVesuvius instance = null;

        /// <summary>
        /// The same lazy instance as the Krakatoa factory, but in a separate field, so each model
        /// has its own.
        /// </summary>
        public static HamClassFactoryVesuvius Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new HamClassFactoryVesuvius();
                }
                return instance;
            }
        }

        public override IDif GetDifClass()
        {
            return this.GetDifClass(SystemMode.VESUVIUS_MODE, SystemMode.VESUVIUS_SYSTEM_ID);
        }

        public override IDspChannelCollection GetDspChannelCollection()
        {
            if (this.dspChannelCollectionVesuvius == null)
            {
                this.dspChannelCollectionVesuvius = new DspChannelCollectionVesuvius(this.IsSimulationMode(), this.DataSource(), this.GetDifClass());
            }
            return this.dspChannelCollectionVesuvius;
        }

        public override IDspChannel GetDspChannel(int channelIndex)
        {
            return this.GetDspChannelCollection().GetChannel(channelIndex);
        }
    }
}
