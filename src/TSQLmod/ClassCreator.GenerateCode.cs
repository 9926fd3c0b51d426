using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace TSQLmod
{
    public partial class ClassCreator
    {
        /// <summary>
        /// Reads the result columns of Query without its rows and writes a class named ClassName with
        /// one public property a column: C# when Visual is false, VB when true. A value-type column
        /// that allows NULL gets '?'. Connection null opens a connection from ConnectionString.
        /// </summary>
        private static void GenerateCode(string ConnectionString, string Query, string ClassName, ref DataTable Schema, ref string code, ref bool Visual, SqlConnection Connection)
        {
            using (SqlConnection connection = Connection ?? new SqlConnection(ConnectionString))
            {
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }
                using (SqlCommand command = new SqlCommand(Query, connection))
                using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                {
                    Schema = reader.GetSchemaTable();
                }
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine(Visual ? "Public Class " + ClassName : "public class " + ClassName);
            if (!Visual)
            {
                builder.AppendLine("{");
            }
            foreach (DataRow column in Schema.Rows)
            {
                Type type = (Type)column["DataType"];
                string typeName = type.Name + (type.IsValueType && (bool)column["AllowDBNull"] ? "?" : "");
                string name = (string)column["ColumnName"];
                builder.AppendLine(Visual
                    ? "    Public Property " + name + " As " + typeName
                    : "    public " + typeName + " " + name + " { get; set; }");
            }
            builder.AppendLine(Visual ? "End Class" : "}");
            code = builder.ToString();
        }
    }
}
