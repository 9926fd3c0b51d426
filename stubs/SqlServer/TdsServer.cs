// A stand-in for Microsoft SQL Server, which can't be had here. It listens on 127.0.0.1 and speaks
// the part of TDS 7.4 that System.Data.SqlClient uses: PRELOGIN (no encryption), LOGIN7 (any SQL
// login is accepted), SQL batches and RPC calls of sp_executesql. Each client connection gets a
// TsqlSession, which hands its statements to SQLite.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServer;

public sealed class TdsServer
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
    private const ushort SpExecuteSql = 10;

    private readonly TcpListener listener;
    private readonly string databaseFile;

    public TdsServer(int port, string databaseFile)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        this.databaseFile = databaseFile;
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public void Start()
    {
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public void Stop() => listener.Stop();

    private void Accept()
    {
        try
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException)
        {
            // Stop() closed the listener.
        }
    }

    private void Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (var session = new TsqlSession(databaseFile))
            {
                NetworkStream stream = client.GetStream();
                int packetSize = 4096;
                while (true)
                {
                    byte[] data = ReadMessage(stream, out byte type);
                    var reply = new TdsReply();
                    switch (type)
                    {
                        case PreLogin:
                            reply.PreLoginAnswer();
                            break;
                        case Login7:
                            // The requested packet size is used as it stands, with no check
                            // against a maximum as SQL Server makes.
                            packetSize = BitConverter.ToInt32(data, 8);
                            reply.LoginAck(packetSize);
                            break;
                        case SqlBatch:
                            int headers = BitConverter.ToInt32(data, 0);
                            // ALL_HEADERS are skipped by their length and not read, so a
                            // transaction descriptor sent in them has no effect here.
                            session.Run(Encoding.Unicode.GetString(data, headers, data.Length - headers), new(StringComparer.OrdinalIgnoreCase), reply);
                            break;
                        case Rpc:
                            RunRpc(data, session, reply);
                            break;
                        case Attention:
                            // A batch runs to its end before the next message is read, so an
                            // attention is only acknowledged and cancels nothing, unlike SQL
                            // Server.
                            reply.Done(TdsReply.DoneAttention, 0);
                            break;
                        default:
                            return;
                    }
                    reply.Send(stream, packetSize);
                }
            }
        }
        catch (Exception)
        {
            // The client went away, or sent what isn't served here: the connection ends.
        }
    }

    /// <summary>Reads packets until the one marked end of message and joins their payloads.</summary>
    private static byte[] ReadMessage(Stream stream, out byte type)
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            type = header[0];
            byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(payload);
            message.Write(payload);
        }
        while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    /// <summary>
    /// sp_executesql: the first parameter is the statement, the second declares the parameters, and
    /// the named ones that follow become the batch's variables.
    /// </summary>
    private static void RunRpc(byte[] data, TsqlSession session, TdsReply reply)
    {
        var reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
        reader.BaseStream.Position = reader.ReadInt32();
        ushort nameLength = reader.ReadUInt16();
        string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == SpExecuteSql ? "sp_executesql" : "") : new string(reader.ReadChars(nameLength));
        reader.ReadUInt16();
        var parameters = new List<(string Name, object? Value)>();
        try
        {
            while (reader.BaseStream.Position < data.Length)
            {
                string name = new string(reader.ReadChars(reader.ReadByte()));
                // The status byte is skipped, so output parameters get no value back and no
                // RETURNSTATUS or RETURNVALUE token is sent, unlike SQL Server.
                reader.ReadByte();
                parameters.Add((name, ReadValue(reader)));
            }
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || parameters.Count == 0)
            {
                throw new NotSupportedException("Only sp_executesql is served here.");
            }
        }
        catch (NotSupportedException e)
        {
            reply.Error(e.Message);
            reply.Done(TdsReply.DoneError, 0);
            return;
        }
        var variables = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // The declaration string in the second parameter is neither parsed nor checked against the
        // values here; each value is bound with the type it came in.
        foreach (var (name, value) in parameters.Skip(2))
        {
            variables[name] = value;
        }
        session.Run((string)parameters[0].Value!, variables, reply);
    }

    /// <summary>Reads one parameter's TYPE_INFO and value; null stands for SQL NULL.</summary>
    private static object? ReadValue(BinaryReader reader)
    {
        byte type = reader.ReadByte();
        switch (type)
        {
            case TdsReply.IntN:
            case TdsReply.BitN:
            case TdsReply.FloatN:
            case TdsReply.DateTimeN:
                reader.ReadByte();
                return reader.ReadByte() switch
                {
                    0 => null,
                    1 => reader.ReadByte(),
                    2 => reader.ReadInt16(),
                    4 when type == TdsReply.FloatN => reader.ReadSingle(),
                    4 => reader.ReadInt32(),
                    8 when type == TdsReply.FloatN => reader.ReadDouble(),
                    8 when type == TdsReply.DateTimeN => TdsReply.BaseDate.AddDays(reader.ReadInt32()).AddTicks(reader.ReadUInt32() * 100_000L / 3),
                    _ => reader.ReadInt64(),
                };
            case TdsReply.DecimalN:
            case TdsReply.NumericN:
                reader.ReadByte();
                reader.ReadByte();
                byte scale = reader.ReadByte();
                int length = reader.ReadByte();
                if (length == 0)
                {
                    return null;
                }
                bool positive = reader.ReadByte() == 1;
                byte[] digits = new byte[16];
                reader.Read(digits, 0, length - 1);
                return new decimal(BitConverter.ToInt32(digits, 0), BitConverter.ToInt32(digits, 4), BitConverter.ToInt32(digits, 8), !positive, scale);
            case TdsReply.NVarChar:
                ushort maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                if (maxLength != 0xFFFF)
                {
                    ushort bytes = reader.ReadUInt16();
                    return bytes == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(bytes));
                }
                if (reader.ReadUInt64() == ulong.MaxValue)
                {
                    return null;
                }
                var text = new MemoryStream();
                for (uint chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
                {
                    text.Write(reader.ReadBytes((int)chunk));
                }
                return Encoding.Unicode.GetString(text.ToArray());
            default:
                throw new NotSupportedException($"Parameters of TDS type 0x{type:X2} are not served here.");
        }
    }
}
