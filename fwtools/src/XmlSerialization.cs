using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace de.fenletec
{
    public static class XmlSerialization
    {
        /// <summary>
        /// Convert CrLf sequences into Lf
        /// </summary>
        public static IEnumerable<byte> CrLfToLfConverter(this IEnumerable<byte> input)
        {
            // Each byte is held back one step so a CR can be dropped once the next byte shows it
            // is followed by LF. postPone says whether a held byte exists.
            bool postPone =false;
            byte previous = 0x00;
            foreach (byte current in input)
            {
                // Windows Newline => Suppress CR before LF
                if ((previous == 0x0D) && (current == 0x0A))
                    postPone = false;

                // Old Mac Style newline
                if ((previous == 0x0D) && (current != 0x0A))
                    previous = 0x0A;

                // Example: CR CR LF gives LF LF, since a lone CR becomes LF and a CR before LF is
                // dropped.
                if(postPone)
                    yield return previous;
                
                postPone = true;
                previous = current;
            }
            
            // Convert last CR into LF
            if (previous == 0x0D)
                previous = 0x0A;
            
            // Empty input yields nothing because postPone is still false.
            if(postPone)
                yield return previous;
        }

        /// <summary>
        /// Serialize an object into an XML file
        /// </summary>
        public static void SerializeToFile(this object objectToSerialize, string filename)
        {
            // Write XML file
            using (XmlWriter writer = XmlWriter.Create(filename,new XmlWriterSettings(){Indent=true}))
            {
                // Uses the runtime type, so a subclass is written with its own members.
                XmlSerializer serializer = new XmlSerializer(objectToSerialize.GetType());
                serializer.Serialize(writer, objectToSerialize);
            }
        }

        /// <summary>
        /// Derserialize an object from an XML file.
        /// </summary>
        public static T Deserialize<T>(this string filename)
        {
            using (XmlReader reader = XmlReader.Create(filename))
            {
                XmlSerializer deSerializer = new XmlSerializer(typeof(T));
                return (T)deSerializer.Deserialize(reader);
            }
        }
    }
}
