/*
 * Tests the static cDatabase class against a new SQLite database built by cTestDatabase. The tests
 * cover reading the INI and connecting, transactions, ERP queries returned either as a filled
 * table or as an open reader, DRIVSERV rows turned into parameters, INSERT and DELETE text built
 * from field definitions, and appending to the exceptions file. cDatabase keeps its connection and
 * parameters in static fields, so each test rebuilds the database and reconnects before it uses
 * them.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.IO;
using MSSDatabase;
using Xunit;

namespace MSSLibrary.Tests
{
    public class cDatabaseTests
    {
        [Fact]
        public void IniReadAndConnect()
        {
            string sMsg = "";
            // The INI written by pCreateAndConnect has TERMINAL=1, and after reading it
            // iSyncTerminal is expected to hold 1.
            cTestDatabase.pCreateAndConnect();
            Assert.Equal(1, cDatabase.iSyncTerminal);

            // With the INI gone, BO_IniRead must return false with a message rather than throw.
            File.Delete(cTestDatabase.sIniFile);
            Assert.False(cDatabase.BO_IniRead(ref sMsg));
            Assert.NotEqual("", sMsg);

            // This INI reads without error but names a driver that does not exist, so the failure
            // only appears at BO_Connect.
            File.WriteAllLines(cTestDatabase.sIniFile, new[] { "[BACKOFFICE]", "TYPE=2", "CONNECTION=Driver=NoSuchDriver;Database=x" });
            Assert.True(cDatabase.BO_IniRead(ref sMsg));
            Assert.False(cDatabase.BO_Connect(ref sMsg));
            Assert.NotEqual("", sMsg);
        }

        [Fact]
        public void RollbackDropsAndCommitKeepsRows()
        {
            string sMsg = "";
            cTestDatabase.pCreateAndConnect();

            cDatabase.BO_BeginTransaction(ref sMsg);
            // Both inserts travel in one string separated by a line break, and the rollback must
            // leave the table empty.
            cTestDatabase.pRun("INSERT INTO BOCONFIGS (PARNAME, PARVALUE) VALUES ('A', '1')\r\nINSERT INTO BOCONFIGS (PARNAME, PARVALUE) VALUES ('B', '2')");
            cDatabase.BO_Rollback(ref sMsg);
            Assert.Equal(0, cDatabase.BO_RunQryWithResult("SELECT * FROM BOCONFIGS", out sMsg).Rows.Count);

            cDatabase.BO_BeginTransaction(ref sMsg);
            cTestDatabase.pRun("INSERT INTO BOCONFIGS (PARNAME, PARVALUE) VALUES ('A', '1')");
            cDatabase.BO_Commit(ref sMsg);
            Assert.Equal("", sMsg);
            // Commit clears the transaction object, so the rollback that follows has nothing to
            // undo and the committed row is still counted.
            Assert.Null(cDatabase.BO_OdbcTransaction);
            cDatabase.BO_Rollback(ref sMsg);
            Assert.Equal(1, cDatabase.BO_RunQryWithResult("SELECT * FROM BOCONFIGS", out sMsg).Rows.Count);
        }

        [Fact]
        public void ErpLoadInfoWithAndWithoutReader()
        {
            string sMsg = "";
            // The ERP connection is configured through parameters before ERP_Connect, using the
            // same SQLite file so the ERP queries see the back-office tables.
            cDatabase.pSetParValue("CFGERPConType", "2");
            cDatabase.pSetParValue("CFGERPConnection", cTestDatabase.pCreateAndConnect());
            Assert.True(cDatabase.ERP_Connect(ref sMsg), sMsg);
            cTestDatabase.pRun("INSERT INTO MSSVERSIONS (VSVersion, VSDescription) VALUES ('MS51', 'D1')\nINSERT INTO MSSVERSIONS (VSVersion, VSDescription) VALUES ('MS50', 'D2')");

            OdbcDataReader drODBC = null;
            OleDbDataReader drOLDB = null;
            // In reader mode the returned table, named VS, holds only the schema (two columns, no
            // rows), and the rows come through the ODBC reader, which the caller must read and
            // close; the OleDb reader stays null for type 2.
            DataTable dtTable = cDatabase.ERP_LoadInfo("SELECT VSVersion, VSDescription FROM MSSVERSIONS", ref sMsg, ref drODBC, ref drOLDB, true, "VS");
            Assert.Equal("VS", dtTable.TableName);
            Assert.Equal(2, dtTable.Columns.Count);
            Assert.Equal(0, dtTable.Rows.Count);
            Assert.Null(drOLDB);
            Assert.True(drODBC.Read());
            Assert.True(drODBC.Read());
            Assert.False(drODBC.Read());
            drODBC.Close();

            // The short overload fills the table itself; the ORDER BY puts MS50 first.
            dtTable = cDatabase.ERP_LoadInfo("SELECT VSVersion FROM MSSVERSIONS ORDER BY VSVersion", ref sMsg);
            Assert.Equal("MS50", dtTable.Rows[0][0]);
            Assert.Equal(2, dtTable.Rows.Count);

            // A malformed query gives null and a message instead of an exception.
            Assert.Null(cDatabase.ERP_LoadInfo("SELECT FROM NOWHERE", ref sMsg));
            Assert.NotEqual("", sMsg);
        }

        [Fact]
        public void DriverConfigsBecomeParameters()
        {
            string sMsg = "";
            cTestDatabase.pCreateAndConnect();
            cTestDatabase.pRun("INSERT INTO DRIVSERV (PARNAME, PARVALUE) VALUES ('CFGNRecsCache', '500')");

            // The DRIVSERV rows become parameters that pGetParValue reads, and a name that was
            // never loaded reads back as an empty string.
            cDatabase.pLoadDriverConfigs(ref sMsg);
            Assert.Equal("", sMsg);
            Assert.Equal("500", cDatabase.pGetParValue("CFGNRecsCache"));
            Assert.Equal("", cDatabase.pGetParValue("NoSuchParameter"));
        }

        [Fact]
        public void InsertAndDeleteStatements()
        {
            DataTable dtFields = new DataTable();
            dtFields.Columns.Add("FDIdx", typeof(int));
            dtFields.Columns.Add("FDField");
            dtFields.Columns.Add("FDType");
            dtFields.Columns.Add("FDSize", typeof(int));
            dtFields.Columns.Add("FDKey", typeof(int));
            // Rows are added out of FDIdx order on purpose; the view sorted on FDIdx is what puts
            // ARTCOD first in the column list.
            dtFields.Rows.Add(2, "ARTDSC", "M", 300, 0);
            dtFields.Rows.Add(1, "ARTCOD", "C", 20, 1);
            dtFields.Rows.Add(3, "ARTPVP", "N", 10, 0);
            DataView dvFields = new DataView(dtFields, "", "FDIdx", DataViewRowState.CurrentRows);
            int iMaxLenMemoField = 0;

            // The INSERT stops after VALUES, and callers append one bracketed value list per row;
            // the size of the M field, 300, comes back through iMaxLenMemoField.
            Assert.Equal("INSERT INTO ART (ARTCOD, ARTDSC, ARTPVP) VALUES ", cDatabase.pConstruct_INSERT_SQL(dvFields, "ART", ref iMaxLenMemoField, false, false, true, true));
            Assert.Equal(300, iMaxLenMemoField);
            // Only fields with FDKey 1 go into the WHERE, each one as a [FIELD] placeholder that
            // is filled per row later.
            Assert.Equal("DELETE FROM ART WHERE ARTCOD = [ARTCOD]", cDatabase.pConstruct_DELETE_SQL(dvFields, "ART", ref iMaxLenMemoField, true));

            // Rows[1] is still ARTCOD, because the view's sort does not reorder the table; with no
            // key field left, the DELETE text comes back empty.
            dtFields.Rows[1]["FDKey"] = 0;
            Assert.Equal("", cDatabase.pConstruct_DELETE_SQL(dvFields, "ART", ref iMaxLenMemoField, true));
        }

        [Fact]
        public void WriteExceptionAppends()
        {
            // pWriteException writes Exceptions.txt next to the test binaries, and each call adds
            // two lines, the second ending in " - " and the message. Two calls therefore give four
            // lines, and the first message surviving shows the calls append.
            string sFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exceptions.txt");
            File.Delete(sFile);

            cDatabase.pWriteException("first");
            cDatabase.pWriteException("second");

            string[] aLines = File.ReadAllLines(sFile);
            Assert.Equal(4, aLines.Length);
            Assert.EndsWith(" - first", aLines[1]);
            Assert.EndsWith(" - second", aLines[3]);
        }
    }
}
