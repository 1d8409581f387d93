// Replacement for the Zyan remoting library, which no registry here serves: own code written from
// its callers. Calls, replies and events travel as BinaryFormatter messages over one TCP
// connection, each prefixed by its length. No encryption, no compression.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zyan.Communication
{
    /// <summary>
    /// One message on the wire: a call (CallId above 0, Method set), its reply (same CallId,
    /// Result or Error) or an event (CallId 0, Target is the subscription key).
    /// </summary>
    [Serializable]
    internal class ZyanMessage
    {
        public const string Hello = "<hello>";
        public const string Subscribe = "<subscribe>";
        public const string Unsubscribe = "<unsubscribe>";

        public int CallId;
        public string Target;
        public string DeclaringType;
        public string Method;
        public string[] ParameterTypes;
        public object[] Arguments;
        public object Result;
        public Exception Error;

        public static void Write(Stream stream, ZyanMessage message)
        {
            var buffer = new MemoryStream();
            buffer.Position = 4;
            new BinaryFormatter().Serialize(buffer, message);
            var bytes = buffer.GetBuffer();
            BitConverter.GetBytes((int)buffer.Length - 4).CopyTo(bytes, 0);
            stream.Write(bytes, 0, (int)buffer.Length);
        }

        /// <summary>
        /// Throws EndOfStreamException when the other side has closed the connection.
        /// </summary>
        public static ZyanMessage Read(Stream stream)
        {
            int length = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
            return (ZyanMessage)new BinaryFormatter().Deserialize(new MemoryStream(ReadExactly(stream, length)));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(data, read, count - read)) == 0)
                    throw new EndOfStreamException();
            }
            return data;
        }
    }
}
