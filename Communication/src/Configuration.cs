namespace Communication
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;

    /// <summary>
    /// The saved connection settings (Communication.cnf), kept the way VirtualHMI.Configuration
    /// keeps the program's own.
    /// </summary>
    public class Configuration
    {
        public static CurrentConfiguration Current;

        /// <summary>
        /// If the file cannot be read, Current is set to the defaults and the exception is thrown
        /// again, so the caller still has a usable configuration.
        /// </summary>
        public static void readConfiguration(string filename)
        {
            try
            {
                using (Stream stream = File.OpenRead(filename))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Binder = new ConfigurationBinder();
                    Current = (CurrentConfiguration)formatter.Deserialize(stream);
                }
            }
            catch (Exception)
            {
                Current = new CurrentConfiguration();
                throw;
            }
        }

        public static void writeConfiguration(string filename)
        {
            using (Stream stream = File.Create(filename))
            {
                new BinaryFormatter().Serialize(stream, Current);
            }
        }

        /// <summary>
        /// Lets only the types of this library (the settings, their devices, addresses and modes)
        /// be deserialized from the file; any other type name is rejected.
        /// </summary>
        private sealed class ConfigurationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = typeof(CurrentConfiguration).Assembly.GetType(typeName);
                if (type != null)
                    return type;
                throw new SerializationException("Unexpected type in configuration file: " + typeName);
            }
        }
    }
}
