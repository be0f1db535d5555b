/*
 * Builds a new SQLite database over ODBC for a test from the MSSBO.sql script next to the test
 * binaries. It also writes MSSBO.INI with the back-office and definitions sections both pointing
 * at that database and with terminal 1. Tests share cDatabase's static connection and this one INI
 * path, so the assembly attribute turns off parallel test runs.
 */
using System;
using System.Data.Odbc;
using System.IO;
using MSSDatabase;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MSSLibrary.Tests
{
    /// <summary>
    /// Base de dados SQLite nova (por ODBC) com as tabelas do MSSBO.sql, e o MSSBO.INI que aponta
    /// para ela ao lado dos testes
    /// </summary>
    public static class cTestDatabase
    {
        public static string sIniFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MSSBO.INI");

        public static string pCreate()
        {
            // A random file name in the temp folder gives every call its own empty database.
            string sConnection = "Driver=SQLite3;Database=" + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");

            using (OdbcConnection dbConnection = new OdbcConnection(sConnection))
            {
                dbConnection.Open();
                // The script is split on every semicolon and blank pieces are skipped, so no
                // statement in it may contain a semicolon.
                foreach (string sStatement in File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MSSBO.sql")).Split(';'))
                    if (sStatement.Trim() != "")
                        new OdbcCommand(sStatement, dbConnection).ExecuteNonQuery();
            }

            // The INI path is shared, so each call overwrites the INI left by the previous test.
            File.WriteAllLines(sIniFile, new[] { "[BACKOFFICE]", "TYPE=2", "CONNECTION=" + sConnection, "TERMINAL=1", "[DEFINITIONS]", "TYPE=2", "CONNECTION=" + sConnection });
            return sConnection;
        }

        public static string pCreateAndConnect()
        {
            string sConnection = pCreate(), sMsg = "";
            Assert.True(cDatabase.BO_IniRead(ref sMsg), sMsg);
            Assert.True(cDatabase.BO_Connect(ref sMsg), sMsg);
            return sConnection;
        }

        public static void pRun(string sSQL)
        {
            string sMsg;
            // BO_RunQryNoResult reports errors through the message, so any non-empty text fails
            // the test.
            cDatabase.BO_RunQryNoResult(sSQL, out sMsg);
            Assert.Equal("", sMsg);
        }
    }
}
