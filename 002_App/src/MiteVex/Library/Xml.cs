/*
 * Static helpers save and load objects, string-keyed dictionaries, and one- and two-dimensional
 * arrays as XML files through XmlSerializer. Dictionaries are copied into lists of a serializable
 * key/value struct, because XmlSerializer cannot handle dictionaries; reading builds a new
 * dictionary from that list. Failures are handled differently by method. The dictionary methods
 * and WriteXml pass exceptions on to the caller, ReadXml logs through App.Logger and returns
 * false, and the array methods show a message box and return false.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace MiteVex.Library
{
    public class Xml
    {
        public Xml() { }

        /// <summary>
        /// The XmlType attribute gives every list element this one element name, whatever K and V
        /// are.
        /// </summary>
        [XmlType(TypeName = "Serial_Boardmap_Info")]
        public struct KeyValuePairSerializable<K, V>
        {
            private K _key;
            private V _value;

            public KeyValuePairSerializable(K k, V v)
            {
                // Resetting the whole struct to its default assigns both fields first, so the
                // property setters can be called from the constructor.
                this = new KeyValuePairSerializable<K, V>();
                Key = k; Value = v;
            }

            /// <summary>
            /// Key and Value are public get/set properties because XmlSerializer only writes public
            /// members that it can both read and set.
            /// </summary>
            public K Key
            {
                get { return _key; }
                set { _key = value; }
            }

            public V Value
            {
                get { return _value; }
                set { _value = value; }
            }
        }

        /// <summary>
        /// A missing file is not an error: the result is an empty dictionary. A key that appears
        /// twice in the file makes Add throw.
        /// </summary>
        public static void ReadXmlDictionary<T>(out Dictionary<string, T> dict, string filePath)
        {
            List<KeyValuePairSerializable<string, T>> KVPs = new List<KeyValuePairSerializable<string, T>>();
            // FromTypes returns one serializer for each type passed in; index 0 is the serializer
            // for the list type.
            XmlSerializer deserializer = XmlSerializer.FromTypes(new Type[] { typeof(List<KeyValuePairSerializable<string, T>>) })[0];
            if (!File.Exists(filePath))
            {
                dict = new Dictionary<string, T>();
                return;
            }
            StreamReader streamReader = new StreamReader(filePath);
            KVPs = (List<KeyValuePairSerializable<string, T>>)deserializer.Deserialize(streamReader);
            streamReader.Close();
            dict = new Dictionary<string, T>();
            foreach (KeyValuePairSerializable<string, T> kvp in KVPs)
            {
                dict.Add(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// File.Create overwrites any existing file, and the entries are written in the
        /// dictionary's enumeration order.
        /// </summary>
        public static void WriteDictionaryToXml<T>(Dictionary<string, T> dict, string filePath)
        {
            List<KeyValuePairSerializable<string, T>> KVPs = new List<KeyValuePairSerializable<string, T>>();
            foreach (KeyValuePair<string, T> kvp in dict)
            {
                KVPs.Add(new KeyValuePairSerializable<string, T>(kvp.Key, kvp.Value));
            }
            XmlSerializer Serializer = new XmlSerializer(typeof(List<KeyValuePairSerializable<string, T>>));
            using (Stream FileStream = File.Create(filePath))
            {
                Serializer.Serialize(FileStream, KVPs);
                FileStream.Close();
            }
        }

        /// <summary>
        /// On success this returns true. Any failure is rethrown after the stream is closed, so
        /// this method never returns false.
        /// </summary>
        public static bool WriteXml<T>(T objectToWrite, string filePath)
        {
            Stream FileStream = null;
            try
            {
                FileStream = File.Create(filePath);
                XmlSerializer Serializer = new XmlSerializer(typeof(T));
                Serializer.Serialize(FileStream, objectToWrite);
                FileStream.Close();
                return true;
            }
            catch (Exception e)
            {
                // If File.Create itself failed, FileStream is still null, and the empty catch
                // absorbs the failed Close call.
                try { FileStream.Close(); }
                catch { }
                throw e;
            }
        }

        /// <summary>
        /// Each attempt is logged. A missing file returns false with default(T) and no error entry.
        /// A read or parse failure logs the message and the inner exception, then also returns
        /// false with default(T).
        /// </summary>
        public static bool ReadXml<T>(out T newObject, string fileName)
        {
            StreamReader streamReader = null;
            try
            {
                App.Logger.WriteToErrorFile("Reading XML file \"" + fileName + "\"\n");
                if (!File.Exists(fileName))
                {
                    newObject = default(T);
                    return false;
                }
                streamReader = new StreamReader(fileName);
                XmlSerializer Deserializer = XmlSerializer.FromTypes(new Type[] { typeof(T) })[0];
                newObject = (T)Deserializer.Deserialize(streamReader);
                streamReader.Close();
                return true;
            }
            catch (Exception ex)
            {
                App.Logger.WriteToErrorFile("Error \"" + ex.Message + "\" encountered while attempting to load XML file \"" + fileName + "\". File may be missing, modified, or from an earlier version of this program.\r\n ... Inner exception for above error is \"" + ex.InnerException + "\"");
                newObject = default(T);
                try { streamReader.Close(); }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// The folder is made current only around File.Create, so fileName is resolved inside that
        /// folder; the previous directory is restored before serializing.
        /// </summary>
        public static bool WriteXmlArray<T>(T[] arrayToWrite1D, string folder, string fileName)
        {
            string CurrDir = System.IO.Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(folder);
                Stream FileStream = File.Create(fileName);
                Directory.SetCurrentDirectory(CurrDir);
                XmlSerializer Serializer = new XmlSerializer(typeof(T[]));
                Serializer.Serialize(FileStream, arrayToWrite1D);
                FileStream.Close();
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error " + e.Message + " writing 1D array to XML file " + fileName);
                return false;
            }
        }

        /// <summary>
        /// Unlike the writer, this takes no folder, so fileName is resolved against the current
        /// directory. On failure it shows a message box and sets the output to null.
        /// </summary>
        public static bool ReadXmlArray<T>(out T[] newArray1D, string fileName)
        {
            StreamReader streamReader = null;
            try
            {
                streamReader = new StreamReader(fileName);
                XmlSerializer Deserializer = new XmlSerializer(typeof(T[]));
                newArray1D = (T[])Deserializer.Deserialize(streamReader);
                streamReader.Close();
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error " + e.Message + " wreading 1D array from XML file " + fileName);
                newArray1D = null;
                if (streamReader != null) streamReader.Close();
                return false;
            }
        }

        /// <summary>
        /// Works like WriteXmlArray, but for a jagged array, whose rows may differ in length.
        /// </summary>
        public static bool WriteXmlArray2D<T>(T[][] arrayToWrite2D, string folder, string fileName)
        {
            try
            {
                string CurrDir = Directory.GetCurrentDirectory();
                Directory.SetCurrentDirectory(folder);
                Stream FileStream = File.Create(fileName);
                Directory.SetCurrentDirectory(CurrDir);
                XmlSerializer Serializer = new XmlSerializer(typeof(T[][]));
                Serializer.Serialize(FileStream, arrayToWrite2D);
                FileStream.Close();
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error " + e.Message + " writing 2D array to XML file " + fileName);
                return false;
            }
        }

        /// <summary>
        /// The deserialized jagged array keeps each row's stored length; on failure the output is
        /// null and false is returned.
        /// </summary>
        public static bool ReadXmlArray2D<T>(out T[][] newArray2D, string fileName)
        {
            StreamReader streamReader = null;
            try
            {
                streamReader = new StreamReader(fileName);
                XmlSerializer Deserializer = new XmlSerializer(typeof(T[][]));
                newArray2D = (T[][])Deserializer.Deserialize(streamReader);
                streamReader.Close();
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error " + e.Message + " reading 2D array from XML file " + fileName);
                newArray2D = null;
                if (streamReader != null) streamReader.Close();
                return false;
            }
        }
    }
}
