/*
 * Builds the shared DSP objects behind a singleton Instance, creating each one on first request.
 * GetDifClass picks the data interface from hamConfig: a file-fed test class when simulating, a
 * driver-backed DifClass when DataSource is positive, otherwise DifClass(0). The channel
 * collection and GetDspChannel both take this same IDif object, so all channels share one data
 * interface.
 */
using System;
using AC_DataManagerLib;
using AC_IntCommonInterfaces;
using Mobius_USB_Interface;
using System.IO;

namespace GarvaLix
{
	public partial class HamClassFactory : IDisposable
	{
		/// <summary>
		/// Built once from the driver interface, then returned on every later call.
		/// </summary>
		unsafe public IDspMsgDriver GetMsgDriverInterface()
		{
			if (dspMsgDriver == null)
			{
				dspMsgDriver = new DspMsgDriver(GetDspDriverInterface());
			}
			return dspMsgDriver;
		}

		public IDspChannelCollection GetDspChannelCollection()
		{
			if (dspChannelCollection == null)
			{
				HamConfig h = hamConfig;
				// The mode flags are read only here, so config changes made after the first call
				// never rebuild the collection.
				dspChannelCollection = new DspChannelCollection(h.UseSimulatedData, h.DataSource, GetDifClass());
			}
			return dspChannelCollection;
		}

		/// <summary>
		/// Unlike the other getters, returns a new channel on every call. Every channel still
		/// shares the one cached IDif.
		/// </summary>
		public IDspChannel GetDspChannel(int channelIndex)
		{
			IDspChannel iDspChannel;
			DspConfig iDspConfig;
			HamConfig h = hamConfig;
			if (h.UseSimulatedData)
			{
				iDspChannel = new DspChannel((AC_ManagedDspTypes.DspConst.CHANNEL_TYPE)channelIndex, GetDifClass());
			}
			else if (h.DataSource > 0)
			{
				// GetDifClass makes the difClass field that the data filter is taken from.
				GetDifClass();
				iDspConfig = new DspConfig(difClass.GetDataFilter());
				var dspExec = new DspExec(difClass.GetDataFilter(), iDspConfig);
				var iDspQuery = new DspQuery(difClass.GetDataFilter());
				iDspChannel = new DspChannel((AC_ManagedDspTypes.DspConst.CHANNEL_TYPE)channelIndex, iDspConfig, dspExec, iDspQuery, GetDifClass());
			}
			else
			{
				iDspChannel = new DspChannel((AC_ManagedDspTypes.DspConst.CHANNEL_TYPE)channelIndex, GetDifClass());
			}
			return iDspChannel;
		}

		public IDspSystemChannel GetDspSystemChannel()
		{
			if (dspSystemChannel == null)
			{
				dspSystemChannel = new DspSystemChannel();
			}
			return dspSystemChannel;
		}

		/// <summary>
		/// Simulation and real objects sit in separate fields, so each mode keeps its own cached
		/// instance.
		/// </summary>
		unsafe public IDif GetDifClass()
		{
			IDif result;
			HamConfig h = hamConfig;
			if (h.UseSimulatedData)
			{
				if (difTestClass == null)
				{
					difTestClass = new DifTestClass();
					string dataFolder = "..\\Dependencies\\DataFiles";
					string firstFile = "..\\Dependencies\\DataFiles\\A1F.TXT";

					// Paths are relative to the working directory. If the first file is missing,
					// the code switches to the Bin folder without checking it.
					if (!File.Exists(firstFile))
					{
						dataFolder = "..\\Bin\\Dependencies\\DataFiles";
						firstFile = dataFolder + "\\A1F.TXT";
					}
					string a1fFile = dataFolder + "\\A1F.TXT";
					string b1fFile = dataFolder + "\\B1F.TXT";
					string b2fFile = dataFolder + "\\B2F.TXT";
					string a2rFirstFile = dataFolder + "\\A2R.TXT";
					string a2rSecondFile = dataFolder + "\\A2R.TXT";
					string b1rFile = dataFolder + "\\B1R.TXT";
					string b2rFile = dataFolder + "\\B2R.TXT";
					// Ports one and three load the forward files. Ports two and four load the
					// reverse files, with A2R passed as both of the first two arguments.
					difTestClass.ImportTraceData(firstFile, a1fFile, b1fFile, b2fFile, AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE.PORT_NUM_TYPE_ONE);
					difTestClass.ImportTraceData(a2rFirstFile, a2rSecondFile, b1rFile, b2rFile, AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE.PORT_NUM_TYPE_TWO);
					difTestClass.ImportTraceData(firstFile, a1fFile, b1fFile, b2fFile, AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE.PORT_NUM_TYPE_THREE);
					difTestClass.ImportTraceData(a2rFirstFile, a2rSecondFile, b1rFile, b2rFile, AC_ManagedDspTypes.DspConst.PORT_NUM_TYPE.PORT_NUM_TYPE_FOUR);
				}
				result = difTestClass;
			}
			else if (h.DataSource > 0)
			{
				if (difClass == null)
				{
					difClass = new DifClass(hamConfig.DataSource, false, GetDspDriverInterface());
				}
				result = difClass;
			}
			else
			{
				if (difClass == null)
					difClass = new DifClass(0);
				result = difClass;
			}
			return result;
		}


		public bool IsSimulationMode()
		{
			return hamConfig.UseSimulatedData ? true : false;
		}

		public int DataSource()
		{
			return hamConfig.DataSource;
		}

		/// <summary>
		/// The true path releases only managed resources, and the false path releases only
		/// unmanaged ones.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseManagedResources();
			}
			else
			{
				ReleaseUnmanagedResources();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// After this call the runtime will not finalize the object.
			System.GC.SuppressFinalize(this);
		}
		
		HamConfig hamConfig;
		DspSystemChannel dspSystemChannel;
		unsafe CDifBoard* pDifBoard;
		IDspMsgDriver dspMsgDriver;
		
		DifTestClass difTestClass;
		DifClass difClass;
		static protected HamClassFactory instance = null;
		
		unsafe _RTL_CRITICAL_SECTION* cs;
		private DspChannelCollection dspChannelCollection;

		/// <summary>
		/// If the constructor throws, its message goes to the console and the exception is
		/// rethrown. The instance field stays null, so the next access tries to build the factory
		/// again.
		/// </summary>
		public static HamClassFactory Instance
		{
			get
			{
				System.Exception ex = null;
				if (instance == null)
				{
					try
					{
						instance = new HamClassFactory();
					}
					catch (Exception e)
					{
						ex = e;
						Console.WriteLine(ex.Message);
						throw;
					}
				}

				return instance;
			}
		}
	}
}
