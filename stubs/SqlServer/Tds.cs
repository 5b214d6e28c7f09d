/*
 * Stand-in for Microsoft SQL Server: the TDS value encodings. ReadValue decodes an RPC parameter
 * (its TYPE_INFO and value); Column picks the SQL Server type of a result column from SQLite's
 * declared type, and WriteResult writes COLMETADATA and ROW tokens in those types.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

internal static class Tds
{
    private static readonly DateTime Epoch = new(1900, 1, 1);
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public static object ReadValue(BinaryReader reader)
    {
        var type = reader.ReadByte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            case 0x6F: // DATETIMN
            {
                reader.ReadByte();
                var length = reader.ReadByte();
                var data = reader.ReadBytes(length);
                if (length == 0)
                {
                    return null;
                }
                if (type == 0x6D)
                {
                    return length == 4 ? BitConverter.ToSingle(data) : BitConverter.ToDouble(data);
                }
                if (type == 0x6F)
                {
                    return length == 4
                        ? Epoch.AddDays(BitConverter.ToUInt16(data)).AddMinutes(BitConverter.ToUInt16(data, 2))
                        : Epoch.AddDays(BitConverter.ToInt32(data)).AddTicks((long)Math.Round(BitConverter.ToUInt32(data, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                }
                var padded = new byte[8];
                Array.Copy(data, padded, length);
                var number = length switch { 1 => data[0], 2 => BitConverter.ToInt16(data), 4 => BitConverter.ToInt32(data), _ => BitConverter.ToInt64(padded) };
                return type == 0x68 ? number != 0 : length == 8 ? number : (object)(int)number;
            }
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
            {
                reader.ReadByte();
                reader.ReadByte();
                var scale = reader.ReadByte();
                var length = reader.ReadByte();
                if (length == 0)
                {
                    return null;
                }
                var positive = reader.ReadByte() == 1;
                var magnitude = new BigInteger(reader.ReadBytes(length - 1), isUnsigned: true);
                var value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                return positive ? value : -value;
            }
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            case 0xA7: // VARCHAR
            case 0xAF: // CHAR
            {
                var maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                var encoding = type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1;
                if (maxLength == 0xFFFF)
                {
                    return ReadPlp(reader, encoding);
                }
                var length = reader.ReadUInt16();
                return length == 0xFFFF ? null : encoding.GetString(reader.ReadBytes(length));
            }
            // Only integer, bit, float, datetime, decimal, numeric and the four character types
            // are read. Other parameter types that SQL Server accepts, such as binary,
            // uniqueidentifier, date or datetime2, end in an error.
            default:
                throw new InvalidCastException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
        }
    }

    private static string ReadPlp(BinaryReader reader, Encoding encoding)
    {
        if (reader.ReadUInt64() == ulong.MaxValue)
        {
            return null;
        }
        var data = new MemoryStream();
        for (var chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
        {
            data.Write(reader.ReadBytes((int)chunk));
        }
        return encoding.GetString(data.ToArray());
    }

    public enum Kind { Int, BigInt, Float, Numeric, DateTime, NVarChar, NVarCharMax }

    public class Column
    {
        public string Name;
        public Kind Kind;

        public static Column For(string name, string declaredType, IEnumerable<object> values)
        {
            var type = declaredType.ToUpperInvariant();
            var present = values.Where(x => x is not null and not DBNull).ToList();
            Kind kind;
            if (type.Contains("INT") || type == "BIT")
            {
                // BIT and the smaller integer types come back as int rather than as bit, smallint
                // or tinyint, and an INT column switches to bigint when any of its values does not
                // fit in int.
                kind = present.Any(x => x is long n && (n > int.MaxValue || n < int.MinValue)) || type == "BIGINT" ? Kind.BigInt : Kind.Int;
            }
            else if (type.Contains("NUMERIC") || type.Contains("DECIMAL") || type.Contains("MONEY"))
            {
                kind = Kind.Numeric;
            }
            else if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB"))
            {
                // REAL columns are sent as 8-byte float, where SQL Server sends real as 4 bytes.
                kind = Kind.Float;
            }
            else if (type.Contains("DATE") || type.Contains("TIME"))
            {
                // Every date or time type, including DATE, TIME, DATETIME2 and DATETIMEOFFSET,
                // comes back as datetime, with that type's 1/300 second precision and no offset.
                kind = Kind.DateTime;
            }
            else
            {
                kind = present.Any(x => Convert.ToString(x, CultureInfo.InvariantCulture).Length > 4000) ? Kind.NVarCharMax : Kind.NVarChar;
            }
            return new Column { Name = name, Kind = kind };
        }
    }

    /// <summary>
    /// Every numeric, decimal and money column is described as numeric(19,6), whatever its declared
    /// precision and scale, and its values are rounded to six places.
    /// </summary>
    private const int NumericScale = 6, NumericPrecision = 19, NumericLength = 9;

    public static void WriteResult(Tokens tokens, List<Column> columns, List<object[]> rows)
    {
        tokens.Byte(0x81);
        tokens.UShort((ushort)columns.Count);
        foreach (var column in columns)
        {
            // Each column is reported with user type 0 and only the nullable flag, whatever its
            // actual nullability or identity.
            tokens.Int(0);
            tokens.UShort(0x0001);
            switch (column.Kind)
            {
                case Kind.Int:
                case Kind.BigInt:
                    tokens.Bytes(new byte[] { 0x26, column.Kind == Kind.Int ? (byte)4 : (byte)8 });
                    break;
                case Kind.Float:
                    tokens.Bytes(new byte[] { 0x6D, 8 });
                    break;
                case Kind.Numeric:
                    tokens.Bytes(new byte[] { 0x6C, NumericLength, NumericPrecision, NumericScale });
                    break;
                case Kind.DateTime:
                    tokens.Bytes(new byte[] { 0x6F, 8 });
                    break;
                default:
                    tokens.Byte(0xE7);
                    tokens.UShort(column.Kind == Kind.NVarChar ? (ushort)8000 : (ushort)0xFFFF);
                    tokens.Bytes(Collation);
                    break;
            }
            tokens.Bytes(Tokens.BVarChar(column.Name));
        }

        foreach (var row in rows)
        {
            tokens.Byte(0xD1);
            for (var i = 0; i < columns.Count; i++)
            {
                WriteValue(tokens, columns[i].Kind, row[i] is DBNull ? null : row[i]);
            }
        }
    }

    private static void WriteValue(Tokens tokens, Kind kind, object value)
    {
        var invariant = CultureInfo.InvariantCulture;
        switch (kind)
        {
            case Kind.Int:
            case Kind.BigInt:
            case Kind.Float:
            case Kind.DateTime:
                if (value == null)
                {
                    tokens.Byte(0);
                }
                else if (kind == Kind.Int)
                {
                    tokens.Byte(4);
                    tokens.Int(Convert.ToInt32(value, invariant));
                }
                else if (kind == Kind.BigInt)
                {
                    tokens.Byte(8);
                    tokens.Long(Convert.ToInt64(value, invariant));
                }
                else if (kind == Kind.Float)
                {
                    tokens.Byte(8);
                    tokens.Bytes(BitConverter.GetBytes(Convert.ToDouble(value, invariant)));
                }
                else
                {
                    var date = TSql.ParseDate(Convert.ToString(value, invariant));
                    tokens.Byte(8);
                    tokens.Int((date.Date - Epoch).Days);
                    tokens.Int((int)Math.Round(date.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
                }
                break;
            case Kind.Numeric:
                if (value == null)
                {
                    tokens.Byte(0);
                    break;
                }
                var number = Math.Round(Convert.ToDecimal(value, invariant), NumericScale, MidpointRounding.AwayFromZero);
                var magnitude = new BigInteger(Math.Abs(number) * 1_000_000m).ToByteArray(isUnsigned: true);
                tokens.Byte(NumericLength);
                tokens.Byte(number < 0 ? (byte)0 : (byte)1);
                tokens.Bytes(magnitude.Concat(new byte[NumericLength - 1 - magnitude.Length]).ToArray());
                break;
            case Kind.NVarChar:
                if (value == null)
                {
                    tokens.UShort(0xFFFF);
                    break;
                }
                var text = Encoding.Unicode.GetBytes(Convert.ToString(value, invariant));
                tokens.UShort((ushort)text.Length);
                tokens.Bytes(text);
                break;
            default:
                if (value == null)
                {
                    tokens.Long(-1);
                    break;
                }
                var data = Encoding.Unicode.GetBytes(Convert.ToString(value, invariant));
                tokens.Long(data.Length);
                tokens.Int(data.Length);
                tokens.Bytes(data);
                tokens.Int(0);
                break;
        }
    }
}
