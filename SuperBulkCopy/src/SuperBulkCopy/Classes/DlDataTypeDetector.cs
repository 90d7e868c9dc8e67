/*
 * Guesses a column type from one sample string by trying parsers in a fixed order: int, long,
 * double, bool, DateTime, then Guid. The first parser that succeeds decides the type. Both methods
 * use this order; one answers as a TypeCode and the other as a SqlDbType. Unparsable text falls
 * back to String or NVarChar.
 */
namespace SuperBulkCopy.Classes
{
    using System;
    using System.Data;

    public static class DlDataTypeDetector
    {
        public static TypeCode DetectDatatypeAsTypeCode(string value)
        {
            // When no type from below can be determined, take string
            TypeCode typeCode = TypeCode.String;

            // The order decides overlaps. "42" gives Int32; "3000000000" exceeds int.MaxValue
            // (2147483647) and gives Int64; "1.5" gives Double. Parsing follows the current
            // culture.
            if (int.TryParse(value, out _))
            {
                typeCode = TypeCode.Int32;
            }
            else if (long.TryParse(value, out _))
            {
                typeCode = TypeCode.Int64;
            }
            else if (double.TryParse(value, out _))
            {
                typeCode = TypeCode.Double;
            }
            else if (bool.TryParse(value, out _))
            {
                typeCode = TypeCode.Boolean;
            }
            else if (DateTime.TryParse(value, out _))
            {
                typeCode = TypeCode.DateTime;
            }
            else if (Guid.TryParse(value, out _))
                typeCode = TypeCode.String;
            // A Guid string still ends as String here.
            return typeCode;
        }

        public static SqlDbType DetectDatatypeAsSqlDbType(string value)
        {
            // When no type from below can be determined, take string
            SqlDbType sqlDbType = SqlDbType.NVarChar;

            // Null or empty input fails every TryParse and stays NVarChar.
            if (int.TryParse(value, out _))
            {
                sqlDbType = SqlDbType.Int;
            }
            else if (long.TryParse(value, out _))
            {
                sqlDbType = SqlDbType.BigInt;
            }
            else if (double.TryParse(value, out _))
            {
                sqlDbType = SqlDbType.Float;
            }
            else if (bool.TryParse(value, out _))
            {
                sqlDbType = SqlDbType.Bit;
            }
            else if (DateTime.TryParse(value, out _))
            {
                sqlDbType = SqlDbType.DateTime;
            }
            else if (Guid.TryParse(value, out _))
                sqlDbType = SqlDbType.UniqueIdentifier;
            return sqlDbType;
        }
    }
}
