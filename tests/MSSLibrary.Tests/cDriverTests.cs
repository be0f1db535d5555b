/*
 * Tests cDriver together with cDatabase and cDefinitions on one SQLite file, which acts as back
 * office, definitions store and ERP at once. pLoadConfiguration seeds rows for two versions and
 * two ERP codes, then loads configuration in a fixed order, because each step reads static state
 * left by earlier ones: back-office configs give the ERP code, definitions give the current
 * version, and salesman loading gives the current salesman. pExport replays the export loop used
 * by the dashboard, from the ERP query to back-office inserts, so a second run can show that rows
 * are not duplicated.
 */
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Text;
using MSSDatabase;
using MSSDefinitions;
using MSSDriver;
using Xunit;

namespace MSSLibrary.Tests
{
    public class cDriverTests
    {
        /// <summary>
        /// Dados de duas versões e dois ERPs, e a carga das configurações pela ordem das janelas
        /// </summary>
        private static string pLoadConfiguration()
        {
            string sMsg = "", sConnection = cTestDatabase.pCreate();
            cDatabase.iSyncTerminal = 0;

            using (OdbcConnection dbConnection = new OdbcConnection(sConnection))
            {
                dbConnection.Open();
                // The inserts are positional, so each VALUES list must follow the column order
                // created by MSSBO.sql. The CLI row with ERP code 1, the ETA row under MS50 and
                // the field map with code 1 are decoys: only rows for version MS51 and ERP code 4,
                // the CFGERPCode value, should be loaded.
                foreach (string sInsert in new[] {
                    "BOCONFIGS VALUES ('CFGIdioma', '2')", "BOCONFIGS VALUES ('CFGERPCode', '4')",
                    "DRIVSERV VALUES ('CFGERPConType', '2')", "DRIVSERV VALUES ('CFGERPConnection', '" + sConnection + "')",
                    "MSSVERSIONS VALUES ('MS51', 'Dashboard')", "MSSVERSIONS VALUES ('MS50', 'BO')",
                    "MSSTABLES VALUES ('MS51', 'ART')", "MSSTABLES VALUES ('MS50', 'ETA')",
                    "MSSFIELDS VALUES ('MS51', 'ART', 2, 'ARTDSC', 'M', 200, 0)", "MSSFIELDS VALUES ('MS51', 'ART', 1, 'ARTCOD', 'C', 20, 1)",
                    "MSSFIELDS VALUES ('MS51', 'ART', 3, 'ARTPVP', 'N', 18, 0)", "MSSFIELDS VALUES ('MS50', 'ETA', 1, 'ETACLI', 'C', 20, 1)",
                    "MSUSR VALUES ('U1', 'V1', 1, 0, 2024, 3)", "MSUSR VALUES ('U2', 'V2', 0, 0, 1900, 1)",
                    "MSSYNC VALUES ('U1', 'ART', 'successfully', 'D1', 'S1', 'E1')", "MSSYNC VALUES ('U2', 'ART', 'x', 'x', 'x', 'x')",
                    "MSUSRTAB VALUES ('U1', 'ART')",
                    "BOERPTableDefs VALUES ('MS51', 'CLI', 1, 1, 2, 'SELECT 1')", "BOERPTableDefs VALUES ('MS50', 'ETA', 4, 99, 2, 'SELECT 1')",
                    "BOERPFieldMaps VALUES ('MS51', 4, 'ART', 'ARTCOD', 'CODE')", "BOERPFieldMaps VALUES ('MS51', 1, 'ART', 'ARTCOD', 'CODE')" })
                    new OdbcCommand("INSERT INTO " + sInsert, dbConnection).ExecuteNonQuery();

                // O texto com ´ vai como parâmetro: o driver ODBC de SQLite só recebe bem como
                // parâmetro o texto que não é ASCII
                OdbcCommand dbCommand = new OdbcCommand("INSERT INTO BOERPTableDefs VALUES ('MS51', 'ART', 4, 1, 2, ?)", dbConnection);
                // The stored SELECT holds the [VENDID] keyword and a {1-2} loop range, which the
                // export later expands into one query per ARTGRP value.
                dbCommand.Parameters.AddWithValue("TDSQLText", "SELECT ARTCOD, ARTDSC, ARTPVP FROM ERPART WHERE ARTVND = ´[VENDID]´ AND ARTGRP = {1-2}");
                dbCommand.ExecuteNonQuery();
            }

            // Each step below reads what an earlier one set: the connection, then the parameters,
            // then the definitions store, then the version row that filters tables and fields,
            // then the salesman used by the table and sync loads.
            Assert.True(cDatabase.BO_IniRead(ref sMsg), sMsg);
            Assert.True(cDatabase.BO_Connect(ref sMsg), sMsg);
            cDriver.pLoadBOConfigs(ref sMsg);
            cDatabase.pLoadDriverConfigs(ref sMsg);
            Assert.True(cDatabase.Def_Connect("Erro"));
            cDefinitions.pLoadMSSVersions(cDatabase.Def_Database);
            // MS51 becomes the current version, and the version tables and field definitions below
            // are loaded for that row only.
            cDatabase.drCurrentVersion = new DataView(cDefinitions.dtMSSVersions, "VSVersion = 'MS51'", "", DataViewRowState.CurrentRows)[0];
            cDefinitions.pLoadVersionTables(cDatabase.Def_Database, cDatabase.drCurrentVersion.Row);
            cDefinitions.pLoadFieldsDefs(cDatabase.Def_Database, cDatabase.drCurrentVersion.Row);
            // The next test shows that this step leaves sUser as U1 and the current salesman row
            // with USRVND V1.
            cDriver.pLoadSalesman(ref sMsg);
            cDriver.pLoadSalesmanSync(out sMsg);
            cDriver.pLoadSalesmanTables(ref sMsg);
            Assert.Equal("", sMsg);
            // The code 4 read from BOCONFIGS is cast to the ERPs enum and passed to both
            // definition loads, which keep only rows for that code.
            cDatabase.iERP = (cDatabase.ERPs)int.Parse(cDatabase.pGetParValue("CFGERPCode"));
            cDriver.pLoadTableDefs("MS51", cDatabase.iERP, false, true, false);
            cDriver.pLoadFieldMaps("MS51", cDatabase.iERP, false, true);
            return sConnection;
        }

        [Fact]
        public void ConfigurationLoadInWindowOrder()
        {
            pLoadConfiguration();

            Assert.Equal("U1", cDatabase.sUser);
            Assert.Equal("V1", cDatabase.drCurrentSalesman["USRVND"]);
            Assert.Equal("2", cDatabase.Language);
            // Only ART belongs to MS51, and its three MSSFIELDS rows give the count of 3.
            Assert.Single(cDefinitions.dtVersionTables.Rows);
            Assert.Equal(3, cDefinitions.dtFieldsDefs.Rows.Count);
            Assert.Single(cDriver.dtTableDefs.Rows);
            Assert.Equal("ART", cDriver.dtTableDefs.Rows[0]["TDTableID"]);
            Assert.Single(cDriver.dtFieldMaps.Rows);
            Assert.Single(cDriver.dtSalesmanTables.Rows);

            string sFirst = "", sSecond = "";
            // Without the flag pGetLastSync returns the first pair of U1's MSSYNC values for ART
            // ('successfully', 'D1'), and with true it returns the last pair ('S1', 'E1'). For a
            // table with no row both outputs come back empty.
            cDriver.pGetLastSync("ART", ref sFirst, ref sSecond);
            Assert.Equal("successfully D1", sFirst + " " + sSecond);
            cDriver.pGetLastSync("ART", true, ref sFirst, ref sSecond);
            Assert.Equal("S1 E1", sFirst + " " + sSecond);
            cDriver.pGetLastSync("CLI", true, ref sFirst, ref sSecond);
            Assert.Equal(" ", sFirst + " " + sSecond);
        }

        [Fact]
        public void SalesmanByTerminal()
        {
            string sMsg = "";
            pLoadConfiguration();

            cDatabase.sUser = "U2";
            cDatabase.sSalesMan = "V2";
            // U2 differs from U1 by 0 instead of 1 in its third MSUSR column, and for it the
            // lookup returns null with a message naming V2.
            Assert.Null(cDriver.pGetCurrentSalesmanByTerm(ref sMsg));
            Assert.Contains("V2", sMsg);

            cDatabase.sUser = "U1";
            cDatabase.sSalesMan = "V1";
            // iSyncTerminal is cleared first so the assertion below shows the lookup for U1 set it
            // to 1.
            cDatabase.iSyncTerminal = 0;
            Assert.Equal("U1", cDriver.pGetCurrentSalesmanByTerm(ref sMsg)["USRUSR"]);
            Assert.Equal("", sMsg);
            Assert.Equal(1, cDatabase.iSyncTerminal);
        }

        [Fact]
        public void SqlLoopAndKeywords()
        {
            int iFrom = 5, iTo = 5;
            // With no {from-to} range the SQL is returned unchanged and both bounds become 0, so 5
            // + 5 turns into 0. A numeric {3-7} is replaced by [LOOP] with bounds 3 and 7, while
            // the non-numeric {a-b} stays as written.
            Assert.Equal("SELECT 1", cDriver.pCheckSQLLoop("SELECT 1", ref iFrom, ref iTo));
            Assert.Equal(0, iFrom + iTo);
            Assert.Equal("WHERE A = [LOOP] AND B = {a-b}", cDriver.pCheckSQLLoop("WHERE A = {3-7} AND B = {a-b}", ref iFrom, ref iTo));
            Assert.Equal(3, iFrom);
            Assert.Equal(7, iTo);

            DataTable dtSalesman = new DataTable();
            dtSalesman.Columns.Add("USRVND");
            dtSalesman.Columns.Add("USRLastSyncYearDash");
            dtSalesman.Columns.Add("USRLastSyncMonthDash");
            dtSalesman.Rows.Add("V1", "2024", "3");
            // [LOOP] becomes the cycle (4), [TERMINAL] the terminal argument (7) and [VENDID] the
            // USRVND value. The two dashboard keywords become the year column and the month column
            // padded to two digits.
            Assert.Equal("4 7 V1 202403", cDriver.pCheckKeywords(dtSalesman.Rows[0], "[LOOP] [TERMINAL] [VENDID] [VENDLASTYEARDASH][VENDLASTMONTHDASH]", "T", 4, 1, 7));
            // With no salesman row, [VENDID] stays as written, and the omitted terminal argument
            // gives 0.
            Assert.Equal("4 0 [VENDID]", cDriver.pCheckKeywords(null, "[LOOP] [TERMINAL] [VENDID]", "T", 4));
        }

        /// <summary>
        /// A exportação de uma tabela como o pLoadData do Dashboard a faz
        /// </summary>
        private static void pExport(DataRow drTable)
        {
            string sMsg = "", sTableID = drTable["TDTableID"].ToString();
            // One view in FDIdx order drives the SELECT, the INSERT and the DELETE, so their
            // columns line up with the reader's values.
            DataView dvFields = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = 'MS51' AND FDTableID = '" + sTableID + "'", "FDIdx", DataViewRowState.CurrentRows);
            DataTable dtPocData = null;
            int iFrom = 0, iTo = 0, iMaxLenMemoField = 0;

            // The salesman row is given to the SELECT builder here, not to pCheckKeywords below,
            // and the exported rows show only V1. The {1-2} range sets iFrom 1 and iTo 2, so the
            // loop runs two queries.
            string sSelectSQL = cDriver.pCheckSQLLoop(cDriver.pConstruct_SELECT_SQL(drTable, cDatabase.drCurrentSalesman, dvFields, "E", false, true, false), ref iFrom, ref iTo);
            string sInsertSql = cDatabase.pConstruct_INSERT_SQL(dvFields, sTableID, ref iMaxLenMemoField, false, false, true, true);
            string sDeleteSql = cDatabase.pConstruct_DELETE_SQL(dvFields, sTableID, ref iMaxLenMemoField, true);

            for (int iCicle = iFrom; iCicle <= iTo; iCicle++)
            {
                OdbcDataReader drODBC = null;
                OleDbDataReader drOLDB = null;
                StringBuilder sBDelSql = new StringBuilder(), sBInsSql = new StringBuilder();
                // Reader mode returns a schema-only table, which is passed with each row's raw
                // values to the formatting calls.
                DataTable dtDataTable = cDatabase.ERP_LoadInfo(cDriver.pCheckKeywords(null, sSelectSQL, sTableID, iCicle, 1, cDatabase.iSyncTerminal), ref sMsg, ref drODBC, ref drOLDB, true, sTableID);
                Assert.Equal("", sMsg);

                while (drODBC.Read())
                {
                    object[] values = new object[drODBC.FieldCount];
                    drODBC.GetValues(values);
                    // Each row starts from a copy of the DELETE template, whose [ARTCOD]
                    // placeholder is filled in place for that row.
                    string sDeleteValues = sDeleteSql;
                    cDriver.pCreateInsertDeleteValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, ref sDeleteValues);
                    sBDelSql.AppendLine(sDeleteValues);
                    sBInsSql.AppendLine(sInsertSql + "(" + cDriver.pCreateInsertValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, true, ref dtPocData, "", false, false, false) + ")");
                }
                drODBC.Close();

                // Deletes run before inserts, so the second pExport call replaces rows instead of
                // adding copies; the count of 2 checks this.
                cTestDatabase.pRun(sBDelSql.ToString());
                cTestDatabase.pRun(sBInsSql.ToString());
            }
        }

        [Fact]
        public void ExportOneTableLikeTheDashboard()
        {
            string sMsg = "";
            // The connection string returned by pLoadConfiguration becomes the ERP connection, so
            // ERPART sits in the same SQLite file.
            cDatabase.pSetParValue("CFGERPConnection", pLoadConfiguration());
            Assert.True(cDatabase.ERP_Connect(ref sMsg), sMsg);
            // A3 belongs to V2 and must be left out. A1's name contains a doubled quote and A2's
            // name is NULL, so quoting and nulls are checked through the generated INSERT.
            cTestDatabase.pRun("CREATE TABLE ERPART (ARTCOD varchar(20), ARTDSC varchar(200), ARTPVP decimal(18,4), ARTVND varchar(10), ARTGRP int)\n" +
                "CREATE TABLE ART (ARTCOD varchar(20), ARTDSC varchar(200), ARTPVP decimal(18,4))\n" +
                "INSERT INTO ERPART VALUES ('A1', 'O''Neil', 12.35, 'V1', 1)\n" +
                "INSERT INTO ERPART VALUES ('A2', NULL, 3, 'V1', 2)\n" +
                "INSERT INTO ERPART VALUES ('A3', 'x', 1, 'V2', 1)");

            pExport(cDriver.dtTableDefs.Rows[0]);
            pExport(cDriver.dtTableDefs.Rows[0]);

            DataTable dtArt = cDatabase.BO_RunQryWithResult("SELECT ARTCOD, ARTDSC, ARTPVP FROM ART ORDER BY ARTCOD", out sMsg);
            Assert.Equal(2, dtArt.Rows.Count);
            Assert.Equal("O'Neil", dtArt.Rows[0]["ARTDSC"]);
            Assert.Equal(12.35m, System.Convert.ToDecimal(dtArt.Rows[0]["ARTPVP"]));
            Assert.Equal(System.DBNull.Value, dtArt.Rows[1]["ARTDSC"]);
        }

        [Fact]
        public void LogRowsInOrder()
        {
            string sMsg = "";
            cTestDatabase.pCreateAndConnect();
            // With the counter reset, the two pAddLog calls take LOGORDER 1 and 2.
            cDatabase.iLogOrder = 0;

            cDriver.pAddLog(1, "20240101", "first", null, "", cDatabase.LogStatus.info, 0, cDatabase.LogTypes.GENERALLOG, ref sMsg);
            cDriver.pAddLog(1, "20240101", "second", "detail", "", cDatabase.LogStatus.error, 102, cDatabase.LogTypes.GENERALLOG, ref sMsg);
            Assert.Equal("", sMsg);

            DataTable dtLog = cDatabase.BO_RunQryWithResult("SELECT LOGORDER, LOGTEXT, LOGDETAIL, LOGERROR FROM MSLOG ORDER BY LOGORDER", out sMsg);
            // A null detail is stored as DBNull, while the text, the detail and the error code 102
            // are stored as given.
            Assert.Equal(new object[] { 1, "first", System.DBNull.Value, 0 }, dtLog.Rows[0].ItemArray);
            Assert.Equal(new object[] { 2, "second", "detail", 102 }, dtLog.Rows[1].ItemArray);
        }

        [Fact]
        public void LastDashboardSyncStamps()
        {
            string sMsg = "", sYear = "", sMonth = "";
            pLoadConfiguration();

            cDatabase.sUser = "U2";
            cDatabase.sSalesMan = "V2";
            // The first call updates the row of the current user, U2. The Ter call, with
            // iSyncTerminal 1, is expected to update U1 although sUser is still U2. Each row
            // receives the year and the month, the month without a leading zero.
            cDriver.pSetSalesmanLastDashboardSync("20250915103000", ref sMsg);
            cDatabase.iSyncTerminal = 1;
            cDriver.pSetSalesmanLastDashboardTerSync("20261203000000", ref sMsg);
            Assert.Equal("", sMsg);

            DataTable dtUsers = cDatabase.BO_RunQryWithResult("SELECT USRLastSyncYearDash, USRLastSyncMonthDash FROM MSUSR ORDER BY USRUSR", out sMsg);
            foreach (DataRow drUser in dtUsers.Rows)
            {
                sYear += drUser[0] + " ";
                sMonth += drUser[1] + " ";
            }
            Assert.Equal("2026 2025 ", sYear);
            Assert.Equal("12 9 ", sMonth);
        }
    }
}
