/*
 * Serializable settings record that CHamClassFactory loads from or writes to HamConfig.xml; each
 * property reads and writes one private field.
 */
using System;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Soap;

namespace GarvaLix
{
	/// <summary>
	/// Summary description for HamConfig.
	/// </summary>
	[Serializable]
	public class HamConfig
    {
        /// <summary>
        /// The SOAP formatter stores these private fields by name, so renaming one stops older
        /// settings files from mapping onto it.
        /// </summary>
        private bool useSimulatedData;
        private bool useFakeMeasData;
        private bool bypassPhaseLckCheck;
        
        //PC_STANDALONE
        private bool pc_standalone;
        private int dataSource;

        /// <summary>
        /// Defaults, written to the settings file when none exists: the three flags off,
        /// PC_STANDALONE on and DataSource 2.
        /// </summary>
        public HamConfig()
        {
            this.useSimulatedData   = false;
            this.useFakeMeasData    = false;
            this.bypassPhaseLckCheck = false;
            this.pc_standalone = true;
            this.dataSource=2;
        }

        public bool UseSimulatedData
        {
            get
            {
                return this.useSimulatedData;
            }
            set
            {
                this.useSimulatedData = value;
            }
        }

        public bool UseFakeMeasData
        {
            get
            {
                return this.useFakeMeasData;
            }
            set
            {
                this.useFakeMeasData = value;
            }
        }

        public bool BypassPhaseLckCheck 
        {
            get
            {   
                return this.bypassPhaseLckCheck;
            }
            set
            {
                this.bypassPhaseLckCheck = value;
            }
        }

     

        public bool PC_STANDALONE
        {
            get
            {
                return this.pc_standalone;
            }
            set
            {
                this.pc_standalone = value;
            }
        }

        /// <summary>
        /// DataSource is handed unchanged to DifClass when the factory is not in simulation.
        /// </summary>
        public int DataSource
        {
            get
            {
                return (this.dataSource);
            }
            set
            {
                this.dataSource = value;
            }
        }

  
    }
}
