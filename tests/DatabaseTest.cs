/*
 * Each test gets its own temporary database file and a context for user 7 in organisation 1. The
 * file is deleted when xUnit disposes the test, and the assembly attribute keeps tests from
 * running in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Kingdee.K3.BD.BarCode.Tests
{
    /// <summary>Each test gets a fresh database file made from the schema files.</summary>
    public abstract class DatabaseTest : IDisposable
    {
        protected readonly Context Ctx;

        protected DatabaseTest()
        {
            // A new GUID per test keeps the database files apart.
            string path = Path.Combine(Path.GetTempPath(), "barcode-test-" + Guid.NewGuid().ToString("N") + ".db");
            DBUtils.CreateDatabase(path);
            Ctx = new Context { DBId = path, UserId = 7 };
            Ctx.CurrentOrganizationInfo.ID = 1;
        }

        protected void Sql(string sql)
        {
            DBUtils.Execute(Ctx, "/*dialect*/" + sql, new List<SqlParam>());
        }

        public void Dispose()
        {
            DBUtils.Close(Ctx.DBId);
            File.Delete(Ctx.DBId);
        }
    }
}
