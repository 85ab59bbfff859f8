// Stand-in for SQL Server: it speaks the part of the TDS protocol that FromTSV2SQL's SqlConnection and
// SqlBulkCopy use (PRELOGIN, LOGIN7, the bulk copy's metadata query, insert bulk and BULK LOAD), and
// appends every row that it receives to DATA_FOLDER/<table>.tsv. Windows sign-in is not checked.
// Usage: SqlServerStandIn PORT SCHEMA_FILE DATA_FOLDER
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class Program
    {
        public static int PACKET_SIZE = 4096;
        public static byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public static List<string> columnNames = new List<string>();
        public static List<int> columnLengths = new List<int>();
        public static string dataFileName;

        static void Main(string[] args)
        {
            // The table and its NVARCHAR(n) columns, from the CREATE TABLE in the schema file
            string schema = File.ReadAllText(args[1]);
            Match create = Regex.Match(schema, @"CREATE\s+TABLE\s+(?:\[?\w+\]?\.)?\[?(\w+)\]?\s*\((.*)\)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string tableName = create.Groups[1].Value;
            foreach (Match column in Regex.Matches(create.Groups[2].Value, @"\[?(\w+)\]?\s+NVARCHAR\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase))
            {
                columnNames.Add(column.Groups[1].Value);
                columnLengths.Add(int.Parse(column.Groups[2].Value));
            }
            Directory.CreateDirectory(args[2]);
            dataFileName = Path.Combine(args[2], tableName + ".tsv");

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1," + args[0] + " for table " + tableName);
            while (true)
            {
                // Connections are served one at a time, and the next is accepted only after the
                // client closes, while SQL Server serves many at once.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        public static void Serve(NetworkStream stream)
        {
            byte type;
            byte[] message;
            while ((message = ReadMessage(stream, out type)) != null)
            {
                MemoryStream reply = new MemoryStream();
                if (type == 0x12)
                {
                    // PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
                    reply.Write(new byte[] { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF });
                    reply.Write(new byte[] { 11, 0, 0x0C, 0x38, 0, 0, 0x02, 0x00, 0x00 });
                }
                else if (type == 0x10)
                {
                    // LOGIN7: the database that the client names, the packet size, LOGINACK, DONE
                    string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                    WriteEnvChange(reply, 1, database, "master");
                    WriteEnvChange(reply, 4, PACKET_SIZE.ToString(), PACKET_SIZE.ToString());
                    MemoryStream loginAck = new MemoryStream();
                    loginAck.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
                    WriteBVarChar(loginAck, "SqlServerStandIn");
                    loginAck.Write(new byte[] { 11, 0, 0x0C, 0x38 });
                    WriteToken(reply, 0xAD, loginAck.ToArray());
                    WriteDone(reply, 0xFD, 0x0000, 0, 0);
                }
                else if (type == 0x01)
                {
                    // SQL batch, after its ALL_HEADERS
                    int headersLength = BitConverter.ToInt32(message, 0);
                    string text = Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
                    // Any batch that lacks FMTONLY gets only an empty DONE and is never run,
                    // unlike SQL Server, which executes the batch.
                    if (text.Contains("FMTONLY"))
                        WriteTableMetadata(reply);
                    else
                        WriteDone(reply, 0xFD, 0x0000, 0, 0);
                }
                else if (type == 0x07)
                {
                    // BULK LOAD: COLMETADATA, ROWs, DONE
                    long rows = StoreRows(message);
                    WriteDone(reply, 0xFD, 0x0010, 0, rows);
                }
                SendReply(stream, reply.ToArray());
            }
        }

        // The three result sets that SqlBulkCopy reads: @@trancount, the table's columns, their collations
        public static void WriteTableMetadata(MemoryStream reply)
        {
            // These result sets always describe the schema file's table, whatever table the query
            // names, while SQL Server answers for the table that was named.
            reply.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 0x09, 0x00, 0x26, 4, 0 });
            reply.Write(new byte[] { 0xD1, 4, 0, 0, 0, 0 });
            WriteDone(reply, 0xFD, 0x0011, 0, 1);

            reply.WriteByte(0x81);
            reply.Write(BitConverter.GetBytes((ushort)columnNames.Count));
            for (int i = 0; i < columnNames.Count; i++)
                WriteNVarCharColumn(reply, columnNames[i], columnLengths[i]);
            WriteDone(reply, 0xFD, 0x0011, 0, 0);

            reply.Write(new byte[] { 0x81, 4, 0, 0, 0, 0, 0, 0x09, 0x00, 0x26, 4 });
            WriteBVarChar(reply, "colid");
            WriteNVarCharColumn(reply, "name", 128);
            reply.Write(new byte[] { 0, 0, 0, 0, 0x09, 0x00, 0xAD, 5, 0 });
            WriteBVarChar(reply, "tds_collation_100");
            WriteNVarCharColumn(reply, "collation_name", 128);
            for (int i = 0; i < columnNames.Count; i++)
            {
                reply.Write(new byte[] { 0xD1, 4 });
                reply.Write(BitConverter.GetBytes(i + 1));
                byte[] name = Encoding.Unicode.GetBytes(columnNames[i]);
                reply.Write(BitConverter.GetBytes((ushort)name.Length));
                reply.Write(name);
                reply.Write(new byte[] { 5, 0 });
                reply.Write(COLLATION);
                reply.Write(new byte[] { 0xFF, 0xFF });
            }
            reply.Write(new byte[] { 0x79, 0, 0, 0, 0 });
            WriteDone(reply, 0xFE, 0x0010, 0x00E0, columnNames.Count);
            WriteDone(reply, 0xFD, 0x0000, 0, 0);
        }

        // Appends the ROWs of a BULK LOAD message to the table's file and returns how many there were
        public static long StoreRows(byte[] message)
        {
            int position = 1;
            int columnCount = BitConverter.ToUInt16(message, position);
            position += 2;
            for (int i = 0; i < columnCount; i++)
            {
                // UserType, Flags, 0xE7, max length, collation, then the name
                position += 4 + 2 + 1 + 2 + 5;
                position += 1 + 2 * message[position];
            }
            StringBuilder rows = new StringBuilder();
            long rowCount = 0;
            while (message[position] == 0xD1)
            {
                position++;
                for (int i = 0; i < columnCount; i++)
                {
                    int length = BitConverter.ToUInt16(message, position);
                    position += 2;
                    if (i > 0)
                        rows.Append('\t');
                    // A NULL field is written as an empty field, so NULL and an empty string are
                    // stored alike, unlike SQL Server, which keeps them apart.
                    if (length != 0xFFFF)
                    {
                        rows.Append(Encoding.Unicode.GetString(message, position, length));
                        position += length;
                    }
                }
                rows.Append('\n');
                rowCount++;
            }
            File.AppendAllText(dataFileName, rows.ToString());
            return rowCount;
        }

        public static void WriteNVarCharColumn(MemoryStream stream, string name, int length)
        {
            stream.Write(new byte[] { 0, 0, 0, 0, 0x09, 0x00, 0xE7 });
            stream.Write(BitConverter.GetBytes((ushort)(2 * length)));
            stream.Write(COLLATION);
            WriteBVarChar(stream, name);
        }

        public static void WriteEnvChange(MemoryStream stream, byte type, string newValue, string oldValue)
        {
            MemoryStream change = new MemoryStream();
            change.WriteByte(type);
            WriteBVarChar(change, newValue);
            WriteBVarChar(change, oldValue);
            WriteToken(stream, 0xE3, change.ToArray());
        }

        public static void WriteToken(MemoryStream stream, byte token, byte[] data)
        {
            stream.WriteByte(token);
            stream.Write(BitConverter.GetBytes((ushort)data.Length));
            stream.Write(data);
        }

        public static void WriteBVarChar(MemoryStream stream, string value)
        {
            stream.WriteByte((byte)value.Length);
            stream.Write(Encoding.Unicode.GetBytes(value));
        }

        public static void WriteDone(MemoryStream stream, byte token, ushort status, ushort command, long count)
        {
            stream.WriteByte(token);
            stream.Write(BitConverter.GetBytes(status));
            stream.Write(BitConverter.GetBytes(command));
            stream.Write(BitConverter.GetBytes(count));
        }

        // Reads one message, packet after packet until the last; null when the client has closed
        public static byte[] ReadMessage(NetworkStream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFull(stream, header))
                    return null;
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFull(stream, body))
                    return null;
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        public static bool ReadFull(NetworkStream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                    return false;
                read += count;
            }
            return true;
        }

        // Sends a reply as type 0x04 packets of at most PACKET_SIZE bytes
        public static void SendReply(NetworkStream stream, byte[] reply)
        {
            int position = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PACKET_SIZE - 8, reply.Length - position);
                bool last = position + length == reply.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(reply, position, length);
                position += length;
            } while (position < reply.Length);
        }
    }
}
