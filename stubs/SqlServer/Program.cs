// A stand-in for SQL Server, for DALHelper's tests and example: enough of SQL Server's wire protocol (TDS 7.4)
// for System.Data.SqlClient, with the SQL run by one in-memory SQLite database; README.md says what it leaves out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

public static class SqlServer
{
    private static readonly SqliteConnection Db = new("Data Source=:memory:");
    private static readonly Dictionary<string, string> Procedures = new(StringComparer.OrdinalIgnoreCase);

    public static void Main(string[] args)
    {
        Console.WriteLine("SQL Server stand-in on 127.0.0.1," + Listen(int.Parse(args[0])));
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on 127.0.0.1 at the port, or a free one for 0, and returns it; each connection has a thread.</summary>
    public static int Listen(int port)
    {
        Db.Open();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static void Serve(TcpClient client)
    {
        var stream = client.GetStream();
        try
        {
            while (true)
            {
                var request = new MemoryStream();
                var header = new byte[8];
                do
                {
                    stream.ReadExactly(header);
                    var body = new byte[(header[2] << 8 | header[3]) - 8];
                    stream.ReadExactly(body);
                    request.Write(body);
                }
                while ((header[1] & 1) == 0);
                var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                if (header[0] == 0x12)
                {
                    // PRELOGIN: VERSION, and ENCRYPTION as NOT_SUP.
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                }
                else if (header[0] == 0x10)
                {
                    // LOGIN7: LOGINACK for TDS 7.4, then an ENVCHANGE to the default collation.
                    w.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0, 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
                    // Nothing in the LOGIN7 packet is read, so any user and password log in,
                    // unlike SQL Server, which checks them.
                    Done(w, 0xFD, 0, 0, 0);
                }
                else
                {
                    request.Position = 0;
                    lock (Db)
                    {
                        Request(w, header[0] == 3, new BinaryReader(request, Encoding.Unicode));
                    }
                }
                var reply = ((MemoryStream)w.BaseStream).ToArray();
                for (int offset = 0, size; offset < reply.Length; offset += size)
                {
                    size = Math.Min(4088, reply.Length - offset);
                    stream.Write(new byte[] { 4, (byte)(offset + size == reply.Length ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)(offset / 4088 + 1), 0 });
                    stream.Write(reply, offset, size);
                }
            }
        }
        catch (IOException)
        {
            client.Dispose();
        }
    }

    /// <summary>Runs a SQL batch, or an RPC: a kept procedure, or sp_executesql (proc id 10) with the statement first.</summary>
    private static void Request(BinaryWriter w, bool rpc, BinaryReader r)
    {
        try
        {
            // ALL_HEADERS, then the batch's text, or the RPC's name (or 0xFFFF and a proc id) and its flags.
            r.ReadBytes(r.ReadInt32() - 4);
            int length = rpc ? r.ReadUInt16() : (int)(r.BaseStream.Length - r.BaseStream.Position) / 2;
            string sql = length == 0xFFFF ? null : new string(r.ReadChars(length)), name = rpc ? sql : null;
            var parameters = new List<SqliteParameter>();
            r.ReadBytes(length == 0xFFFF ? 4 : 2);
            while (rpc && r.BaseStream.Position < r.BaseStream.Length)
            {
                // A parameter's name, its status flags, then its type.
                parameters.Add(new SqliteParameter(new string(r.ReadChars(r.ReadByte())), Value(r, r.ReadBytes(2)[1])));
            }
            if (rpc && name == null)
            {
                sql = (string)parameters[0].Value;
                parameters.RemoveRange(0, 2);
            }
            else if (rpc && !Procedures.TryGetValue(name, out sql))
            {
                throw new KeyNotFoundException("Could not find stored procedure '" + name + "'.");
            }
            long before = raw.sqlite3_total_changes(Db.Handle);
            var procedure = Regex.Match(sql, @"^\s*CREATE\s+PROC(EDURE)?\s+(\w+).*?\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (procedure.Success)
            {
                // A procedure is kept only as its text after AS, with its parameter list
                // unchecked, and a second CREATE of the same name replaces the first, where SQL
                // Server raises an error.
                Procedures[procedure.Groups[2].Value] = procedure.Groups[3].Value;
            }
            else
            {
                using var command = new SqliteCommand(sql, Db);
                command.Parameters.AddRange(parameters);
                using var reader = command.ExecuteReader();
                for (bool more = reader.FieldCount > 0; more; more = reader.NextResult())
                {
                    Results(w, reader, rpc ? 0xFF : 0xFD);
                }
            }
            Done(w, rpc ? 0xFE : 0xFD, 0x10, 0, raw.sqlite3_total_changes(Db.Handle) - before);
        }
        catch (Exception e)
        {
            // ERROR of class 16, then the last DONE with its error bit.
            w.Write((byte)0xAA);
            w.Write((short)(14 + 2 * e.Message.Length));
            w.Write(e is KeyNotFoundException ? 2812 : 50000);
            w.Write(new byte[] { 1, 16 });
            w.Write((short)e.Message.Length);
            w.Write(e.Message.ToCharArray());
            w.Write(new byte[6]);
            Done(w, rpc ? 0xFE : 0xFD, 2, 0, 0);
        }
    }

    /// <summary>Reads an RPC parameter's value after its type: NVARCHAR, INTN, BITN or FLTN.</summary>
    private static object Value(BinaryReader r, byte type)
    {
        // NVARCHAR: maximum length, collation, then the length in bytes; the others: maximum length, then length.
        int length = type == 0xE7 ? BitConverter.ToUInt16(r.ReadBytes(9), 7) : r.ReadBytes(2)[1];
        return type switch
        {
            0xE7 => length == 0xFFFF ? DBNull.Value : new string(r.ReadChars(length / 2)),
            0x26 or 0x68 or 0x6D when length == 0 => DBNull.Value,
            0x26 => length == 4 ? r.ReadInt32() : r.ReadInt64(),
            0x68 => r.ReadBoolean(),
            0x6D => r.ReadDouble(),
            _ => throw new NotSupportedException("The stand-in takes no parameter of type " + type),
        };
    }

    /// <summary>Writes a result set, every column nullable: integers as INTN 8, reals as FLTN 8, the rest as NVARCHAR.</summary>
    private static void Results(BinaryWriter w, SqliteDataReader reader, int done)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            rows.Add(new object[reader.FieldCount]);
            reader.GetValues(rows[^1]);
        }
        var types = new byte[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((short)types.Length);
        for (int c = 0; c < types.Length; c++)
        {
            var values = rows.Select(row => row[c]).Where(value => !(value is DBNull));
            // Types come from the values rather than the declared column, so an INT column returns
            // 8-byte integers, and an all-NULL column goes as INTN.
            types[c] = values.All(value => value is long) ? (byte)0x26 : values.All(value => value is long || value is double) ? (byte)0x6D : (byte)0xE7;
            w.Write(new byte[] { 0, 0, 0, 0, 1, 0, types[c] });
            w.Write(types[c] == 0xE7 ? new byte[] { 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 } : new byte[] { 8 });
            w.Write((byte)reader.GetName(c).Length);
            w.Write(reader.GetName(c).ToCharArray());
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < types.Length; c++)
            {
                var value = row[c] is DBNull ? new byte[0] : types[c] == 0x26 ? BitConverter.GetBytes((long)row[c])
                    : types[c] == 0x6D ? BitConverter.GetBytes(Convert.ToDouble(row[c])) : Encoding.Unicode.GetBytes(row[c].ToString());
                w.Write(types[c] != 0xE7 ? new[] { (byte)value.Length } : BitConverter.GetBytes((ushort)(row[c] is DBNull ? 0xFFFF : value.Length)));
                w.Write(value);
            }
        }
        Done(w, done, 0x11, 0xC1, rows.Count);
    }

    private static void Done(BinaryWriter w, int token, int status, int command, long count)
    {
        w.Write((byte)token);
        w.Write((short)status);
        w.Write((short)command);
        w.Write(count);
    }
}
