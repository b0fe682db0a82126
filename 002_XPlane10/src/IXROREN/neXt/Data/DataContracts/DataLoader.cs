/*
 * Loads data-contract objects from JSON files on disk and writes them back as indented JSON. When
 * a file is missing, the same name is looked up as a resource embedded in the entry assembly
 * instead. All three methods use DataContractJsonSerializer with the simple dictionary format.
 * Read errors are logged as warnings and yield a fresh new T() instead of an exception, while save
 * errors are logged and rethrown to the caller.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Reflection;

namespace IXROREN.neXt.Data.DataContracts
{
    public static class DataLoader
    {
        static NLog.Logger logger = LogManager.GetLogger("DataLoader");

        /// <summary>
        /// A path that does not exist on disk is handed to ReadFromRessource unchanged. Any parse
        /// or I/O error while reading the file yields new T().
        /// </summary>
        public static T ReadFromFile<T>(string filename) where T : class, new()
        {
            if (!File.Exists(filename))
            {
                return ReadFromRessource<T>(filename);
            }
            try
            {
                logger.Info("Loading " + filename + " from file");
                DataContractJsonSerializerSettings sett = new DataContractJsonSerializerSettings();
                // With this setting, dictionaries are read and written as plain JSON objects like
                // {"key": value} rather than arrays of Key/Value pairs.
                sett.UseSimpleDictionaryFormat = true;
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), sett);
                using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    T obj = (T)ser.ReadObject(fileStream);
                    fileStream.Close();
                    return obj;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex.Message);
                return new T();
            }
        }

        public static T ReadFromRessource<T>(string filename) where T : class, new()
        {
            try
            {
                logger.Info("Loading " + filename + " from ressource");
                DataContractJsonSerializerSettings sett = new DataContractJsonSerializerSettings();
                sett.UseSimpleDictionaryFormat = true;
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), sett);

                Assembly currentassembly = Assembly.GetEntryAssembly();
                // Slashes become dots: "conf/a.json" is looked up as "IXROREN.net.conf.conf.a.json"
                // in the entry assembly, not in this one.
                filename = filename.Replace("/",".");

                // If no resource has this name, GetManifestResourceStream returns null and
                // ReadObject throws. The catch below then turns that into new T().
                using (var fileStream = currentassembly.GetManifestResourceStream("IXROREN.net.conf." + filename))
                {
                    T obj = (T)ser.ReadObject(fileStream);
                    fileStream.Close();
                    return obj;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex.Message);
                return new T();
            }
        }

        public static void SaveToFile<T>(string filename, T data)
        {
            try
            {
                // Written to a file beside it that replaces it once complete, so a failure while
                // writing leaves the old file as it was; the error reaches the caller.
                using (FileStream fileStream = new FileStream(filename + ".tmp", FileMode.Create))
                {
                    DataContractJsonSerializerSettings sett = new DataContractJsonSerializerSettings();
                    sett.UseSimpleDictionaryFormat = true;
                    // The arguments are: ownsStream true, so disposing the writer also closes the
                    // file stream; indent true; and two spaces per level.
                    using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(fileStream, Encoding.UTF8, true, true, "  "))
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T), sett);
                        ser.WriteObject(writer, data);
                        writer.Flush();
                    }
                }
                // This runs after both using blocks have disposed the writer and the stream, so
                // the .tmp file is closed and unlocked before it replaces the target.
                File.Move(filename + ".tmp", filename, true);
            }
            catch (Exception ex)
            {
                logger.Warn(ex.Message);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }
    }
}
