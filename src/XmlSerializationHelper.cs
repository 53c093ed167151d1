/*
 * Saves one object of any XML-serializable type to a file and loads it back, reporting failure
 * through the return value instead of an exception; the stream is closed in finally either way.
 */
using System.IO;
using System.Xml.Serialization;

namespace ChainPop.Simulation
{
  public static class XmlSerializationHelper
  {
    /// <summary>
    /// Returns false if opening the file or serializing throws; the exception itself is discarded.
    /// </summary>
    public static bool Serialize<T>(string filename, T data)
    {
      TextWriter textWriter = null;
      bool result = true;
      try
      {
        textWriter = new StreamWriter(filename);
        XmlSerializer serializer = new XmlSerializer(typeof(T));
        serializer.Serialize(textWriter, data);
      }
      catch
      {
        result = false;
      }
      finally
      {
        if (textWriter != null)
        {
          textWriter.Close();
        }
      }

      return result;
    }

    /// <summary>
    /// A missing file and an unreadable or malformed one both give default(T), which is null for
    /// reference types, so callers cannot tell them apart.
    /// </summary>
    public static T Deserialize<T>(string filename)
    {
      TextReader textReader = null;
      T data = default(T);
      try
      {
        if (!File.Exists(filename))
        {
          return data;
        }

        textReader = new StreamReader(filename);
        XmlSerializer deSerializer = new XmlSerializer(typeof(T));
        data = (T)deSerializer.Deserialize(textReader);
      }
      catch
      {
        data = default(T);
      }
      finally
      {
        if (textReader != null)
        {
          textReader.Close();
        }
      }
      return data;
    }
  }
}
