// A stand-in for SQL Server, for running and testing impexpdata where no SQL Server can be had.
// It speaks just enough of SQL Server's wire protocol (TDS, without TLS) for System.Data.SqlClient, and runs the
// four stored procedures of src/Database/Impexpdata.sql on Codes and Customers tables that it keeps in memory.
// Start: dotnet run --project stubs/SqlServer -- [port] [code=name ...], e.g. -- 1=Retail 2=Wholesale
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class TdsServer
    {
        private const byte IntN = 0x26, NVarChar = 0xE7, DateTimeN = 0x6F;
        private const int PacketSize = 8000;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        private static readonly (string Name, byte Type)[] CustomerColumns =
            { ("Id", IntN), ("Name", NVarChar), ("Notes", NVarChar), ("CodeId", IntN), ("DateImported", DateTimeN), ("DateExported", DateTimeN) };
        private static readonly (string Name, byte Type)[] ListColumns =
            { ("Id", IntN), ("Name", NVarChar), ("Notes", NVarChar), ("Code", IntN), ("CodeName", NVarChar), ("DateImported", DateTimeN), ("DateExported", DateTimeN) };

        private readonly Dictionary<int, string> _codes;
        // Customers rows by Id, their values in the order of CustomerColumns.
        private readonly SortedDictionary<int, object[]> _customers = new SortedDictionary<int, object[]>();

        private TdsServer(Dictionary<int, string> codes)
        {
            _codes = codes;
        }

        static void Main(string[] args)
        {
            var port = args.Where(a => !a.Contains('=')).Select(int.Parse).DefaultIfEmpty(1433).First();
            var codes = args.Where(a => a.Contains('=')).Select(a => a.Split('=', 2)).ToDictionary(p => int.Parse(p[0]), p => p[1]);
            Start(port, codes);
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port} with {codes.Count} code(s). Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port, Dictionary<int, string> codes)
        {
            var server = new TdsServer(codes);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => server.Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (ReadMessage(stream) is (byte type, byte[] request))
                    {
                        var reply = new BinaryWriter(new MemoryStream());
                        switch (type)
                        {
                            case 0x12:
                                PreLogin(reply);
                                break;
                            case 0x10:
                                // Any login is accepted: the login packet is never read, so unlike
                                // SQL Server no user name or password is checked.
                                Login(reply);
                                break;
                            case 0x03:
                                lock (_customers)
                                {
                                    Rpc(new BinaryReader(new MemoryStream(request)), reply);
                                }
                                break;
                            default:
                                // Any other message type, such as a plain SQL batch, ends the
                                // connection here, whereas SQL Server would run it.
                                throw new NotSupportedException($"TDS message type 0x{type:X2}");
                        }
                        WriteMessage(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }

        private static (byte, byte[])? ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            return (header[0], message.ToArray());
        }

        private static void WriteMessage(Stream stream, byte[] data)
        {
            for (int offset = 0, id = 1; offset < data.Length; id++)
            {
                var size = Math.Min(data.Length - offset, PacketSize - 8);
                var status = offset + size == data.Length ? 1 : 0;
                stream.Write(new byte[] { 0x04, (byte)status, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)id, 0 });
                stream.Write(data, offset, size);
                offset += size;
            }
        }

        private static void PreLogin(BinaryWriter reply)
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS as type, offset and length; then their data.
            reply.Write(new byte[] { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
                16, 0, 0, 0, 0, 0, 0x02, 0, 0 });
        }

        private static void Login(BinaryWriter reply)
        {
            reply.Write((byte)0xE3); // ENVCHANGE: SQL collation
            reply.Write((ushort)(3 + Collation.Length));
            reply.Write((byte)7);
            reply.Write((byte)Collation.Length);
            reply.Write(Collation);
            reply.Write((byte)0);

            const string program = "SQL Server stand-in";
            reply.Write((byte)0xAD); // LOGINACK
            reply.Write((ushort)(10 + program.Length * 2));
            reply.Write((byte)1);
            reply.Write(new byte[] { 0x74, 0, 0, 4 });
            WriteBVarChar(reply, program);
            reply.Write(new byte[] { 16, 0, 0, 0 });

            WriteDone(reply, 0xFD);
        }

        private void Rpc(BinaryReader request, BinaryWriter reply)
        {
            request.ReadBytes(request.ReadInt32() - 4); // ALL_HEADERS
            var procedure = Encoding.Unicode.GetString(request.ReadBytes(request.ReadUInt16() * 2));
            request.ReadUInt16();

            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var outputs = new List<(int Ordinal, string Name, byte Type)>();
            for (var ordinal = 0; request.BaseStream.Position < request.BaseStream.Length; ordinal++)
            {
                var name = ReadBVarChar(request);
                var status = request.ReadByte();
                var type = request.ReadByte();
                var value = ReadValue(request, type);
                parameters[name] = (status & 0x02) != 0 ? null : value;
                if ((status & 0x01) != 0)
                    outputs.Add((ordinal, name, type));
            }

            switch (procedure)
            {
                case "Customers_Save":
                    var id = (int)parameters["@Id"];
                    _customers.Add(id, new[] { id, parameters["@Name"], parameters.GetValueOrDefault("@Notes"),
                        parameters.GetValueOrDefault("@CodeId"), parameters["@DateImported"], null });
                    parameters["@NewItemID"] = id;
                    break;
                case "Customers_LoadById":
                    WriteRows(reply, CustomerColumns, _customers.TryGetValue((int)parameters["@Id"], out var row) ? new[] { row } : new object[0][]);
                    break;
                case "Customers_GetList":
                    WriteRows(reply, ListColumns, _customers.Values.Select(c => new[] { c[0], c[1], c[2], c[3],
                        c[3] is int code && _codes.TryGetValue(code, out var codeName) ? codeName : null, c[4], c[5] }));
                    break;
                case "Customers_UpdateExportDate":
                    if (_customers.TryGetValue((int)parameters["@CustomerId"], out var customer))
                        customer[5] = parameters["@DateExported"];
                    break;
                default:
                    // An unknown procedure throws and drops the connection, whereas SQL Server
                    // answers with an ERROR token and keeps the session open.
                    throw new NotSupportedException($"Stored procedure {procedure}");
            }

            foreach (var output in outputs)
            {
                reply.Write((byte)0xAC); // RETURNVALUE
                reply.Write((ushort)output.Ordinal);
                WriteBVarChar(reply, output.Name);
                reply.Write((byte)0x01);
                reply.Write(0u);
                reply.Write((ushort)0x0001);
                WriteTypeInfo(reply, output.Type);
                WriteValue(reply, output.Type, parameters[output.Name]);
            }
            WriteDone(reply, 0xFE);
        }

        private static object ReadValue(BinaryReader request, byte type)
        {
            switch (type)
            {
                case IntN:
                    request.ReadByte();
                    return request.ReadByte() == 0 ? null : request.ReadInt32();
                case NVarChar:
                    request.ReadBytes(2 + Collation.Length);
                    var length = request.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(request.ReadBytes(length));
                case DateTimeN:
                    request.ReadByte();
                    return request.ReadByte() == 0 ? null : BaseDate.AddDays(request.ReadInt32()).AddTicks(request.ReadUInt32() * 100000L / 3);
                default:
                    throw new NotSupportedException($"TDS type 0x{type:X2}");
            }
        }

        private static void WriteRows(BinaryWriter reply, (string Name, byte Type)[] columns, IEnumerable<object[]> rows)
        {
            reply.Write((byte)0x81); // COLMETADATA
            reply.Write((ushort)columns.Length);
            foreach (var column in columns)
            {
                reply.Write(0u);
                reply.Write((ushort)0x0001); // nullable
                WriteTypeInfo(reply, column.Type);
                WriteBVarChar(reply, column.Name);
            }
            foreach (var row in rows)
            {
                reply.Write((byte)0xD1); // ROW
                for (var i = 0; i < columns.Length; i++)
                    WriteValue(reply, columns[i].Type, row[i]);
            }
        }

        private static void WriteTypeInfo(BinaryWriter reply, byte type)
        {
            reply.Write(type);
            if (type == NVarChar)
            {
                reply.Write((ushort)8000);
                reply.Write(Collation);
            }
            else
            {
                reply.Write((byte)(type == IntN ? 4 : 8));
            }
        }

        private static void WriteValue(BinaryWriter reply, byte type, object value)
        {
            switch (value)
            {
                case null when type == NVarChar:
                    reply.Write((ushort)0xFFFF);
                    break;
                case null:
                    reply.Write((byte)0);
                    break;
                case int number:
                    reply.Write((byte)4);
                    reply.Write(number);
                    break;
                case string text:
                    var bytes = Encoding.Unicode.GetBytes(text);
                    reply.Write((ushort)bytes.Length);
                    reply.Write(bytes);
                    break;
                case DateTime date:
                    reply.Write((byte)8);
                    reply.Write((date.Date - BaseDate).Days);
                    reply.Write((uint)(date.TimeOfDay.Ticks * 3 / 100000));
                    break;
            }
        }

        private static void WriteDone(BinaryWriter reply, byte token)
        {
            // Every DONE token carries status 0 and a row count of 0, so the client never gets a
            // rows-affected count as SQL Server can report one.
            reply.Write(token);
            reply.Write((ushort)0);
            reply.Write((ushort)0);
            reply.Write(0UL);
        }

        private static string ReadBVarChar(BinaryReader reader)
        {
            return Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
        }

        private static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
