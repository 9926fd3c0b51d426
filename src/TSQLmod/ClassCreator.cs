/*
 * Produces the source text of a class from a query by handing the connection string, query, class
 * name, a schema table and a code buffer to GenerateCode. The Visual flag is true in the VB
 * overloads and false in the C# ones, and each overload returns whatever GenerateCode writes back
 * through the ref code variable.
 */
using System.Data;

namespace TSQLmod
{
    public partial class ClassCreator
    {
        public Database Db { get; private set; }

        public ClassCreator(string ConnectionString)
        {
            Db = new Database(ConnectionString);
        }

        public ClassCreator(Database db)
        {
           // A new Database is built from db's connection string, so this instance opens its own
           // connection instead of sharing the one held by db.
           Db = new Database(db.ConnectionString);
        }

        public string generateCSharpClass(string Query, string ClassName, ref DataTable Schema)
        {
            string code = "";
            bool Visual = false;
            GenerateCode(Db.ConnectionString, Query, ClassName, ref Schema, ref code, ref Visual, null);
            return code;
        }

        public string generateVBClass(string Query, string ClassName)
        {
            string code = "";
            // Without a Schema argument, a throwaway DataTable named after the class is passed, so
            // any schema that GenerateCode fills in is discarded.
            System.Data.DataTable schema = new DataTable(ClassName);
            bool Visual = true;
            GenerateCode(Db.ConnectionString, Query, ClassName, ref schema, ref code, ref Visual, null);
            return code;
        }
        public string generateVBClass(string Query, string ClassName, ref DataTable Schema)
        {
            string code = "";
            bool Visual = true;
            GenerateCode(Db.ConnectionString, Query, ClassName, ref Schema, ref code, ref Visual, null);
            return code;
        }
        public string generateCSharpClass(string Query, string ClassName)
        {
            string code = "";
            System.Data.DataTable schema = new DataTable(ClassName);
            bool Visual = false;
            GenerateCode(Db.ConnectionString, Query, ClassName, ref schema, ref code, ref Visual, null);
            return code;
        }
    }


}
