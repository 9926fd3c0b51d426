/*
 * Builds T-SQL scripts that read a table's columns from sys.columns and sys.types and print the
 * text of a C# model class, plus two single-byte character helpers. Both builders escape quotes in
 * the table name, map each SQL Server type name to a C# type with the same CASE list, and append
 * one member per column in column_id order to a varchar(max) variable. The scripts end with print,
 * so the class text reaches the caller as an info message, not as a result set. No string literal
 * contains a line break, so the generated class comes out on one line, with members separated by
 * spaces.
 */
using System;
using System.Text;
using System.Linq;

namespace TSQLmod
{
    public static class dbmod {

        /// <summary>
        /// Erstellt ein Modell anhand ein Script
        /// </summary>
        /// <param name="sql">Sql Anweisung</param>
        /// <param name="table">Tabellen Namen</param>
        public static void tsqlCreateModelClass ( out StringBuilder sql, String table ) {

            // The out parameter is always given a fresh builder, so the caller's variable is
            // overwritten.
            sql = new StringBuilder ();

            // Doubling quotes keeps the name inside the T-SQL literal, e.g. Order's becomes
            // 'Order''s'. A null table becomes an empty name, for which object_id yields NULL and
            // no columns match, so only the class header and closing brace are printed.
            sql.Append ( "declare @TableName sysname = '" + ( table ?? "" ).Replace ( "'", "''" ) + "' " );

            // The header reads public class followed by the table name and an opening brace, e.g.
            // public class Orders {.
            sql.Append ( "declare @Result varchar(max) = 'public class ' + @TableName + ' " );
            sql.Append ( "{' " );
            sql.Append ( " " );

            // Assigning @Result = @Result + ... in a select over several rows appends one
            // auto-property per row, ordered by ColumnId so the properties follow the table's
            // column order.
            sql.Append ( "select @Result = @Result + ' " );
            sql.Append ( "public ' + ColumnType + NullableSign + ' ' + ColumnName + ' { get; set; } " );
            sql.Append ( "' " );
            sql.Append ( "from " );
            sql.Append ( "( " );
            sql.Append ( "select " );
            // Spaces in column names become underscores so the name forms one identifier, e.g.
            // Order Date becomes Order_Date.
            sql.Append ( "replace(col.name, ' ', '_') ColumnName, " );
            sql.Append ( "column_id ColumnId, " );
            sql.Append ( "case typ.name " );
            sql.Append ( "when 'bigint' then 'long' " );
            sql.Append ( "when 'binary' then 'byte[]' " );
            sql.Append ( "when 'bit' then 'bool' " );
            sql.Append ( "when 'char' then 'string' " );
            sql.Append ( "when 'date' then 'DateTime' " );
            sql.Append ( "when 'datetime' then 'DateTime' " );
            sql.Append ( "when 'datetime2' then 'DateTime' " );
            sql.Append ( "when 'datetimeoffset' then 'DateTimeOffset' " );
            sql.Append ( "when 'decimal' then 'decimal' " );
            sql.Append ( "when 'float' then 'double' " );
            sql.Append ( "when 'image' then 'byte[]' " );
            sql.Append ( "when 'int' then 'int' " );
            sql.Append ( "when 'money' then 'decimal' " );
            sql.Append ( "when 'nchar' then 'string' " );
            sql.Append ( "when 'ntext' then 'string' " );
            sql.Append ( "when 'numeric' then 'decimal' " );
            sql.Append ( "when 'nvarchar' then 'string' " );
            sql.Append ( "when 'real' then 'float' " );
            sql.Append ( "when 'smalldatetime' then 'DateTime' " );
            sql.Append ( "when 'smallint' then 'short' " );
            sql.Append ( "when 'smallmoney' then 'decimal' " );
            sql.Append ( "when 'text' then 'string' " );
            sql.Append ( "when 'time' then 'TimeSpan' " );
            sql.Append ( "when 'timestamp' then 'byte[]' " );
            sql.Append ( "when 'tinyint' then 'byte' " );
            sql.Append ( "when 'uniqueidentifier' then 'Guid' " );
            sql.Append ( "when 'varbinary' then 'byte[]' " );
            sql.Append ( "when 'varchar' then 'string' " );
            // Types not listed, such as xml, come out as UNKNOWN_ followed by the SQL type name,
            // e.g. UNKNOWN_xml, so they stand out in the generated text.
            sql.Append ( "else 'UNKNOWN_' + typ.name " );
            sql.Append ( "end " );
            sql.Append ( "ColumnType, " );
            sql.Append ( "case " );
            // Only value types get a ? suffix when the column allows NULL, e.g. a nullable int
            // gives int?; string and byte[] columns stay unmarked because they can already hold
            // null.
            sql.Append ( "when col.is_nullable = 1 and typ.name in ('bigint', 'bit', 'date', 'datetime', 'datetime2', 'datetimeoffset', 'decimal', 'float', 'int', 'money', 'numeric', 'real', 'smalldatetime', 'smallint', 'smallmoney', 'time', 'tinyint', 'uniqueidentifier') " );
            sql.Append ( "then '?' " );
            sql.Append ( "else '' " );
            sql.Append ( "end NullableSign " );
            sql.Append ( "from sys.columns col " );
            sql.Append ( "join sys.types typ on " );
            // Joining on system_type_id alone would give extra rows for types sharing a base, such
            // as nvarchar and sysname; matching user_type_id as well keeps one row per column, and
            // alias types then show their own name and fall into the UNKNOWN_ branch.
            sql.Append ( "col.system_type_id = typ.system_type_id AND col.user_type_id = typ.user_type_id " );
            // object_id resolves the name in the current database, using the default schema unless
            // the name is schema-qualified.
            sql.Append ( "where object_id = object_id(@TableName) " );
            sql.Append ( ") t " );
            sql.Append ( "order by ColumnId " );
            sql.Append ( " " );
            sql.Append ( "set @Result = @Result  + ' " );
            sql.Append ( "}' " );
            sql.Append ( " " );
            // PRINT returns at most 8000 characters of a varchar value, so the text of a class
            // longer than that is cut off.
            sql.Append ( "print @Result " );


        }

        /// <summary>
        /// Erstellt ein Modell anhand ein Script
        /// </summary>
        /// <param name="sql">Sql Anweisung</param>
        /// <param name="table">Tabellen Namen</param>
        public static void tsqlCreateModelClassWithPrivate ( out StringBuilder sql, String table ) {
            // Same escaping and null handling of the table name as tsqlCreateModelClass.
            sql = new StringBuilder ();

            sql.Append ( "declare @TableName sysname = '" + ( table ?? "" ).Replace ( "'", "''" ) + "' " );

            sql.Append ( "declare @result varchar(max) = 'public class ' + @TableName + ' " );
            sql.Append ( "{' " );
            sql.Append ( " " );
            // A public parameterless constructor named after the table comes right after the
            // opening brace, before the fields.
            sql.Append ( "SET @result = @result + " );
            sql.Append ( "' " );
            sql.Append ( "public ' + @TableName + '() " );
            sql.Append ( "{} " );
            sql.Append ( "'; " );
            sql.Append ( " " );
            sql.Append ( "select @result = @result + ' " );
            // Field names drop every underscore and lower-case the first letter, with m_ in front,
            // e.g. Order_Date becomes m_orderDate. This script has no NullableSign column, so
            // fields and properties use the plain mapped type whether or not the column allows
            // NULL.
            sql.Append ( "private ' + ColumnType + ' ' + ' m_' + stuff(replace(ColumnName, '_', ''), 1, 1, lower(left(ColumnName, 1))) + ';' " );
            sql.Append ( "from " );
            sql.Append ( "( " );
            sql.Append ( "select " );
            sql.Append ( "replace(col.name, ' ', '_') ColumnName, " );
            // column_id is carried through only so the outer query can sort by it.
            sql.Append ( "column_id, " );
            sql.Append ( "case typ.name " );
            sql.Append ( "when 'bigint' then 'long' " );
            sql.Append ( "when 'binary' then 'byte[]' " );
            sql.Append ( "when 'bit' then 'bool' " );
            sql.Append ( "when 'char' then 'string' " );
            sql.Append ( "when 'date' then 'DateTime' " );
            sql.Append ( "when 'datetime' then 'DateTime' " );
            sql.Append ( "when 'datetime2' then 'DateTime' " );
            sql.Append ( "when 'datetimeoffset' then 'DateTimeOffset' " );
            sql.Append ( "when 'decimal' then 'decimal' " );
            sql.Append ( "when 'float' then 'double' " );
            sql.Append ( "when 'image' then 'byte[]' " );
            sql.Append ( "when 'int' then 'int' " );
            sql.Append ( "when 'money' then 'decimal' " );
            sql.Append ( "when 'nchar' then 'string' " );
            sql.Append ( "when 'ntext' then 'string' " );
            sql.Append ( "when 'numeric' then 'decimal' " );
            sql.Append ( "when 'nvarchar' then 'string' " );
            sql.Append ( "when 'real' then 'float' " );
            sql.Append ( "when 'smalldatetime' then 'DateTime' " );
            sql.Append ( "when 'smallint' then 'short' " );
            sql.Append ( "when 'smallmoney' then 'decimal' " );
            sql.Append ( "when 'text' then 'string' " );
            sql.Append ( "when 'time' then 'TimeSpan' " );
            sql.Append ( "when 'timestamp' then 'byte[]' " );
            sql.Append ( "when 'tinyint' then 'byte' " );
            sql.Append ( "when 'uniqueidentifier' then 'Guid' " );
            sql.Append ( "when 'varbinary' then 'byte[]' " );
            sql.Append ( "when 'varchar' then 'string' " );
            sql.Append ( "else 'UNKNOWN_' + typ.name " );
            sql.Append ( "end ColumnType " );
            sql.Append ( "from sys.columns col " );
            sql.Append ( "join sys.types typ on " );
            sql.Append ( "col.system_type_id = typ.system_type_id AND col.user_type_id = typ.user_type_id " );
            sql.Append ( "where object_id = object_id(@TableName) " );
            sql.Append ( ") t " );
            sql.Append ( "order by column_id " );
            sql.Append ( " " );
            // Appends a single space between the field block and the property block.
            sql.Append ( "SET @result = @result + ' " );
            sql.Append ( "' " );
            sql.Append ( " " );
            sql.Append ( "select @result = @result + ' " );
            // Each property reuses the field-name expression, so its get and set refer to the m_
            // field emitted for the same column in the first pass.
            sql.Append ( "public ' + ColumnType + ' ' + ColumnName + ' { get { return m_' + stuff(replace(ColumnName, '_', ''), 1, 1, lower(left(ColumnName, 1))) + ';} set {m_' + stuff(replace(ColumnName, '_', ''), 1, 1, lower(left(ColumnName, 1))) + ' = value;} }' " );
            sql.Append ( "from " );
            sql.Append ( "( " );
            sql.Append ( "select " );
            sql.Append ( "replace(col.name, ' ', '_') ColumnName, " );
            sql.Append ( "column_id, " );
            sql.Append ( "case typ.name " );
            sql.Append ( "when 'bigint' then 'long' " );
            sql.Append ( "when 'binary' then 'byte[]' " );
            sql.Append ( "when 'bit' then 'bool' " );
            sql.Append ( "when 'char' then 'string' " );
            sql.Append ( "when 'date' then 'DateTime' " );
            sql.Append ( "when 'datetime' then 'DateTime' " );
            sql.Append ( "when 'datetime2' then 'DateTime' " );
            sql.Append ( "when 'datetimeoffset' then 'DateTimeOffset' " );
            sql.Append ( "when 'decimal' then 'decimal' " );
            sql.Append ( "when 'float' then 'double' " );
            sql.Append ( "when 'image' then 'byte[]' " );
            sql.Append ( "when 'int' then 'int' " );
            sql.Append ( "when 'money' then 'decimal' " );
            sql.Append ( "when 'nchar' then 'string' " );
            sql.Append ( "when 'ntext' then 'string' " );
            sql.Append ( "when 'numeric' then 'decimal' " );
            sql.Append ( "when 'nvarchar' then 'string' " );
            sql.Append ( "when 'real' then 'float' " );
            sql.Append ( "when 'smalldatetime' then 'DateTime' " );
            sql.Append ( "when 'smallint' then 'short' " );
            sql.Append ( "when 'smallmoney' then 'decimal' " );
            sql.Append ( "when 'text' then 'string' " );
            sql.Append ( "when 'time' then 'TimeSpan' " );
            sql.Append ( "when 'timestamp' then 'byte[]' " );
            sql.Append ( "when 'tinyint' then 'byte' " );
            sql.Append ( "when 'uniqueidentifier' then 'Guid' " );
            sql.Append ( "when 'varbinary' then 'byte[]' " );
            sql.Append ( "when 'varchar' then 'string' " );
            sql.Append ( "else 'UNKNOWN_' + typ.name " );
            sql.Append ( "end ColumnType " );
            sql.Append ( "from sys.columns col " );
            sql.Append ( "join sys.types typ on " );
            sql.Append ( "col.system_type_id = typ.system_type_id AND col.user_type_id = typ.user_type_id " );
            sql.Append ( "where object_id = object_id(@TableName) " );
            sql.Append ( ") t " );
            sql.Append ( "order by column_id " );
            sql.Append ( " " );
            sql.Append ( "set @result = @result  + ' " );
            sql.Append ( "}' " );
            sql.Append ( " " );
            // The finished text is returned through print, as in tsqlCreateModelClass.
            sql.Append ( "print @result " );

        }


        /// <summary>
        /// Obtains the ascii value from a given letter
        /// </summary>
        /// <param name="String"></param>
        /// <returns></returns>
        public static short Asc ( String String ) {
            // Only the first byte of the encoded text is returned; an empty string makes the index
            // throw IndexOutOfRangeException. Where Encoding.Default is UTF-8, as on .NET Core and
            // later, a non-ASCII letter gives the first byte of its sequence, e.g. é gives 195.
            return Encoding.Default.GetBytes ( String )[0];
        }

        /// <summary>
        /// Converts an Acsii number to a char
        /// </summary>
        /// <param name="CharCode">The acii code as an Integer</param>
        /// <returns></returns>
        public static String Chr ( int CharCode ) {
            // The range check keeps the cast to byte from wrapping. Under a UTF-8 default, codes 0
            // to 127 give the matching ASCII character, e.g. 65 gives A, while 128 to 255 are not
            // complete sequences and decode to U+FFFD.
            if ( CharCode < 0 || CharCode > 255 )
                throw new ArgumentOutOfRangeException ( "CharCode", CharCode, "CharCode must be between 0 and 255." );

            return Encoding.Default.GetString ( new byte[] { ( byte ) CharCode } );

        }
    }

}
