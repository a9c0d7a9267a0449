/*
 * Keeps the program settings in the static Current object and saves or loads it as a
 * binary-serialized file. Reading accepts only the CurrentConfiguration type. On any failure
 * Current is reset to defaults and the exception is passed on to the caller.
 */
namespace VirtualHMI
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;

    public class Configuration
    {
        public static CurrentConfiguration Current;

        public static void readConfiguration(string filename)
        {
            Stream stream = null;
            try
            {
                stream = File.OpenRead(filename);

                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Binder = new ConfigurationBinder();
                // The binder below throws for any other type name, so such a file fails here and
                // ends in the default branch.
                Current = (CurrentConfiguration)formatter.Deserialize(stream);

                stream.Close();
            }
            catch (Exception ex)
            {
                if (stream != null)
                    stream.Close();
                // Current is never left null after a failed load, even though the caller still
                // gets the error.
                Current = new CurrentConfiguration();
                throw ex;
            }
        }

        public static void writeConfiguration(string filename)
        {
            Stream stream = null;
            try
            {
                stream = File.Open(filename, FileMode.OpenOrCreate);

                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, Current);

                stream.Close();
            }
            catch (Exception ex)
            {
                if (stream != null)
                    stream.Close();
                throw ex;
            }
        }

        private sealed class ConfigurationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // The match is on the full type name only; the assembly name is ignored.
                if (typeName == typeof(CurrentConfiguration).FullName)
                    return typeof(CurrentConfiguration);
                throw new SerializationException("Unexpected type in configuration file: " + typeName);
            }
        }
    }

    [Serializable()]
    public class CurrentConfiguration
    {
        public float ComInterval;
        public float Temperature;
        public bool WorkAsSimple;
        public bool ChangeImmediately;

        /// <summary>
        /// Defaults: poll every 1 second, temperature 25, and WorkAsSimple and ChangeImmediately
        /// both off.
        /// </summary>
        public CurrentConfiguration()
        {
            this.ComInterval = 1;
            this.Temperature = 25;
            this.WorkAsSimple = false;
            this.ChangeImmediately = false;
        }
    }
}
