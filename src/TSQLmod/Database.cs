/*
 * Keeps one SqlConnection, opened in the constructor and shared by every query method. If opening
 * fails, the exception is swallowed and the instance keeps a connection that is not open, or none
 * at all if the SqlConnection constructor itself threw. The lookup and list helpers each run a
 * SqlCommand, read one column per row through a SqlDataReader and return it as a string, list or
 * StringBuilder, skipping rows whose column access or conversion throws. getDynamicList maps whole
 * rows onto a model type through DynamicBuilder, which emits IL once per result set.
 * createCsharpModellClass runs a script from dbmod whose printed output arrives through
 * con_InfoMessage.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection;
namespace TSQLmod
{
    public class Database {
        public String ConnectionString { get; private set; }
        /// <summary>
        /// Each reader must be closed before the next command runs on this connection, because a
        /// SqlConnection allows only one open reader unless MARS is enabled in the connection
        /// string.
        /// </summary>
        private SqlConnection connection { get; set; }
        public Database ( String ConnectionString ) {
            this.ConnectionString = ConnectionString;
            try {
                this.connection = new SqlConnection ( this.ConnectionString );
                // Text from PRINT statements comes back as info messages, not result rows;
                // subscribing before Open sends the class text printed by the dbmod scripts to the
                // console.
                this.connection.InfoMessage += new SqlInfoMessageEventHandler ( con_InfoMessage );
                this.connection.Open ();
            }
            catch ( Exception ) {
            }
        }

        /// <summary>
        /// Erstellt ein Model über einen TSQL Code
        /// </summary>
        /// <param name="table">Tabellen Name</param>
        public void createCsharpModellClass ( String table, bool withPrivateFields = false ) {
            StringBuilder sql = new StringBuilder ();

            // withPrivateFields picks the script that emits m_ backing fields and explicit
            // accessors instead of auto-properties.
            if ( withPrivateFields ) {
                dbmod.tsqlCreateModelClassWithPrivate ( out sql, table );
            }
            else {
                dbmod.tsqlCreateModelClass ( out sql, table );
            }

            // The script returns no rows and only prints, so the generated class text is seen
            // solely through con_InfoMessage, not through the return value of ExecuteNonQuery.
            SqlCommand cmd = new SqlCommand ( sql.ToString (), this.connection );

            cmd.ExecuteNonQuery ();

        }

        private void con_InfoMessage ( Object obj, SqlInfoMessageEventArgs e ) {
            Console.WriteLine ( e.Message );
        }

        /// <summary>
        /// Liefert einen String zurück
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="column">Spaltenname</param>
        /// <returns></returns>
        public System.String LookUP ( System.String sql, System.String column ) {


            SqlCommand myCommand = new SqlCommand ( sql, this.connection );

            using SqlDataReader r = myCommand.ExecuteReader ();

            // Returns the named column of the first row where reading it succeeds. A column name
            // that does not exist throws on every row, so the loop ends and the method returns an
            // empty string. A DBNull value becomes an empty string through ToString, and any later
            // rows are left unread.
            while ( r.Read () ) {
                System.String result = null;
                try {
                    result = r[column].ToString ();
                }
                catch ( Exception ) {
                    continue;
                }

                r.Close ();
                return result;
            }


            r.Close ();

            return System.String.Empty;
        }

        /// <summary>
        /// Same as the overload above but by ordinal, where 0 is the first column; an ordinal past
        /// the last column throws on every row, so the result is an empty string.
        /// </summary>
        public System.String LookUP ( System.String sql, int column = 0 ) {


            SqlCommand myCommand = new SqlCommand ( sql, this.connection );

            using SqlDataReader r = myCommand.ExecuteReader ();

            while ( r.Read () ) {
                System.String result = null;
                try {
                    result = r[column].ToString ();
                }
                catch ( Exception ) {
                    continue;
                }

                r.Close ();
                return result;
            }


            r.Close ();

            return System.String.Empty;
        }

        /// <summary>
        /// Collects the column of every row as text. Rows whose access throws are skipped silently,
        /// so the list can be shorter than the row count, and a query with no rows gives an empty
        /// list.
        /// </summary>
        public List<String> getRowList ( String sql, int column = 0 ) {
            SqlCommand myCommand = new SqlCommand ( sql, this.connection );

            using SqlDataReader r = myCommand.ExecuteReader ();

            List<String> list = new List<string> ();

            while ( r.Read () ) {
                try {
                    list.Add ( r[column].ToString () );
                }
                catch ( Exception ) {

                }
            }

            r.Close ();

            return list;
        }

        public List<String> getRowList ( String sql, String column ) {
            SqlCommand myCommand = new SqlCommand ( sql, this.connection );

            using SqlDataReader r = myCommand.ExecuteReader ();

            List<String> list = new List<string> ();

            while ( r.Read () ) {
                try {
                    list.Add ( r[column].ToString () );
                }
                catch ( Exception ) {

                }
            }

            r.Close ();

            return list;
        }

        /// <summary>
        /// The boxed value is cast straight to T, so T must match the column's CLR type exactly.
        /// For example, an int column read as long throws InvalidCastException and that row is
        /// dropped; DBNull rows are dropped too unless T is object.
        /// </summary>
        public List<T> getRowList<T> ( String sql, int column = 0 ) {
            SqlCommand myCommand = new SqlCommand ( sql, this.connection );

            using SqlDataReader r = myCommand.ExecuteReader ();

            List<T> list = new List<T> ();

            while ( r.Read () ) {
                try {
                    list.Add ( ( T ) r[column] );
                }
                catch ( Exception ) {

                }
            }

            r.Close ();

            return list;
        }

        public List<T> getRowList<T> ( String sql, String column ) {
            SqlCommand myCommand = new SqlCommand ( sql, this.connection );

            using SqlDataReader r = myCommand.ExecuteReader ();

            List<T> list = new List<T> ();

            while ( r.Read () ) {
                try {
                    list.Add ( ( T ) r[column] );
                }
                catch ( Exception ) {

                }
            }

            r.Close ();

            return list;
        }

        /// <summary>
        /// With asAppendLine true each value ends with a line break; with false the values run
        /// together with no separator, so rows A and B give AB.
        /// </summary>
        public StringBuilder getRowStringBuilder ( String sql, int column, bool asAppendLine = true ) {
            SqlCommand myCommand = new SqlCommand ( sql, this.connection );

            using SqlDataReader r = myCommand.ExecuteReader ();

            StringBuilder list = new StringBuilder ();

            while ( r.Read () ) {
                try {
                    if ( asAppendLine ) list.AppendLine ( r[column].ToString () );
                    else list.Append ( r[column].ToString () );
                }
                catch ( Exception ) {

                }
            }

            r.Close ();

            return list;
        }

        public StringBuilder getRowStringBuilder ( String sql, String column, bool asAppendLine = true ) {
            SqlCommand myCommand = new SqlCommand ( sql, this.connection );

            using SqlDataReader r = myCommand.ExecuteReader ();

            StringBuilder list = new StringBuilder ();

            while ( r.Read () ) {
                try {
                    if ( asAppendLine ) list.AppendLine ( r[column].ToString () );
                    else list.Append ( r[column].ToString () );
                }
                catch ( Exception ) {

                }
            }

            r.Close ();

            return list;
        }

        /// <summary>
        /// http://stackoverflow.com/a/8741696
        /// </summary>
        /// <typeparam name="T">Model Datenstruktur</typeparam>
        /// <param name="sqlModellClass">Model Klasse</param>
        /// <param name="sql">Sql Abfrage</param>
        /// <returns></returns>
        public List<T> getDynamicList<T> ( T sqlModellClass, String sql ) {
            List<T> list = new List<T> ();

            SqlCommand myCommand = new SqlCommand ( sql, this.connection );

            using ( SqlDataReader dataReader = myCommand.ExecuteReader () ) {
                // The builder is created after ExecuteReader but before the first Read, because it
                // needs only the column names and count, which the reader exposes without a
                // current row; the same delegate then serves every row.
                var builder = DynamicBuilder<T>.CreateBuilder ( dataReader );

                while ( dataReader.Read () ) {
                    list.Add ( builder.Build ( dataReader ) );
                }

                dataReader.Close ();
            }

            return list;
        }


        /// <summary>
        /// Compiles, for one result set, a delegate that creates a T and copies each non-null
        /// column into the public settable property of the same name.
        /// </summary>
        private class DynamicBuilder<T> {
            private delegate T Load ( IDataRecord dataRecord );

            private Load handler;
            private DynamicBuilder () {
            }

            public T Build ( IDataRecord dataRecord ) {
                return this.handler ( dataRecord );
            }

            /// <summary>
            /// get_Item(Int32) is the IDataRecord[int] indexer, which returns the column value
            /// boxed as object.
            /// </summary>
            private static readonly MethodInfo getValueMethod = typeof ( IDataRecord ).GetMethod ( "get_Item", new Type[] { typeof ( Int32 ) } );
            private static readonly MethodInfo isDBNullMethod = typeof ( IDataRecord ).GetMethod ( "IsDBNull", new Type[] { typeof ( Int32 ) } );
            public static DynamicBuilder<T> CreateBuilder ( IDataRecord dataRecord ) {
                DynamicBuilder<T> dynamicBuilder = new DynamicBuilder<T> ();

                // The method is associated with T and skips JIT visibility checks (the last
                // argument, true), so the emitted code may call into T.
                DynamicMethod method = new DynamicMethod ( "DynamicCreate", typeof ( T ), new Type[] { typeof ( IDataRecord ) }, typeof ( T ), true );
                ILGenerator generator = method.GetILGenerator ();

                LocalBuilder result = generator.DeclareLocal ( typeof ( T ) );
                // T needs a public parameterless constructor, because GetConstructor with
                // Type.EmptyTypes finds only that one.
                generator.Emit ( OpCodes.Newobj, typeof ( T ).GetConstructor ( Type.EmptyTypes ) );
                generator.Emit ( OpCodes.Stloc, result );

                for ( int i = 0; i < dataRecord.FieldCount; i++ ) {
                    // Columns are matched to public properties by exact, case-sensitive name; a
                    // column with no such property, or with a property that has no public setter,
                    // is left out of the emitted code.
                    PropertyInfo propertyInfo = typeof ( T ).GetProperty ( dataRecord.GetName ( i ) );
                    Label endIfLabel = generator.DefineLabel ();

                    if ( propertyInfo != null && propertyInfo.GetSetMethod () != null ) {
                        // The emitted code for each mapped column amounts to: if
                        // record.IsDBNull(i) skip ahead, else result.Prop = (PropType)record[i]; a
                        // NULL column therefore leaves the property at the value the constructor
                        // gave it.
                        generator.Emit ( OpCodes.Ldarg_0 );
                        generator.Emit ( OpCodes.Ldc_I4, i );
                        generator.Emit ( OpCodes.Callvirt, isDBNullMethod );
                        generator.Emit ( OpCodes.Brtrue, endIfLabel );

                        generator.Emit ( OpCodes.Ldloc, result );
                        generator.Emit ( OpCodes.Ldarg_0 );
                        generator.Emit ( OpCodes.Ldc_I4, i );
                        generator.Emit ( OpCodes.Callvirt, getValueMethod );
                        // Unboxes to the property's type, so an int column fills an int? property;
                        // an int column into a long property still fails at run time.
                        generator.Emit ( OpCodes.Unbox_Any, propertyInfo.PropertyType );
                        generator.Emit ( OpCodes.Callvirt, propertyInfo.GetSetMethod () );
                        generator.MarkLabel ( endIfLabel );
                    }
                }

                // The finished object stored in the local is the delegate's return value.
                generator.Emit ( OpCodes.Ldloc, result );
                generator.Emit ( OpCodes.Ret );

                // The DynamicMethod becomes a typed Load delegate, so Build calls it like ordinary
                // compiled code with no reflection per row.
                dynamicBuilder.handler = ( Load ) method.CreateDelegate ( typeof ( Load ) );
                return dynamicBuilder;
            }
        }




    }

}
