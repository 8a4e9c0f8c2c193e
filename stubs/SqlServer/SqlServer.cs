// Stand-in for Microsoft SQL Server, which can't be had on these machines. It listens on
// 127.0.0.1:1433, speaks just the part of TDS 7.4 that the program's SqlClient sends, and hands
// the SQL on to an in-memory SQLite database. It runs the SQL files named on its command line first:
//     dotnet run --project stubs/SqlServer -- src/Employee.sql
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// One client connection, answered from its own connection to the shared SQLite database
    /// </summary>
    class Session
    {
        const string Database = "Data Source=SqlServer;Mode=Memory;Cache=Shared";
        /// <summary>
        /// The packet size in force: the server never changes it
        /// </summary>
        const int PacketSize = 4096;
        /// <summary>
        /// SQL_Latin1_General_CP1_CI_AS
        /// </summary>
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly Stream myStream;
        readonly SqliteConnection myConnection = new SqliteConnection(Database);
        SqliteTransaction myTransaction = null;
        long myTransactionId = 0;
        readonly MemoryStream myReply = new MemoryStream();
        readonly BinaryWriter myWriter;

        Session(Stream stream)
        {
            myStream = stream;
            myWriter = new BinaryWriter(myReply);
        }

        static void Main(string[] args)
        {
            // This connection keeps the in-memory database alive as long as the server runs.
            SqliteConnection keeper = new SqliteConnection(Database);
            keeper.Open();
            foreach (string file in args)
            {
                SqliteCommand command = keeper.CreateCommand();
                command.CommandText = Translate(File.ReadAllText(file));
                command.ExecuteNonQuery();
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => { using (client) new Session(client.GetStream()).Run(); });
            }
        }

        /// <summary>
        /// Where SQL Server's SQL differs from SQLite's in what the program sends
        /// </summary>
        static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bSCOPE_IDENTITY\(\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
        }

        void Run()
        {
            try
            {
                using (myConnection)
                {
                    myConnection.Open();
                    byte type;
                    byte[] message;
                    while ((message = Receive(out type)) != null)
                    {
                        if (type == 0x12)
                            PreLogin();
                        else if (type == 0x10)
                            Login();
                        else if (type == 0x01)
                        {
                            // A SQL batch: its text follows ALL_HEADERS.
                            int start = BitConverter.ToInt32(message, 0);
                            Execute(Encoding.Unicode.GetString(message, start, message.Length - start),
                                new KeyValuePair<string, object>[0], 0xFD);
                        }
                        else if (type == 0x03)
                            Rpc(message);
                        else if (type == 0x0E)
                            TransactionManager(message);
                        Send();
                    }
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException))
                    Console.Error.WriteLine(e);
            }
        }

        /// <summary>
        /// Reads the packets of one message; null when the client has gone
        /// </summary>
        byte[] Receive(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (myStream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                myStream.ReadExactly(payload);
                message.Write(payload);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        /// <summary>
        /// Sends the tokens written so far as one response, split into packets
        /// </summary>
        void Send()
        {
            byte[] reply = myReply.ToArray();
            myReply.SetLength(0);
            int offset = 0;
            byte packet = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, reply.Length - offset);
                byte last = (byte)(offset + length == reply.Length ? 1 : 0);
                myStream.Write(new byte[] { 4, last, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 });
                myStream.Write(reply, offset, length);
                offset += length;
            } while (offset < reply.Length);
        }

        void PreLogin()
        {
            // VERSION at offset 11 (6 bytes), ENCRYPTION at 17: 2, not supported, so the client starts no TLS.
            myWriter.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
        }

        void Login()
        {
            // Any login is accepted: LOGINACK for TDS 7.4, then the collation, without which the
            // client fails on its first string parameter.
            const string name = "SQL Server stand-in";
            myWriter.Write((byte)0xAD);
            myWriter.Write((ushort)(10 + 2 * name.Length));
            myWriter.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)name.Length });
            myWriter.Write(Encoding.Unicode.GetBytes(name));
            myWriter.Write(new byte[] { 16, 0, 0, 0 });
            myWriter.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            myWriter.Write(Collation);
            myWriter.Write((byte)0);
            Done(0xFD, 0, 0, 0);
        }

        /// <summary>
        /// Calls of sp_executesql: the statement, the parameter list, then the parameters
        /// </summary>
        void Rpc(byte[] m)
        {
            int p = BitConverter.ToInt32(m, 0);
            while (p < m.Length)
            {
                // The procedure, by its id or by its name, and the option flags
                int nameLength = BitConverter.ToUInt16(m, p);
                p += nameLength == 0xFFFF ? 6 : 4 + 2 * nameLength;
                List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
                while (p < m.Length && m[p] != 0xFF)
                {
                    string name = Encoding.Unicode.GetString(m, p + 1, 2 * m[p]);
                    // the name and the status flags
                    p += 2 + 2 * m[p];
                    object value = null;
                    if (m[p] == 0x26)
                    {
                        // INTN: its maximum length, then the value's length, 0 for null
                        int length = m[p + 2];
                        if (length > 0)
                            value = length == 8 ? BitConverter.ToInt64(m, p + 3) : BitConverter.ToInt32(m, p + 3);
                        p += 3 + length;
                    }
                    else
                    {
                        // NVARCHAR: its maximum length and collation come before the value.
                        int length = BitConverter.ToUInt16(m, p + 8);
                        if (length == 0xFFFF)
                            length = 0;
                        else
                            value = Encoding.Unicode.GetString(m, p + 10, length);
                        p += 10 + length;
                    }
                    values.Add(new KeyValuePair<string, object>(name, value));
                }
                p++;
                Execute((string)values[0].Value, values.Skip(2), 0xFF);
                myWriter.Write((byte)0x79);
                myWriter.Write(0);
                Done(0xFE, p < m.Length ? 1 : 0, 0, 0);
            }
        }

        /// <summary>
        /// Runs SQL and writes its results, each ended by a token of type done (DONE or DONEINPROC)
        /// </summary>
        void Execute(string sql, IEnumerable<KeyValuePair<string, object>> parameters, byte done)
        {
            int more = done == 0xFF ? 1 : 0;
            try
            {
                using (SqliteCommand command = myConnection.CreateCommand())
                {
                    command.CommandText = Translate(sql);
                    command.Transaction = myTransaction;
                    foreach (KeyValuePair<string, object> parameter in parameters)
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                ResultSet(reader, done);
                        } while (reader.NextResult());
                        if (reader.RecordsAffected < 0)
                            Done(done, more, 0, 0);
                        else
                            Done(done, more | 0x10, 0, reader.RecordsAffected);
                    }
                }
            }
            catch (SqliteException e)
            {
                myWriter.Write((byte)0xAA);
                myWriter.Write((ushort)(14 + 2 * e.Message.Length));
                myWriter.Write(50000);
                // state and class, the message, no server or procedure name, line 1
                myWriter.Write(new byte[] { 1, 16 });
                myWriter.Write((ushort)e.Message.Length);
                myWriter.Write(Encoding.Unicode.GetBytes(e.Message));
                myWriter.Write(new byte[] { 0, 0 });
                myWriter.Write(1);
                Done(done, more | 2, 0, 0);
            }
        }

        /// <summary>
        /// COLMETADATA with INTN for integers and NVARCHAR for the rest, the rows, and a DONE for SELECT
        /// </summary>
        void ResultSet(SqliteDataReader reader, byte done)
        {
            bool[] integer = new bool[reader.FieldCount];
            myWriter.Write((byte)0x81);
            myWriter.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                integer[i] = reader.GetFieldType(i) == typeof(long);
                // user type, then the flags: nullable
                myWriter.Write(0);
                myWriter.Write((ushort)1);
                if (integer[i])
                    myWriter.Write(new byte[] { 0x26, 8 });
                else
                {
                    myWriter.Write((byte)0xE7);
                    myWriter.Write((ushort)8000);
                    myWriter.Write(Collation);
                }
                myWriter.Write((byte)reader.GetName(i).Length);
                myWriter.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
            }

            long rows = 0;
            while (reader.Read())
            {
                rows++;
                myWriter.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (integer[i] && reader.IsDBNull(i))
                        myWriter.Write((byte)0);
                    else if (integer[i])
                    {
                        myWriter.Write((byte)8);
                        myWriter.Write(reader.GetInt64(i));
                    }
                    else if (reader.IsDBNull(i))
                        myWriter.Write((ushort)0xFFFF);
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(reader.GetString(i));
                        myWriter.Write((ushort)text.Length);
                        myWriter.Write(text);
                    }
                }
            }
            Done(done, 0x11, 0xC1, rows);
        }

        /// <summary>
        /// Begin (5), commit (7) and rollback (8) of the SQLite connection's own transaction
        /// </summary>
        void TransactionManager(byte[] m)
        {
            int request = BitConverter.ToUInt16(m, BitConverter.ToInt32(m, 0));
            if (request == 5)
            {
                myTransaction = myConnection.BeginTransaction();
                myTransactionId++;
            }
            else
            {
                if (request == 7)
                    myTransaction?.Commit();
                else
                    myTransaction?.Rollback();
                myTransaction = null;
            }
            // ENVCHANGE 8 (begin) carries the new descriptor, 9 (commit) and 10 (rollback) the old one.
            myWriter.Write(new byte[] { 0xE3, 11, 0, (byte)(request == 5 ? 8 : request + 2) });
            if (request != 5)
                myWriter.Write((byte)0);
            myWriter.Write((byte)8);
            myWriter.Write(myTransactionId);
            if (request == 5)
                myWriter.Write((byte)0);
            Done(0xFD, 0, 0, 0);
        }

        void Done(byte token, int status, int command, long count)
        {
            myWriter.Write(token);
            myWriter.Write((ushort)status);
            myWriter.Write((ushort)command);
            myWriter.Write(count);
        }
    }
}
