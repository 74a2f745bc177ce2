// Stand-in for the SQL Server that SHL7Message (SHL7Library) keeps its messages in: a small TDS server on
// loopback, enough for Mono's SqlClient (pre-login without encryption, login, RPC requests). It
// runs the five STP_ procedures the library calls and answers the parameter query of
// SqlCommandBuilder.DeriveParameters; the rows go to the store file (Store.cs) that its
// .exe.config names. Bans: a client whose IP STP_Process_Banie has recorded is banned.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TelnoriaStubs
{
    public static class SqlServer
    {
        // Parameters of each procedure: name, then int, date or text (nvarchar(max)); out marks
        // an output parameter.
        private static readonly Dictionary<string, string[]> Procedures = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "STP_MSMQInSaveHL7Message", new[] { "@ID:int:out", "@HL7Message", "@userName", "@IPClient", "@Password", "@PCFVersion", "@RelaisVersion", "@MsmqInDate:date" } },
            { "STP_MSMQOutSaveHL7Message", new[] { "@ID:int", "@MsmqOutDate:date" } },
            { "STP_ArchiveHL7Message", new[] { "@ID:int", "@HL7Message", "@IPClient", "@UserName", "@Password", "@MessageType", "@MessageStatutID:int", "@PCFVersion",
                                               "@RelaisVersion", "@MsmqInDate:date", "@MsmqOutDate:date", "@DemandeServiceAsXml", "@ConfirmationAsXml", "@ErrorDescription" } },
            { "STP_Process_Banie", new[] { "@Message", "@IPClient" } },
            { "STP_Is_Banned", new[] { "@IPClient" } },
        };

        public static void Main(string[] args)
        {
            Store.FileName = ConfigurationManager.AppSettings["StoreFile"];
            int port = int.Parse(ConfigurationManager.AppSettings["Port"]);
            // Listens on the loopback address only, so only clients on the same machine can reach
            // it, whereas SQL Server listens on the interfaces it is configured for.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on port " + port + ", store " + Store.FileName);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(() => Serve(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                int type;
                byte[] request;
                while ((request = Receive(stream, out type)) != null)
                {
                    byte[] reply;
                    try
                    {
                        // Only pre-login (0x12), login (0x10) and RPC (0x03) packets are acted on.
                        // A SQL batch (0x01) gets a bare DONE and its text is never run, where SQL
                        // Server would execute it and return its results.
                        reply = type == 0x12 ? PreLogin() : type == 0x10 ? Login(request) : type == 0x03 ? Rpc(request)
                              : Done(0xFD, type == 0x06 ? 0x20 : 0, 0);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        // Any exception becomes error 50000, severity 16, followed by a DONE with
                        // its error bit set. SQL Server instead reports each kind of failure under
                        // its own error number.
                        reply = Concat(Error(e.Message), Done(0xFE, 0x02, 0));
                    }
                    Send(stream, reply);
                }
            }
        }

        #region Packets

        private static byte[] Receive(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(stream, header))
                    return null;
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
                if ((count = stream.Read(buffer, read, buffer.Length - read)) <= 0)
                    return false;
            return true;
        }

        private static void Send(Stream stream, byte[] reply)
        {
            const int size = 4096 - 8;
            byte id = 1;
            for (int offset = 0; offset < reply.Length || offset == 0; offset += size)
            {
                int length = Math.Min(size, reply.Length - offset);
                bool last = offset + length >= reply.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // The SPID bytes of the header stay zero, where SQL Server puts the session's id
                // there.
                packet[6] = id++;
                Array.Copy(reply, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if (last)
                    break;
            }
        }

        #endregion

        #region Login

        private static byte[] PreLogin()
        {
            // VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID and MARS, then their data.
            byte[] options = { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 4, 0x04, 0, 38, 0, 1, 0xFF };
            byte[] data = { 11, 0, 0x0C, 0x38, 0, 0, 0x02, 0x00, 0, 0, 0, 0, 0x00 };
            return Concat(options, data);
        }

        private static byte[] Login(byte[] login)
        {
            // Login7 keeps the database name's offset at byte 68 and its length in characters at
            // byte 70. The user name and password are never read, so any login succeeds, where SQL
            // Server rejects wrong credentials.
            int offset = BitConverter.ToUInt16(login, 68), length = BitConverter.ToUInt16(login, 70);
            string database = length > 0 ? Encoding.Unicode.GetString(login, offset, length * 2) : "master";
            Tokens t = new Tokens();
            t.Byte(0xE3); t.UShort(3 + 2 * database.Length); t.Byte(1); t.BVarChar(database); t.BVarChar("");
            t.Byte(0xE3); t.UShort(8); t.Byte(7); t.Byte(5); t.Bytes(Collation); t.Byte(0);
            t.Byte(0xE3); t.UShort(1 + 9 + 9); t.Byte(4); t.BVarChar("4096"); t.BVarChar("4096");
            const string program = "TELNORIA SQL stand-in";
            t.Byte(0xAD); t.UShort(1 + 4 + 1 + 2 * program.Length + 4); t.Byte(1);
            t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); t.BVarChar(program); t.Bytes(new byte[] { 11, 0, 0, 0 });
            return Concat(t.ToArray(), Done(0xFD, 0, 0));
        }

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        #endregion

        #region RPC

        private static byte[] Rpc(byte[] request)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(request), Encoding.Unicode);
            r.BaseStream.Position = r.ReadUInt32();
            int nameLength = r.ReadUInt16();
            // A procedure given by id (name length 0xFFFF, as the protocol does for sp_executesql
            // and its kin) is refused here, where SQL Server runs it.
            if (nameLength == 0xFFFF)
                throw new NotSupportedException("Procedure " + r.ReadUInt16() + " non supportee");
            string name = new string(r.ReadChars(nameLength));
            r.ReadUInt16();
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string parameter = new string(r.ReadChars(r.ReadByte()));
                // The parameter's status flags, including the output flag, are skipped. Which
                // values come back is fixed by Execute, not by what the client marked as output.
                r.ReadByte();
                parameters[parameter] = ReadValue(r);
            }
            // Only the procedure's own name counts: [db].[sys].[sp_procedure_params_100_managed].
            name = name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
            if (name.Equals("sp_procedure_params_100_managed", StringComparison.OrdinalIgnoreCase))
                return ProcedureParameters((string)parameters["@procedure_name"]);
            // Only the five names in Procedures run, and their arguments are not checked against
            // those lists. A missing parameter simply reads as null or DBNull, where SQL Server
            // would refuse the call.
            if (!Procedures.ContainsKey(name))
                throw new InvalidOperationException("Procedure inconnue: " + name);
            return Execute(name, parameters);
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6F: case 0x6D: case 0x6E:
                    r.ReadByte();
                    return Fixed(type, r.ReadBytes(r.ReadByte()));
                case 0x30: return Fixed(0x26, r.ReadBytes(1));
                case 0x34: return Fixed(0x26, r.ReadBytes(2));
                case 0x38: return Fixed(0x26, r.ReadBytes(4));
                case 0x7F: return Fixed(0x26, r.ReadBytes(8));
                case 0x32: return Fixed(0x68, r.ReadBytes(1));
                case 0x3D: return Fixed(0x6F, r.ReadBytes(8));
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                    int max = r.ReadUInt16();
                    r.ReadBytes(5);
                    byte[] text = max == 0xFFFF ? ReadPlp(r) : ReadShortData(r);
                    return text == null ? null : (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(28591)).GetString(text);
                default:
                    // Any other parameter type, such as decimal, uniqueidentifier or binary, ends
                    // in an error here, though SQL Server accepts it.
                    throw new NotSupportedException("Type de parametre non supporte: 0x" + type.ToString("X2"));
            }
        }

        private static object Fixed(byte type, byte[] data)
        {
            if (data.Length == 0)
                return null;
            if (type == 0x68)
                return data[0] != 0;
            if (type == 0x6F && data.Length == 8)
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(BitConverter.ToUInt32(data, 4) * 10 / 3.0);
            if (type == 0x6F)
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2));
            if (type == 0x26)
                return data.Length == 1 ? data[0] : data.Length == 2 ? BitConverter.ToInt16(data, 0) : data.Length == 4 ? BitConverter.ToInt32(data, 0) : (object)BitConverter.ToInt64(data, 0);
            throw new NotSupportedException("Type de parametre non supporte: 0x" + type.ToString("X2"));
        }

        private static byte[] ReadShortData(BinaryReader r)
        {
            int length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        private static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            MemoryStream data = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) != 0;)
                data.Write(r.ReadBytes(chunk), 0, chunk);
            return data.ToArray();
        }

        /// <summary>
        /// The answer of [sys].[sp_procedure_params_100_managed]: the columns DeriveParameters
        /// reads for these types (name, direction, SqlDbType, size; 0 is nvarchar(max)).
        /// </summary>
        private static byte[] ProcedureParameters(string procedure)
        {
            Tokens t = new Tokens();
            t.Byte(0x81); t.UShort(4);
            t.ColumnNVarChar("PARAMETER_NAME");
            t.ColumnInt("PARAMETER_TYPE", 2);
            t.ColumnInt("MANAGED_DATA_TYPE", 2);
            t.ColumnInt("CHARACTER_MAXIMUM_LENGTH", 4);
            string[] parameters;
            Procedures.TryGetValue(procedure, out parameters);
            foreach (string parameter in parameters ?? new string[0])
            {
                string[] parts = parameter.Split(':');
                string type = parts.Length > 1 ? parts[1] : "text";
                t.Byte(0xD1);
                t.ValueNVarChar(parts[0]);
                t.ValueInt((short)(parts.Length > 2 ? 2 : 1), 2);
                t.ValueInt((short)(type == "int" ? SqlDbType.Int : type == "date" ? SqlDbType.DateTime : SqlDbType.NVarChar), 2);
                t.ValueInt(type == "int" ? 4 : type == "date" ? 8 : 0, 4);
            }
            int rows = parameters == null ? 0 : parameters.Length;
            return Concat(t.ToArray(), Done(0xFF, 0x10, rows), ReturnStatus(0), Done(0xFE, 0, 0));
        }

        private static byte[] Execute(string name, Dictionary<string, object> p)
        {
            Tokens t = new Tokens();
            Func<string, string> text = key => p.ContainsKey(key) ? (string)p[key] : null;
            Func<string, object> value = key => p.ContainsKey(key) && p[key] != null ? p[key] : DBNull.Value;
            switch (name.ToUpperInvariant())
            {
                case "STP_MSMQINSAVEHL7MESSAGE":
                    int id = Store.Update(store =>
                    {
                        DataTable messages = store.Tables["Message"];
                        int next = messages.Rows.Count == 0 ? 1 : (int)messages.Compute("MAX(ID)", "") + 1;
                        messages.Rows.Add(next, text("@HL7Message"), text("@userName"), text("@IPClient"), text("@Password"), text("@PCFVersion"),
                                          text("@RelaisVersion"), value("@MsmqInDate"), DBNull.Value);
                        return next;
                    });
                    t.Byte(0xAC); t.UShort(0); t.BVarChar("@ID"); t.Byte(0x01); t.UInt(0); t.UShort(0x0001); t.Byte(0x26); t.Byte(4); t.ValueInt(id, 4);
                    break;
                case "STP_MSMQOUTSAVEHL7MESSAGE":
                    Store.Update(store =>
                    {
                        foreach (DataRow row in store.Tables["Message"].Rows)
                            if ((int)row["ID"] == Convert.ToInt32(p["@ID"]))
                                row["MsmqOutDate"] = value("@MsmqOutDate");
                        return 0;
                    });
                    break;
                case "STP_ARCHIVEHL7MESSAGE":
                    Store.Update(store =>
                    {
                        string message = text("@HL7Message") ?? "";
                        string[] fields = message.Length > 3 ? message.Split(message[3]) : new string[0];
                        store.Tables["Archive"].Rows.Add(value("@ID"), message, text("@IPClient"), text("@UserName"), text("@Password"), text("@MessageType"),
                            value("@MessageStatutID"), text("@PCFVersion"), text("@RelaisVersion"), value("@MsmqInDate"), value("@MsmqOutDate"),
                            text("@DemandeServiceAsXml"), text("@ConfirmationAsXml"), text("@ErrorDescription"), DateTime.Now,
                            fields.Length > 9 ? fields[9].Split('\r')[0] : "", DBNull.Value, false);
                        return 0;
                    });
                    break;
                case "STP_PROCESS_BANIE":
                    Store.Update(store => store.Tables["Banie"].Rows.Add(text("@IPClient"), text("@Message"), DateTime.Now));
                    break;
                case "STP_IS_BANNED":
                    bool banned = Store.Update(store => store.Tables["Banie"].Rows.Cast<DataRow>().Any(row => row["IPClient"] as string == text("@IPClient")));
                    t.Byte(0x81); t.UShort(1); t.UInt(0); t.UShort(0x0001); t.Byte(0x68); t.Byte(1); t.BVarChar("");
                    t.Byte(0xD1); t.Byte(1); t.Byte((byte)(banned ? 1 : 0));
                    return Concat(t.ToArray(), Done(0xFF, 0x10, 1), ReturnStatus(0), Done(0xFE, 0, 0));
            }
            // Every procedure reports return status 0, whatever happened inside it.
            return Concat(t.ToArray(), ReturnStatus(0), Done(0xFE, 0, 0));
        }

        #endregion

        #region Tokens

        private class Tokens
        {
            private readonly MemoryStream m_data = new MemoryStream();

            public void Byte(int value) { m_data.WriteByte((byte)value); }
            public void Bytes(byte[] value) { m_data.Write(value, 0, value.Length); }
            public void UShort(int value) { Bytes(BitConverter.GetBytes((ushort)value)); }
            public void UInt(uint value) { Bytes(BitConverter.GetBytes(value)); }
            public void BVarChar(string value) { Byte(value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
            public void ColumnNVarChar(string name) { UInt(0); UShort(0x0001); Byte(0xE7); UShort(8000); Bytes(Collation); BVarChar(name); }
            public void ColumnInt(string name, int size) { UInt(0); UShort(0x0001); Byte(0x26); Byte(size); BVarChar(name); }
            public void ValueNVarChar(string value) { UShort(value.Length * 2); Bytes(Encoding.Unicode.GetBytes(value)); }
            public void ValueInt(long value, int size) { Byte(size); Bytes(size == 2 ? BitConverter.GetBytes((short)value) : BitConverter.GetBytes((int)value)); }
            public byte[] ToArray() { return m_data.ToArray(); }
        }

        private static byte[] Done(int token, int status, long rows)
        {
            Tokens t = new Tokens();
            t.Byte(token); t.UShort(status); t.UShort(0); t.Bytes(BitConverter.GetBytes(rows));
            return t.ToArray();
        }

        private static byte[] ReturnStatus(int status)
        {
            return Concat(new byte[] { 0x79 }, BitConverter.GetBytes(status));
        }

        private static byte[] Error(string message)
        {
            Tokens body = new Tokens();
            body.UInt(50000); body.Byte(1); body.Byte(16);
            body.UShort(message.Length); body.Bytes(Encoding.Unicode.GetBytes(message));
            body.BVarChar("TELNORIA"); body.BVarChar(""); body.UInt(1);
            byte[] data = body.ToArray();
            return Concat(new byte[] { 0xAA }, BitConverter.GetBytes((ushort)data.Length), data);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream all = new MemoryStream();
            foreach (byte[] part in parts)
                all.Write(part, 0, part.Length);
            return all.ToArray();
        }

        #endregion
    }
}
