/*
 * Builds a list of DSP channels, one for each channel type from DSP_CHANNEL_ONE through
 * DSP_CHANNEL_TWO, and hands them out by list position. The simulation flag and data source choose
 * how each channel is built. Simulation, or a data source of zero or less, gives a channel holding
 * only the IDif object. A positive data source builds config, exec and query objects from the IDif
 * object's data filter.
 */
using System.Collections.Generic;
using AC_ManagedDspTypes;
using AC_IntCommonInterfaces;
using Mobius_USB_Interface;

namespace GarvaLix
{
	class DspChannelCollection : IDspChannelCollection
	{
		public DspChannelCollection(bool isSimulation, int dataSource, IDif difClass)
		{
			channelCollection = new List<IDspChannel>(2);
			for (DspConst.CHANNEL_TYPE i = DspConst.CHANNEL_TYPE.DSP_CHANNEL_ONE; i <= DspConst.CHANNEL_TYPE.DSP_CHANNEL_TWO; ++i)
			{
				channelCollection.Add(CreateDspChannel((int)i, isSimulation, dataSource, difClass));
			}
		}

		public virtual IDspChannel GetChannel(int n)
		{
			// Position 0 holds the DSP_CHANNEL_ONE channel; a position past the list end throws
			// ArgumentOutOfRangeException.
			return channelCollection[n];
		}

		private IDspChannel CreateDspChannel(int channelIndex, bool isSimulation, int dataSource, IDif difClass)
		{
			IDspChannel iDspChannel;
			if (isSimulation)
			{
				iDspChannel = new DspChannel((DspConst.CHANNEL_TYPE)channelIndex, difClass);
			}
			else if (dataSource > 0)
			{
				// This cast throws InvalidCastException unless the IDif passed in is a DifClass.
				DifClass obj = (DifClass)difClass;
				var iDspConfig = new DspConfig(obj.GetDataFilter());
				var dspExec = new DspExec(obj.GetDataFilter(), iDspConfig);
				var iDspQuery = new DspQuery(obj.GetDataFilter());
				iDspChannel = new DspChannel((DspConst.CHANNEL_TYPE)channelIndex, iDspConfig, dspExec, iDspQuery, difClass);
			}
			else
			{
				iDspChannel = new DspChannel((DspConst.CHANNEL_TYPE)channelIndex, difClass);
			}
			return iDspChannel;
		}

		List<IDspChannel> channelCollection;
	}
}
