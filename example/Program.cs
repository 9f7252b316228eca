using System;
using System.IO;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.BD.BarCode.Example
{
    /// <summary>
    /// Does the host's part: makes the database and a context for it, then calls the module's
    /// services as the platform does.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string path = Path.GetFullPath(args.Length > 0 ? args[0] : "barcode-demo.db");
            if (!File.Exists(path))
            {
                DBUtils.CreateDatabase(path, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demo.sql"));
                Console.WriteLine("Created " + path);
            }
            Context ctx = new Context { DBId = path, UserId = 100 };
            ctx.CurrentOrganizationInfo.ID = 1;
            Console.WriteLine("Database " + ctx.DBId + ", organisation " + ctx.CurrentOrganizationInfo.ID);
            return 0;
        }
    }
}
