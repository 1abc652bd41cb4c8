/*
 * Saves and loads one object of type T as a SOAP XML file, named from a base name plus ".xml", in
 * the serialization folder under the common application data folder. Deserialize accepts only T
 * itself, enforced through a binder. IsFileExit checks the same path, so callers ask whether the
 * file exists before reading, as CHamClassFactory does.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;

namespace GarvaLix
{
    /// <summary>
    /// Summary description for Serializer.
    /// </summary>
    class Serializer <T> 
    {
        /// <summary>
        /// The constructors use SERIALIZATION, which getPath builds from DEPENDENCIES.
        /// </summary>
        private enum PATHCONSTANTS { DEPENDENCIES=0, SERIALIZATION, AUTOCAL, MANUALCAL,TEMP};
     
        /// <summary>
        /// Folder path ending in a backslash, so the file name can be appended directly.
        /// </summary>
        private string pathName;
        private string fileName;

        public string FileName
        {
            get
            {
                return (this.fileName);
            }
            set
            {
                this.fileName = value;
            }
        }

        public Serializer(string fn)
        {
            this.fileName = fn;
            this.pathName = getPath(Serializer<T>.PATHCONSTANTS.SERIALIZATION); 
        }

        public unsafe Serializer(sbyte* fn)
        {
            this.fileName = "Obj.xml";
            // new string(sbyte*) reads up to the first zero byte, so fn must point at a terminated
            // string.
            this.fileName = new string(fn); 
            this.pathName = getPath(Serializer<T>.PATHCONSTANTS.SERIALIZATION); 
        }

        public Serializer()
        {
            this.pathName = getPath(Serializer<T>.PATHCONSTANTS.SERIALIZATION); 
            this.fileName = "Obj.xml"; 
        }

        public bool IsFileExit()
        {                        
            // For base name "HamConfig" this checks ...\Serialization\HamConfig.xml; a null
            // pathName is treated as empty by the concatenation, which makes the path relative to
            // the working directory.
            if (System.IO.File.Exists(this.pathName + this.fileName + ".xml"))
                return true;
            else
                return false;
        }

		public void Serialize(T stuff)
        {
            // CreateDirectory makes any missing parent folders and does nothing if the folder
            // already exists.
            if (!System.IO.File.Exists(this.pathName))
            {
                System.IO.Directory.CreateDirectory(this.pathName);
            }
            System.IO.Stream SaveFileStream;
            System.Runtime.Serialization.IFormatter formatter =
                new System.Runtime.Serialization.Formatters.Soap.SoapFormatter();

#pragma warning disable 618
			// FileMode.Create overwrites an existing file, so each save replaces the whole
			// previous content.
			SaveFileStream = new System.IO.FileStream(this.pathName+this.fileName+".xml",   System.IO.FileMode.Create);
            try 
            {
                formatter.Serialize(SaveFileStream, stuff);
             }
            catch (SerializationException e) 
            {
                Console.WriteLine(e.Message);
                throw;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
            finally
            {
                // The stream is closed on success and on failure; errors are printed and rethrown
                // to the caller.
                SaveFileStream.Close();
            }
#pragma warning restore 618

        }

        public T Deserialize()
        {
            System.IO.Stream readFileStream;
            System.Runtime.Serialization.IFormatter formatter =
                new System.Runtime.Serialization.Formatters.Soap.SoapFormatter();
            // Set before reading, so the check covers every type named in the stream.
            formatter.Binder = new SingleTypeBinder();

#pragma warning disable 618
            readFileStream = new System.IO.FileStream(this.pathName+this.fileName+".xml",   System.IO.FileMode.Open, System.IO.FileAccess.Read);
            T readStuff;
            try 
            {
                readStuff = (T)formatter.Deserialize(readFileStream);
            }
            catch (SerializationException e) 
            {
                Console.WriteLine(e.Message);
                throw;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                throw;
            }
            finally
            {
                readFileStream.Close();
            }
#pragma warning restore 618
            return (readStuff);
        }

        /// <summary>
        /// Lets the formatter make no type but T, so a file can hold nothing else.
        /// </summary>
        private sealed class SingleTypeBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Compares the full type name only; the assembly name is not checked.
                if (typeName == typeof(T).FullName)
                {
                    return typeof(T);
                }
                throw new SerializationException("Unexpected type " + typeName);
            }
        }

        public System.Runtime.Serialization.IFormatter GetFormatter()
        {
            // Returns a fresh SoapFormatter with no binder set.
            return (new System.Runtime.Serialization.Formatters.Soap.SoapFormatter());
        }

        private string getPath(PATHCONSTANTS enumPathConstants)
        {           
            try
            {
                // A startup path without any backslash gives null, as does any exception while the
                // path is built.
                if (Application.StartupPath.LastIndexOf(@"\") != -1)
                {
                    // The root is a fixed vendor subfolder under the common application data
                    // folder.
                    string curPath =
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) +
                        @"\National Instruments\NI-VNA";

                    if (enumPathConstants == Serializer<T>.PATHCONSTANTS.DEPENDENCIES)
                    {
                        return (curPath + @"\Dependencies");
                    }
                    else if (enumPathConstants == Serializer<T>.PATHCONSTANTS.SERIALIZATION)
                    {
                        // SERIALIZATION resolves through the DEPENDENCIES case to
                        // root\Dependencies\Serialization\. The other kinds add their own folder
                        // the same way, and any unknown value gives the Dependencies folder
                        // without a trailing backslash.
                        return getPath(Serializer<T>.PATHCONSTANTS.DEPENDENCIES) + @"\Serialization\";
                    }
                    else if (enumPathConstants == Serializer<T>.PATHCONSTANTS.AUTOCAL)
                    {
                        return getPath(Serializer<T>.PATHCONSTANTS.DEPENDENCIES) + @"\AutoCal\";
                    }
                    else if (enumPathConstants == Serializer<T>.PATHCONSTANTS.MANUALCAL)
                    {
                        return getPath(Serializer<T>.PATHCONSTANTS.DEPENDENCIES) + @"\ManualCal\";
                    }
                    else if (enumPathConstants == Serializer<T>.PATHCONSTANTS.TEMP)
                    {
                        return getPath(Serializer<T>.PATHCONSTANTS.DEPENDENCIES) + @"\Temp\";
                    }                
                    else
                    {
                        return (curPath + @"\Dependencies");
                    }                                   
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {            
                return null;
            }
        }

    }

}
