// Stand-in for SQL Server. This is not SQL Server: it is a small server for this project's tests and
// example. It listens on 127.0.0.1, speaks TDS 7.4 to System.Data.SqlClient (PRELOGIN without TLS,
// SQL logins and the NTLM handshake of Integrated Security) and hands the SQL on to SQLite. Each
// database is one SQLite file "<name>.mdf"; master.mdf holds the server's catalog.
//
// mono SqlServer.exe DATA_FOLDER [PORT] [SA_PASSWORD] [PRODUCT_VERSION]
// PORT 0 takes a free port; the first line written says where it listens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new Server(Path.GetFullPath(args.Length > 0 ? args[0] : "data"),
                args.Length > 2 ? args[2] : "", args.Length > 3 ? args[3] : "10.50.1600.1");
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 1433);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var session = new Session(server, client);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>An error that goes back to the client as an ERROR token.</summary>
    public class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;
        public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
    }

    /// <summary>The server's catalog in master.mdf and the sessions that are connected.</summary>
    public class Server
    {
        public readonly string DataFolder, Version;
        /// <summary>Major, minor and build of Version.</summary>
        public readonly int[] VersionParts = new int[3];
        public readonly object Gate = new object();
        readonly List<Session> sessions = new List<Session>();
        readonly Dictionary<string, Session> singleUser = new Dictionary<string, Session>(StringComparer.OrdinalIgnoreCase);

        public Server(string dataFolder, string saPassword, string version)
        {
            DataFolder = dataFolder;
            Version = version;
            string[] parts = version.Split('.');
            for (int i = 0; i < parts.Length && i < 3; i++) VersionParts[i] = int.Parse(parts[i]);
            Directory.CreateDirectory(dataFolder);
            Functions.Register();
            string master = Path.Combine(dataFolder, "master.mdf");
            // Here sysdatabases has only these three columns and keeps the owner as a login name,
            // whereas SQL Server's sysdatabases has more columns, among them dbid, and keeps the
            // owner as a sid.
            Catalog("CREATE TABLE IF NOT EXISTS sysdatabases(name TEXT COLLATE NOCASE, filename TEXT, owner TEXT COLLATE NOCASE)");
            Catalog("CREATE TABLE IF NOT EXISTS sysxlogins(name TEXT COLLATE NOCASE, password TEXT)");
            Catalog("CREATE VIEW IF NOT EXISTS syslogins AS SELECT name, name AS loginname FROM sysxlogins");
            Catalog("CREATE VIEW IF NOT EXISTS sysaltfiles AS SELECT name, filename FROM sysdatabases");
            // Each start re-registers master and sets sa's password to the one given on the
            // command line, whereas SQL Server keeps sa's password in master from one start to the
            // next.
            Catalog("DELETE FROM sysdatabases WHERE name = 'master'");
            Catalog("INSERT INTO sysdatabases VALUES ('master', @p0, 'sa')", master);
            Catalog("DELETE FROM sysxlogins WHERE name = 'sa'");
            Catalog("INSERT INTO sysxlogins VALUES ('sa', @p0)", saPassword);
        }

        public static SqliteConnection Open(string file)
        {
            var conn = new SqliteConnection("Data Source=" + file + ";Version=3;Default Timeout=30");
            conn.Open();
            // In the sysobjects view, type holds SQLite's words such as 'table' or 'index' rather
            // than SQL Server's codes such as 'U', and id is the entry's rowid in sqlite_master.
            using (var cmd = conn.CreateCommand())
            {
                // Each database carries the part of SQL Server's catalog that lives in a database.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS sysusers(name TEXT COLLATE NOCASE);" +
                    "CREATE TABLE IF NOT EXISTS sysprocedures(name TEXT COLLATE NOCASE, definition TEXT);" +
                    "CREATE VIEW IF NOT EXISTS sysobjects AS SELECT rowid AS id, name, type FROM sqlite_master;";
                cmd.ExecuteNonQuery();
            }
            return conn;
        }

        /// <summary>Runs SQL with @p0, @p1 … bound; returns the first value, null for NULL.</summary>
        public static object Scalar(SqliteConnection conn, string sql, params object[] values)
        {
            using (var cmd = new SqliteCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                object v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        /// <summary>Runs SQL on master's catalog, as Scalar does.</summary>
        public object Catalog(string sql, params object[] values)
        {
            lock (Gate)
                using (var conn = Open(Path.Combine(DataFolder, "master.mdf")))
                    return Scalar(conn, sql, values);
        }

        public string FileOf(string database)
        {
            return Catalog("SELECT filename FROM sysdatabases WHERE name = @p0", database) as string;
        }

        /// <summary>The file of a database that the session may enter: 911, 4060 or 924 otherwise.</summary>
        public string Enter(Session session, string database, bool login)
        {
            string file = FileOf(database);
            if (file == null)
                throw login
                    ? new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11)
                    : new SqlError(911, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.");
            lock (Gate)
            {
                Session owner;
                if (singleUser.TryGetValue(database, out owner) && owner != session)
                    throw new SqlError(924, "Database '" + database + "' is already open and can only have one user at a time.", 14);
            }
            return file;
        }

        public void Add(Session session) { lock (Gate) sessions.Add(session); }

        public void Remove(Session session)
        {
            lock (Gate)
            {
                sessions.Remove(session);
                // The single-user mark leaves with its owner, so the database then admits any
                // number of sessions, whereas SQL Server keeps the database in SINGLE_USER and
                // lets in one new connection.
                foreach (var pair in new List<KeyValuePair<string, Session>>(singleUser))
                    if (pair.Value == session) singleUser.Remove(pair.Key);
            }
        }

        /// <summary>ALTER DATABASE … SET SINGLE_USER ends the other sessions in it; MULTI_USER lets them back.</summary>
        public void SetSingleUser(Session session, string database, bool single)
        {
            if (FileOf(database) == null)
                throw new SqlError(5011, "User does not have permission to alter database '" + database + "', the database does not exist, or the database is not in a state that allows access checks.");
            lock (Gate)
            {
                Session owner;
                if (singleUser.TryGetValue(database, out owner) && owner != session)
                    throw new SqlError(5064, "Changes to the state or options of database '" + database + "' cannot be made at this time. The database is in single-user state, and a user is currently connected to it.");
                if (!single)
                {
                    singleUser.Remove(database);
                    return;
                }
                singleUser[database] = session;
                // The other sessions are always cut off, whatever follows SINGLE_USER, whereas SQL
                // Server waits for them unless a termination clause such as WITH ROLLBACK
                // IMMEDIATE is given.
                foreach (Session other in sessions.ToArray())
                    if (other != session && string.Equals(other.Database, database, StringComparison.OrdinalIgnoreCase))
                        other.Kill();
            }
        }
    }

    /// <summary>One client connection: the TDS packets, the login, and the requests.</summary>
    public partial class Session
    {
        readonly Server server;
        readonly TcpClient client;
        readonly Stream stream;
        int packetSize = 4096;
        string login = "";
        public string Database = "master";
        SqliteConnection conn;
        readonly List<string> attached = new List<string>();
        MemoryStream reply = new MemoryStream();

        public Session(Server server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            stream = client.GetStream();
        }

        public void Kill()
        {
            try { client.Close(); } catch { }
        }

        public void Run()
        {
            server.Add(this);
            try
            {
                byte[] data;
                byte type = Receive(out data);
                if (type == 0x12)
                {
                    SendPrelogin();
                    type = Receive(out data);
                }
                if (type != 0x10 || !Login(data)) return;
                while ((type = Receive(out data)) != 0)
                {
                    // Any other message type, such as an attention, is read and gets no reply,
                    // whereas SQL Server answers an attention with a DONE that marks it.
                    if (type == 0x01) Batch(data);
                    else if (type == 0x03) Rpc(data);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine(e); }
            finally
            {
                server.Remove(this);
                if (conn != null) conn.Dispose();
                client.Close();
            }
        }

        // ---- packets ----

        byte[] ReadExact(int count)
        {
            var buffer = new byte[count];
            for (int done = 0; done < count; )
            {
                int n = stream.Read(buffer, done, count - done);
                if (n <= 0) throw new IOException("closed");
                done += n;
            }
            return buffer;
        }

        /// <summary>Reads one message, joining its packets; 0 when the client has gone.</summary>
        byte Receive(out byte[] data)
        {
            var message = new MemoryStream();
            byte type;
            while (true)
            {
                byte[] header;
                try { header = ReadExact(8); }
                catch (IOException) { data = null; return 0; }
                type = header[0];
                byte[] body = ReadExact(((header[2] << 8) | header[3]) - 8);
                message.Write(body, 0, body.Length);
                if ((header[1] & 1) != 0) break;
            }
            data = message.ToArray();
            return type;
        }

        /// <summary>Sends what has been written to the reply as one tabular-result message.</summary>
        void Send()
        {
            byte[] data = reply.ToArray();
            reply = new MemoryStream();
            int offset = 0, id = 1;
            do
            {
                int n = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + n == data.Length;
                byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, n);
                offset += n;
            } while (offset < data.Length);
            stream.Flush();
        }

        void Put(params byte[] bytes) { reply.Write(bytes, 0, bytes.Length); }
        void PutShort(int v) { Put((byte)v, (byte)(v >> 8)); }
        void PutInt(int v) { Put(BitConverter.GetBytes(v)); }
        void PutLong(long v) { Put(BitConverter.GetBytes(v)); }
        void PutBString(string s) { Put((byte)s.Length); Put(Encoding.Unicode.GetBytes(s)); }
        void PutUsString(string s) { PutShort(s.Length); Put(Encoding.Unicode.GetBytes(s)); }

        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        // ---- login ----

        void SendPrelogin()
        {
            int[] v = server.VersionParts;
            // VERSION, ENCRYPTION = not supported, INSTOPT, MARS; then their data.
            Put(0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF);
            Put((byte)v[0], (byte)v[1], (byte)(v[2] >> 8), (byte)v[2], 0, 0);
            Put(0x02, 0x00, 0x00);
            Send();
        }

        string LoginString(byte[] d, int field)
        {
            int offset = BitConverter.ToUInt16(d, 36 + field * 4), length = BitConverter.ToUInt16(d, 38 + field * 4);
            return Encoding.Unicode.GetString(d, offset, length * 2);
        }

        bool Login(byte[] d)
        {
            packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(d, 8)));
            string database = LoginString(d, 8);
            // With no database named in the login, master is used, whereas SQL Server uses the
            // login's default database, and sysxlogins here has no column for one.
            if (database.Length == 0) database = "master";
            try
            {
                if ((d[25] & 0x80) != 0)
                {
                    // Integrated security: answer the NTLM NEGOTIATE with a CHALLENGE; the
                    // AUTHENTICATE that follows is taken without a check.
                    Put(0xED);
                    byte[] token = Ntlm.Challenge(d, BitConverter.ToUInt16(d, 78), BitConverter.ToUInt16(d, 80));
                    PutShort(token.Length);
                    Put(token);
                    Send();
                    byte[] authenticate;
                    if (Receive(out authenticate) != 0x11) return false;
                    login = Ntlm.UserName(authenticate);
                }
                else
                {
                    login = LoginString(d, 1);
                    byte[] password = Encoding.Unicode.GetBytes(LoginString(d, 2));
                    for (int i = 0; i < password.Length; i++)
                    {
                        int b = password[i] ^ 0xA5;
                        password[i] = (byte)((b << 4) | (b >> 4));
                    }
                    object stored = server.Catalog("SELECT password FROM sysxlogins WHERE name = @p0", login);
                    if (!(stored is string) || (string)stored != Encoding.Unicode.GetString(password))
                        throw new SqlError(18456, "Login failed for user '" + login + "'.", 14);
                }
                Use(database, true);
            }
            catch (SqlError e)
            {
                Error(e);
                Done(0xFD, 0x0002, 0, 0);
                Send();
                return false;
            }
            Put(0xE3);
            PutShort(8);
            Put(7, 5);
            Put(Collation);
            Put(0);
            int[] v = server.VersionParts;
            Put(0xAD);
            PutShort(1 + 4 + 1 + 2 * 10 + 4);
            Put(1, 0x74, 0, 0, 4);
            PutBString("SQL Server");
            Put((byte)v[0], (byte)v[1], (byte)(v[2] >> 8), (byte)v[2]);
            string size = packetSize.ToString();
            Put(0xE3);
            PutShort(3 + 4 * size.Length);
            Put(4);
            PutBString(size);
            PutBString(size);
            Done(0xFD, 0, 0, 0);
            Send();
            return true;
        }

        /// <summary>Makes the database the session's own: USE, or the database named at login.</summary>
        void Use(string database, bool login)
        {
            string file = server.Enter(this, database, login);
            string old = Database;
            SqliteConnection opened = Server.Open(file);
            if (conn != null) conn.Dispose();
            conn = opened;
            attached.Clear();
            Database = (string)server.Catalog("SELECT name FROM sysdatabases WHERE name = @p0", database);
            Put(0xE3);
            PutShort(3 + 2 * (Database.Length + old.Length));
            Put(1);
            PutBString(Database);
            PutBString(old);
        }

        // ---- tokens ----

        void Error(SqlError e)
        {
            string text = e.Message, name = "SQLSTANDIN";
            Put(0xAA);
            PutShort(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 2 * name.Length + 1 + 4);
            PutInt(e.Number);
            Put(1, e.Class);
            PutUsString(text);
            PutBString(name);
            Put(0);
            PutInt(1);
        }

        void Done(byte token, int status, int command, long count)
        {
            Put(token);
            PutShort(status);
            PutShort(command);
            PutLong(count);
        }

        void Batch(byte[] d)
        {
            int headers = BitConverter.ToInt32(d, 0);
            string sql = Encoding.Unicode.GetString(d, headers, d.Length - headers);
            try
            {
                RunBatch(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), 0xFD);
                Done(0xFD, 0, 0, 0);
            }
            catch (SqlError e)
            {
                Error(e);
                Done(0xFD, 0x0002, 0, 0);
            }
            Send();
        }

        /// <summary>One RPC: sp_executesql, or a stored procedure called by name.</summary>
        void Rpc(byte[] d)
        {
            int p = BitConverter.ToInt32(d, 0);
            int nameLength = BitConverter.ToUInt16(d, p);
            p += 2;
            string name;
            if (nameLength == 0xFFFF)
            {
                // Any other well-known procedure id, such as that of sp_prepare or sp_execute,
                // becomes the name "?", which Call turns into error 2812, whereas SQL Server runs
                // those procedures.
                name = BitConverter.ToUInt16(d, p) == 10 ? "sp_executesql" : "?";
                p += 2;
            }
            else
            {
                name = Encoding.Unicode.GetString(d, p, nameLength * 2);
                p += nameLength * 2;
            }
            p += 2;
            var parameters = new List<RpcParameter>();
            // Only the first RPC of a request is read, whereas SQL Server also runs each RPC that
            // follows a 0xFF or 0x80 separator.
            while (p < d.Length && d[p] != 0xFF && d[p] != 0x80)
                parameters.Add(RpcParameter.Read(d, ref p));
            try
            {
                if (name == "sp_executesql")
                {
                    var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 2; i < parameters.Count; i++)
                        vars[parameters[i].Name] = parameters[i].Value;
                    RunBatch((string)parameters[0].Value, vars, 0xFF);
                }
                else
                {
                    var args = new List<KeyValuePair<string, object>>();
                    foreach (RpcParameter parameter in parameters)
                        args.Add(new KeyValuePair<string, object>(parameter.Name, parameter.Value));
                    Dictionary<string, object> outputs = Call(name, args, 0xFF);
                    // The return status is always 0, whereas SQL Server sends the value the
                    // procedure gives with RETURN.
                    Put(0x79);
                    PutInt(0);
                    for (int i = 0; i < parameters.Count; i++)
                        if (parameters[i].Output && outputs != null && outputs.ContainsKey(parameters[i].Name))
                        {
                            Put(0xAC);
                            PutShort(i);
                            PutBString(parameters[i].Name);
                            Put(1);
                            parameters[i].WriteValue(reply, outputs[parameters[i].Name]);
                        }
                }
                Done(0xFE, 0, 0, 0);
            }
            catch (SqlError e)
            {
                Error(e);
                Done(0xFE, 0x0002, 0, 0);
            }
            Send();
        }

        /// <summary>Writes a result set: whole numbers as INT (BIGINT past its range), the rest as NVARCHAR.</summary>
        void Result(string[] names, List<object[]> rows, byte doneToken)
        {
            var sizes = new int[names.Length];
            // A column whose values are all NULL is typed INT, and a REAL or blob value goes out
            // as NVARCHAR text, whereas SQL Server sends each column in its declared type.
            for (int c = 0; c < names.Length; c++)
            {
                sizes[c] = 4;
                foreach (object[] row in rows)
                    if (row[c] is string) sizes[c] = 0;
                    else if (row[c] != null && sizes[c] == 4 && ((long)row[c] > int.MaxValue || (long)row[c] < int.MinValue)) sizes[c] = 8;
            }
            Put(0x81);
            PutShort(names.Length);
            for (int c = 0; c < names.Length; c++)
            {
                PutInt(0);
                PutShort(1);
                if (sizes[c] == 0) { Put(0xE7); PutShort(8000); Put(Collation); }
                else Put(0x26, (byte)sizes[c]);
                PutBString(names[c]);
            }
            foreach (object[] row in rows)
            {
                Put(0xD1);
                for (int c = 0; c < names.Length; c++)
                {
                    object v = row[c];
                    if (sizes[c] == 0)
                    {
                        if (v == null) { PutShort(0xFFFF); continue; }
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                        PutShort(text.Length);
                        Put(text);
                    }
                    else if (v == null) Put(0);
                    else if (sizes[c] == 4) { Put(4); PutInt((int)(long)v); }
                    else { Put(8); PutLong((long)v); }
                }
            }
            Done(doneToken, 0x0011, 0xC1, rows.Count);
        }
    }

    /// <summary>A parameter of an RPC request (NVARCHAR or INT), with its TYPE_INFO kept to send an
    /// OUTPUT value back.</summary>
    public class RpcParameter
    {
        public string Name;
        public bool Output;
        public object Value;
        byte[] typeInfo;

        public static RpcParameter Read(byte[] d, ref int p)
        {
            var r = new RpcParameter();
            int nameLength = d[p++];
            r.Name = Encoding.Unicode.GetString(d, p, nameLength * 2);
            p += nameLength * 2;
            r.Output = (d[p++] & 1) != 0;
            int length;
            if (d[p] == 0xE7)
            {
                r.typeInfo = Slice(d, p, 8);
                length = BitConverter.ToUInt16(d, p + 8);
                p += 10;
                r.Value = length == 0xFFFF ? null : Encoding.Unicode.GetString(d, p, length);
                if (length == 0xFFFF) length = 0;
            }
            else if (d[p] == 0x26)
            {
                r.typeInfo = Slice(d, p, 2);
                length = d[p + 2];
                p += 3;
                r.Value = length == 0 ? null : length == 8 ? BitConverter.ToInt64(d, p) : (object)BitConverter.ToInt32(d, p);
            }
            else
                throw new SqlError(8009, "The parameter type 0x" + d[p].ToString("X2") + " is not served by this stand-in.");
            p += length;
            return r;
        }

        static byte[] Slice(byte[] d, int start, int count)
        {
            var b = new byte[count];
            Array.Copy(d, start, b, 0, count);
            return b;
        }

        /// <summary>USERTYPE, FLAGS, TYPE_INFO and the value, as RETURNVALUE carries them.</summary>
        public void WriteValue(Stream s, object value)
        {
            s.Write(new byte[6], 0, 6);
            s.Write(typeInfo, 0, typeInfo.Length);
            byte[] bytes;
            if (typeInfo[0] == 0x26)
            {
                bytes = value == null ? new byte[0] : typeInfo[1] == 8 ? BitConverter.GetBytes(Convert.ToInt64(value)) : BitConverter.GetBytes(Convert.ToInt32(value));
                s.WriteByte((byte)bytes.Length);
            }
            else
            {
                bytes = value == null ? new byte[0] : Encoding.Unicode.GetBytes(Convert.ToString(value));
                s.Write(BitConverter.GetBytes((ushort)(value == null ? 0xFFFF : bytes.Length)), 0, 2);
            }
            s.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// The server's side of NTLM inside SPNEGO, as Integrated Security sends it: a CHALLENGE that
    /// grants the client's flags, and the user name read from the AUTHENTICATE.
    /// </summary>
    public static class Ntlm
    {
        static int Find(byte[] d, int start, int end)
        {
            byte[] signature = Encoding.ASCII.GetBytes("NTLMSSP\0");
            for (int i = start; i + 12 <= end; i++)
            {
                int j = 0;
                while (j < 8 && d[i + j] == signature[j]) j++;
                if (j == 8) return i;
            }
            throw new SqlError(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14);
        }

        public static byte[] Challenge(byte[] d, int offset, int length)
        {
            int negotiate = Find(d, offset, offset + length);
            // The client's flags less OEM, plus TARGET_INFO and TARGET_TYPE_DOMAIN.
            uint flags = (BitConverter.ToUInt32(d, negotiate + 12) & ~2u) | 0x00810000u;
            byte[] target = Encoding.Unicode.GetBytes("STANDIN");
            var info = new MemoryStream();
            foreach (int id in new[] { 2, 1 })
            {
                info.Write(BitConverter.GetBytes((ushort)id), 0, 2);
                info.Write(BitConverter.GetBytes((ushort)target.Length), 0, 2);
                info.Write(target, 0, target.Length);
            }
            info.Write(new byte[4], 0, 4);
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(Encoding.ASCII.GetBytes("NTLMSSP\0"));
            w.Write(2);
            w.Write((ushort)target.Length); w.Write((ushort)target.Length); w.Write(56);
            w.Write(flags);
            w.Write(Guid.NewGuid().ToByteArray(), 0, 8);
            w.Write(0L);
            w.Write((ushort)info.Length); w.Write((ushort)info.Length); w.Write(56 + target.Length);
            w.Write(new byte[] { 6, 1, 0xB1, 0x1D, 0, 0, 0, 15 });
            w.Write(target);
            w.Write(info.ToArray());
            byte[] challenge = m.ToArray();
            // negTokenResp: accept-incomplete, the NTLM mechanism, and the CHALLENGE.
            byte[] body = Concat(new byte[] { 0xA0, 3, 0x0A, 1, 1 },
                new byte[] { 0xA1, 12, 0x06, 10, 0x2B, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0A },
                Der(0xA2, Der(0x04, challenge)));
            return Der(0xA1, Der(0x30, body));
        }

        public static string UserName(byte[] d)
        {
            int a = Find(d, 0, d.Length);
            string domain = Encoding.Unicode.GetString(d, a + BitConverter.ToInt32(d, a + 32), BitConverter.ToUInt16(d, a + 28));
            string user = Encoding.Unicode.GetString(d, a + BitConverter.ToInt32(d, a + 40), BitConverter.ToUInt16(d, a + 36));
            return domain + "\\" + user;
        }

        static byte[] Der(byte tag, byte[] content)
        {
            int n = content.Length;
            byte[] length = n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
            return Concat(new[] { tag }, length, content);
        }

        static byte[] Concat(params byte[][] parts)
        {
            var m = new MemoryStream();
            foreach (byte[] part in parts) m.Write(part, 0, part.Length);
            return m.ToArray();
        }
    }
}
