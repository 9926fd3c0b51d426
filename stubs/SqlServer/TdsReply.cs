// A stand-in for Microsoft SQL Server, which can't be had here: the replies it sends, as TDS 7.4
// tokens cut into packets of the size agreed at login.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServer;

public sealed class TdsReply
{
    public const byte IntN = 0x26, BitN = 0x68, FloatN = 0x6D, DateTimeN = 0x6F, DecimalN = 0x6A, NumericN = 0x6C, NVarChar = 0xE7;
    public const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    public const ushort SelectCommand = 0xC1;
    public static readonly DateTime BaseDate = new(1900, 1, 1);

    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case insensitive, sort id 52.
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly MemoryStream body = new();
    private readonly BinaryWriter writer;

    // Fixed: a NOT NULL int, bigint, bit, float or datetime, which is sent as its fixed-length type.
    private record Column(byte Type, int Size, byte Precision = 0, byte Scale = 0, bool Fixed = false);

    public TdsReply()
    {
        writer = new BinaryWriter(body);
    }

    /// <summary>VERSION 15.0.2000, and ENCRYPTION: not supported, so the client sends no TLS.</summary>
    public void PreLoginAnswer()
    {
        writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
    }

    public void LoginAck(int packetSize)
    {
        string size = packetSize.ToString(CultureInfo.InvariantCulture);
        // Only packet size and collation are announced here; SQL Server also sends ENVCHANGE
        // tokens for database and language, and INFO messages, at login.
        Token(0xE3, w => { w.Write((byte)4); BVarChar(w, size); BVarChar(w, size); });
        Token(0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
        Token(0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 0x04 }); BVarChar(w, "SQL Server stand-in"); w.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
        Done(DoneFinal, 0);
    }

    public void Info(string text) => Message(0xAB, 0, 0, text);

    public void Error(string text) => Message(0xAA, 50000, 16, text);

    private void Message(byte token, int number, byte severity, string text)
    {
        // A token's length is a USHORT, so a message is cut at 8000 characters, as PRINT cuts it.
        text = text.Length > 8000 ? text.Substring(0, 8000) : text;
        Token(token, w =>
        {
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
            BVarChar(w, "stand-in");
            BVarChar(w, "");
            w.Write(1);
        });
    }

    public void Done(ushort status, long count, ushort command = 0)
    {
        writer.Write((byte)0xFD);
        writer.Write(status);
        writer.Write(command);
        writer.Write(count);
    }

    /// <summary>
    /// COLMETADATA and one ROW a row. Each column is described by the TDS type SQL Server sends for
    /// its declared T-SQL type; a column with no such type takes its type from its values.
    /// </summary>
    public void ResultSet(IList<string> names, IList<string?> declaredTypes, IList<bool> nullable, List<object?[]> rows)
    {
        writer.Write((byte)0x81);
        writer.Write((ushort)names.Count);
        var columns = new Column[names.Count];
        for (int i = 0; i < names.Count; i++)
        {
            Column column = Describe(declaredTypes[i], rows.Select(row => row[i]).ToList());
            column = columns[i] = column with { Fixed = !nullable[i] && column.Type is IntN or BitN or FloatN or DateTimeN };
            writer.Write(0u);
            writer.Write((ushort)(nullable[i] ? 1 : 0));
            if (column.Fixed)
            {
                writer.Write((byte)(column.Type switch { IntN => column.Size == 4 ? 0x38 : 0x7F, BitN => 0x32, FloatN => 0x3E, _ => 0x3D }));
            }
            else if (column.Type == NVarChar)
            {
                writer.Write(column.Type);
                writer.Write((ushort)column.Size);
                writer.Write(Collation);
            }
            else
            {
                writer.Write(column.Type);
                writer.Write((byte)column.Size);
                if (column.Type == DecimalN)
                {
                    writer.Write(column.Precision);
                    writer.Write(column.Scale);
                }
            }
            BVarChar(writer, names[i]);
        }
        foreach (object?[] row in rows)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < columns.Length; i++)
            {
                Value(columns[i], row[i]);
            }
        }
    }

    private static Column Describe(string? declaredType, List<object?> values)
    {
        Match type = Regex.Match(declaredType ?? "", @"^\s*(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?");
        int.TryParse(type.Groups[2].Value, out int size);
        int.TryParse(type.Groups[3].Value, out int scale);
        switch (type.Groups[1].Value.ToLowerInvariant())
        {
            case "int": return new(IntN, 4);
            case "bigint": return new(IntN, 8);
            case "bit": return new(BitN, 1);
            case "float": return new(FloatN, 8);
            case "datetime": return new(DateTimeN, 8);
            case "decimal":
            // Decimals always take 17 bytes here, whatever the precision, while SQL Server sends
            // 5, 9, 13 or 17 bytes by precision.
            case "numeric": return new(DecimalN, 17, (byte)(size > 0 ? size : 18), (byte)scale);
            // All these character types go out as NVARCHAR here, while SQL Server sends each as
            // its own type, such as BIGVARCHAR for varchar and TEXT for text.
            case "char":
            case "nchar":
            case "varchar":
            case "nvarchar":
            case "text":
            case "ntext": return new(NVarChar, size is > 0 and <= 4000 ? size * 2 : 0xFFFF);
        }
        // A column with no declared type, such as an expression, takes its type from its values
        // here, and an int when all are NULL; SQL Server derives it from the expression.
        return values.FirstOrDefault(value => value != null) switch
        {
            long when values.All(value => value is not long number || number == (int)number) => new(IntN, 4),
            long => new(IntN, 8),
            double => new(FloatN, 8),
            null => new(IntN, 4),
            _ => new(NVarChar, 0xFFFF),
        };
    }

    private void Value(Column column, object? value)
    {
        if (column.Type == NVarChar)
        {
            byte[]? text = value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
            if (column.Size != 0xFFFF)
            {
                writer.Write((ushort)(text?.Length ?? 0xFFFF));
                writer.Write(text ?? Array.Empty<byte>());
                return;
            }
            // PLP: the whole length, then one chunk and the empty chunk that ends them.
            writer.Write(text == null ? ulong.MaxValue : (ulong)text.Length);
            if (text == null)
            {
                return;
            }
            if (text.Length > 0)
            {
                writer.Write(text.Length);
                writer.Write(text);
            }
            writer.Write(0);
            return;
        }
        if (value == null)
        {
            writer.Write((byte)0);
            return;
        }
        if (!column.Fixed)
        {
            writer.Write((byte)column.Size);
        }
        switch (column.Type)
        {
            case IntN when column.Size == 4:
                writer.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                break;
            case IntN:
                writer.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                break;
            case BitN:
                writer.Write(Convert.ToBoolean(value, CultureInfo.InvariantCulture));
                break;
            case FloatN:
                writer.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                break;
            case DateTimeN:
                DateTime time = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                writer.Write((time.Date - BaseDate).Days);
                writer.Write((uint)Math.Round(time.TimeOfDay.Ticks * 3 / 100_000.0));
                break;
            case DecimalN:
                decimal number = Math.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture), column.Scale);
                int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(number) * (decimal)Math.Pow(10, column.Scale)));
                writer.Write((byte)(number < 0 ? 0 : 1));
                writer.Write(bits[0]);
                writer.Write(bits[1]);
                writer.Write(bits[2]);
                writer.Write(0);
                break;
        }
    }

    /// <summary>Cuts the reply into packets of packetSize bytes, the last marked end of message.</summary>
    public void Send(Stream stream, int packetSize)
    {
        byte[] data = body.ToArray();
        int chunk = packetSize - 8;
        byte packetId = 1;
        for (int offset = 0; ; offset += chunk)
        {
            int length = Math.Min(chunk, data.Length - offset);
            bool last = offset + length >= data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
            stream.Write(data, offset, length);
            if (last)
            {
                return;
            }
        }
    }

    private void Token(byte token, Action<BinaryWriter> content)
    {
        var part = new MemoryStream();
        content(new BinaryWriter(part));
        writer.Write(token);
        writer.Write((ushort)part.Length);
        writer.Write(part.ToArray());
    }

    private static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
