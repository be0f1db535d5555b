/*
 * Runs an unattended export, started with the AUTOST argument. It loads configuration and
 * definitions from the backoffice and definitions databases, connects to the ERP database, and for
 * each configured table runs a SELECT against the chosen source. The rows are turned into batched
 * DELETE and INSERT statements run through cDatabase.BO_RunQryNoResult. StartProcess drives the
 * sequence, and pConnectAndLoadConfigurations must succeed first because the table loop and
 * pLoadData read the parameters, field definitions and table definitions it loads. Status travels
 * through static fields: sMsg is a message buffer that most calls overwrite, and iErrorCode holds
 * the exit code. Every automatic path ends in EndProcess, which terminates the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using MSSDatabase;
using MSSDriver;
using MSSDefinitions;
using MSSDUtils;
using System.IO;
using System.Diagnostics;
using System.Data;
using System.Reflection;

using System.CodeDom.Compiler;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Globalization;
using System.Threading;

using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;

using System.Data.Common;

namespace Driver_Dashboard
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Exit code of the run. This class sets 1 for a failed ERP connection or an unexpected
        /// error, 100 when configurations fail to load and 102 when a table fails to export. A
        /// later successful table does not reset 102, so one failed table is enough for the run to
        /// end with 102. ExitBtn_Click also exits with this value.
        /// </summary>
        private static int iErrorCode = 0;
        /// <summary>
        /// Message buffer passed by ref or out to most calls; each call overwrites it, so it is
        /// tested right after the call that filled it. StartProcess passes this field as
        /// pLoadData's out argument, where a parameter of the same name hides it.
        /// </summary>
        private static string sMsg = "";
        private static int iLogOrder = 0;
        /// <summary>
        /// These values, together with sMsgError, are what GravaConfiguracoes writes to the
        /// LASTSYNCR section of the INI when the process ends with a nonzero code.
        /// </summary>
        private static string LastSyncr = "unsuccessfully";
        private static string LastDelete = "";
        private static string LastSelect = "";
        private static string LastError = "";
        private static string QueryError = "";
        /// <summary>
        /// Set in StartProcess just before the final EndProcess, from whatever message the last
        /// call left in sMsg.
        /// </summary>
        private static string sMsgError = "";
        /// <summary>
        /// Passed by reference to every pCreateInsertValuesToPDASB call, so whatever it holds
        /// carries over between rows, passes and tables of one run.
        /// </summary>
        private static DataTable dtPocData = null; //Tabela dos terminais
        /// <summary>
        /// Product version used to pick the MSS version row, to filter field definitions by
        /// FDVersion, and to load the table definitions and field maps. A value missing from the
        /// versions table makes pConnectAndLoadConfigurations return false.
        /// </summary>
        private static string sMSSProductVersion = "MS51";
        /// <summary>
        /// Stamp of the run's start time. It is set only when a command line parameter is present,
        /// keys every log entry of the run, and is stored as the last dashboard sync when the run
        /// ends with code 0.
        /// </summary>
        private string sLogStamp;
        /// <summary>
        /// True only when the first parameter is AUTOST in any letter case. Without it,
        /// configuration loads and the window stays open, but no export runs.
        /// </summary>
        private bool bAuto = false;
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the whole export once. It reads the start parameter, loads configuration, and in
        /// automatic mode connects to the ERP and exports each table in cDriver.dtTableDefs. The
        /// method ends in EndProcess, which exits the process, so nothing after any EndProcess call
        /// runs.
        /// </summary>
        private void StartProcess(object sender, RoutedEventArgs e)
        {
            // Filled by reference from pGetLastSync for each table; every table's call overwrites
            // the previous values.
            string LastLastSyncr = "";
            string LastLastDelete = "";
            string LastLastSelect = "";
            string LastLastError = "";

            try
            {

                // Reset before anything is logged, so the entries of this run count their order
                // from zero under the general log type.
                cDatabase.iLogOrder = 0;
                cDatabase.iLogType = cDatabase.LogTypes.GENERALLOG;

                string[] Param;
                
                // Element 0 is the program path, so Param[1] is the first user argument. With no
                // argument this block is skipped, sLogStamp stays unset and bAuto stays false.
                Param = Environment.GetCommandLineArgs();
                if (Param.Length > 1)
                {
                    try
                    {
                        // The stamp is taken once, so every log line of the run and the final
                        // dashboard sync share the same key.
                        sLogStamp = cConversions.sysDateToStringStamp(DateTime.Now,false);
                        // ToUpper makes the test case-insensitive, so "autost" also starts the
                        // run. Any other first argument, such as "manual", ends the process at
                        // once through EndProcess with the current code, which is still 0 here.
                        if (Param[1].ToUpper() == "AUTOST")
                            bAuto = true;
                        else
                            EndProcess(iErrorCode);
                    }
                    catch (Exception ee) 
                    {
                        // A failure here is logged with the resource message and ends with exit
                        // code 1 directly. EndProcess is not called, so no end log is written and
                        // no INI state is saved.
                        cDatabase.pWriteException(String.Format(GetResourceString("ErrMsg_WrongStartParam"), ee.Message));
                        Environment.Exit(1);
                    }
                }

                //Ler configurações da BD
                if (!pConnectAndLoadConfigurations())
                {
                    // Configuration failure is written to the exception log and ends with code
                    // 100. Because the code is above 0, EndProcess saves the INI state instead of
                    // stamping the sync.
                    cDatabase.pWriteException("error load Configurations");
                    iErrorCode = 100;
                    EndProcess(iErrorCode);
                }

                //Ligar à base de dados do ERP
                if (bAuto)
                {
                    // In automatic mode the window is hidden and the run continues without showing
                    // it.
                    Hide();

                    // The start message is formatted with the current date and time, the same way
                    // EndProcess formats the end message.
                    cDriver.pAddLog(cDatabase.iSyncTerminal, sLogStamp, String.Format(GetResourceString("InfMsg_ToPDAStart"), DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString()), "", "", cDatabase.LogStatus.info, 0, cDatabase.iLogType, ref sMsg);
                    cDriver.pAddLog(cDatabase.iSyncTerminal, sLogStamp, GetResourceString("InfMsg_ConnectERPDB"), "", "", cDatabase.LogStatus.info, 0, cDatabase.iLogType, ref sMsg);
                    // When the ERP connection fails, the run stops with code 1, so the table loop
                    // below runs only with an open ERP connection.
                    if (!cDatabase.ERP_Connect(ref sMsg))
                    {
                        cDriver.pAddLog(cDatabase.iSyncTerminal, sLogStamp, String.Format(GetResourceString("ErrMsg_ConnectERPDB"), sMsg), "", "", cDatabase.LogStatus.error, 0, cDatabase.iLogType, ref sMsg);
                        iErrorCode = 1;
                        EndProcess(iErrorCode);
                    }
                    cDriver.pAddLog(cDatabase.iSyncTerminal, sLogStamp, GetResourceString("InfMsg_Connected"), "", "", cDatabase.LogStatus.info, 0, cDatabase.iLogType, ref sMsg);

                    // bEncripted becomes true only when the DB_ENCRYPTED parameter of the sync
                    // terminal in MSTER is exactly "S". A missing row or a null result leaves it
                    // false.
                    bool bEncripted = false;
                    DataTable dtEnc = cDatabase.BO_RunQryWithResult("SELECT TERVAL FROM MSTER WHERE TERPAR = 'DB_ENCRYPTED' AND TERTER = " + cDatabase.iSyncTerminal.ToString(), out sMsg);
                    if (dtEnc != null && dtEnc.Rows.Count > 0)
                        if (dtEnc.Rows[0]["TERVAL"].ToString() == "S")
                            bEncripted = true;

                    cDriver.pAddLog(cDatabase.iSyncTerminal, sLogStamp, GetResourceString("InfMsg_ReadingInfo"), "", "", cDatabase.LogStatus.info, 0, cDatabase.iLogType, ref sMsg);
                    String sSelectSQL = "";
                    String sExceptionText = "";
                    try
                    {
                        /**** .:COMUNICATION PROCESS:. ****/
                        int iBackupConnection = 2;

                        // Each table definition gets its own try block, so a failing table is
                        // logged and the loop moves on to the next one instead of ending the run.
                        foreach (DataRow drTable in cDriver.dtTableDefs.Rows)
                        {
                            try
                            {
                                // A non-empty sExceptionText makes every remaining table fail with
                                // that text. It starts empty here.
                                if (sExceptionText != "")
                                    throw new Exception(sExceptionText);

                                // Reads the table's last sync and delete values into the two
                                // locals before the SELECT is built.
                                cDriver.pGetLastSync(drTable["TDTableID"].ToString(), ref LastLastSyncr, ref LastLastDelete);

                                // TDConnection picks the data source pLoadData uses: 1 loads
                                // through BO_LoadInfo, 3 through STD_LoadInfo, and any other value
                                // goes through ERP_LoadInfo. A value that converts to 0 falls back
                                // to 2. For example, "3" gives 3, while "" or "0" gives 2.
                                if (drTable["TDConnection"].ToString() == null || cConversions.sysStringToInt(drTable["TDConnection"].ToString()) == 0)
                                    iBackupConnection = 2; //Assume a ligação SQL
                                else 
                                     iBackupConnection = cConversions.sysStringToInt(drTable["TDConnection"].ToString());

                                //Procura os campos da tabela atual
                                cDatabase.dvFieldsFromTable = new DataView(cDefinitions.dtFieldsDefs, "FDVersion = " + cStrings.sysQuotedStr(sMSSProductVersion) + " AND FDTableID = " + cStrings.sysQuotedStr(drTable["TDTableID"].ToString()), "FDIdx", DataViewRowState.CurrentRows);
                                // The field view is stored in cDatabase.dvFieldsFromTable, not
                                // just passed along, because pLoadData builds its INSERT and
                                // DELETE templates from that shared field. It therefore has to be
                                // set for the current table before pLoadData runs.
                                sSelectSQL = cDriver.pConstruct_SELECT_SQL(drTable, cDatabase.drCurrentSalesman, cDatabase.dvFieldsFromTable, "E", false, true, false);

                                // An empty SELECT skips the table without logging it and without
                                // changing the exit code.
                                if (sSelectSQL == "")
                                    continue;

                                cDriver.pAddLog(cDatabase.iSyncTerminal, sLogStamp, "Tabela: " + drTable["TDTableID"].ToString(), "", "", cDatabase.LogStatus.info, 0, cDatabase.iLogType, ref sMsg);

                                //Ler o ultimo carregamento
                                cDriver.pGetLastSync(drTable["TDTableID"].ToString(), true, ref LastLastSelect, ref LastLastError);

                                // These four tables are reloaded whole rather than updated row by
                                // row.
                                bool bOldDumpStyle = false;
                                switch(drTable["TDTableID"].ToString())
                                {
                                    case "STMSART":
                                    case "STMSCLI":
                                    case "STMSDPN":
                                    case "STMSFAM":
                                        bOldDumpStyle = true;
                                        break;
                                    default:
                                        break;
                                }

                                if (bOldDumpStyle)
                                {
                                    // For whole-reload tables the target table is emptied first.
                                    // The same flag goes to pLoadData as bDelete, which stops it
                                    // from running the per-row DELETE statements, since every row
                                    // is new.
                                    cDatabase.BO_RunQryNoResult("DELETE FROM " + drTable["TDTableID"].ToString(), out sMsg);
                                    if (sMsg != "")
                                        throw new Exception(sMsg);
                                }

                                // The two calls differ only in the bCache argument. It is true
                                // only when CFGExportType is "2" and CFGNRecsCache converts to a
                                // number above 0. Flag 1 is passed for every table.
                                if (cDatabase.pGetParValue("CFGExportType") == "2" && cConversions.sysStringToInt(cDatabase.pGetParValue("CFGNRecsCache")) > 0)
                                    pLoadData(cDatabase.dvFieldsFromTable, sSelectSQL, drTable["TDTableID"].ToString(), 1, true, iBackupConnection, bOldDumpStyle, out sMsg);
                                else
                                    pLoadData(cDatabase.dvFieldsFromTable, sSelectSQL, drTable["TDTableID"].ToString(), 1, false, iBackupConnection, bOldDumpStyle, out sMsg);

                                // pLoadData reports errors only through sMsg, so any text here is
                                // turned into an exception and handled by the per-table catch.
                                if (sMsg != "")
                                    throw new Exception(sMsg);
                            }
                            catch (Exception e1)
                            {
                                // The failure is logged with the table id and the exception text.
                                // The code is set to 102 and the loop continues with the next
                                // table.
                                cDriver.pAddLog(cDatabase.iSyncTerminal, sLogStamp, String.Format(GetResourceString("ErrMsg_ReadingInfo"), drTable["TDTableID"].ToString()), e1.Message, "", cDatabase.LogStatus.error, 0, cDatabase.iLogType, ref sMsg);
                                iErrorCode = 102;
                            }
                        }//end foreach (drTable)
                    }
                    catch (Exception)
                    {
                        // Reached only by an exception thrown outside the per-table try; ends with
                        // code 1.
                        EndProcess(1);
                    }
                    //Process Exit
                    sMsgError = "Erro ao integrar: " + sMsg;

                    // Code 0 stamps the salesman's last dashboard sync, while 102 saves the INI
                    // state. EndProcess exits the process here.
                    EndProcess(iErrorCode);
                }
            }
            catch (Exception ee)
            {
                sMsg = ee.Message;
                // Any unexpected error ends the process with code 1, so the state is saved and the
                // last dashboard sync stamp is not written.
                EndProcess(1);
            }
        }

       

        /*
         * Lê registos a partir da Origem de informação (BD, SQL, XML, Array)
         * */
        private void pLoadData(DataView dvFields, String sSelectSQL, String sTableID, Int32 Flag, Boolean bCache, int iConnection, bool bDelete, out String sMsg)
        {
            // Loads one table from its source and writes it through the backoffice connection as
            // DELETE and INSERT batches. Errors never leave this method: they come back through
            // sMsg. iBlockSQLIn and iBlockSQLFrom receive the repeat range found in the SELECT,
            // and iCountRecs counts passes starting at 1.
            Int32 iBlockSQLIn = 0, iBlockSQLFrom = 0, iCountRecs = 1;
            string sMainSelect = "";

            // One ODBC and one OleDb reader per source. The Cash pair is for connection 1, the
            // plain pair for the ERP load, and the Alternate pair for connection 3. The load call
            // fills the pair of its source.
            OdbcDataReader drODBC = null;
            OleDbDataReader drOLDB = null;
            OdbcDataReader drODBCCash = null;
            OleDbDataReader drOLDBCash = null;
            OdbcDataReader drODBCAlternate = null;
            OleDbDataReader drOLDBAlternate = null;
                       
            try
            {
                iBlockSQLIn = 0;
                iBlockSQLFrom = 0;
                iCountRecs = 1;
                sMainSelect = "";
                // The out parameter is given a value at once, so the caller receives a message
                // even on early paths. On success it is empty unless a later call leaves text in
                // it.
                sMsg = "";

                //Retira as chavetas necessárias dos SQL's (Para repetir o SQL)
                sSelectSQL = cDriver.pCheckSQLLoop(sSelectSQL, ref iBlockSQLIn, ref iBlockSQLFrom);

                // One pass per block index, from iBlockSQLIn to iBlockSQLFrom inclusive. When both
                // are 0 there is a single pass. A range of 1 to 3 gives three passes, each with
                // the SQL rewritten by pCheckKeywords for that index.
                for (int iCicleSQL = iBlockSQLIn; iCicleSQL <= iBlockSQLFrom; iCicleSQL++)
                {
                    //Substitui as constantes do Export
                    sMainSelect = cDriver.pCheckKeywords(null, sSelectSQL, sTableID,
                                    iCicleSQL, iCountRecs, cDatabase.iSyncTerminal, false, false);

                    // The table structure is added to TRFDataSet once per table id. Later passes
                    // and later calls find it by name and skip this step.
                    if (cDatabase.TRFDataSet.Tables.IndexOf(sTableID) < 0)
                        cDatabase.TRFDataSet.Tables.Add(cDefinitions.pCreateTableStructure(dvFields, sTableID, cDatabase.pGetParValue("CFGIdioma"),false));


                    DataTable dtDataTable = new DataTable();
                    if(sTableID=="ART")
                        sMsg = "";
                    // Connection 1 loads through the backoffice, 3 through STD_LoadInfo, and every
                    // other value through ERP_LoadInfo, each filling its own reader pair.
                    switch (iConnection)
                    {
                        case 1:
                            dtDataTable = cDatabase.BO_LoadInfo(sMainSelect, ref sMsg, ref drODBCCash, ref drOLDBCash, ref cDatabase.BO_OleDBTransaction, ref cDatabase.BO_OdbcTransaction, true,sTableID);
                            break;
                        case 3:
                            dtDataTable = cDatabase.STD_LoadInfo(sMainSelect, ref sMsg, ref drODBCAlternate, ref drOLDBAlternate, true,sTableID);
                            break;
                        default:
                            dtDataTable = cDatabase.ERP_LoadInfo(sMainSelect, ref sMsg, ref drODBC, ref drOLDB, true,sTableID);
                            break;
                    }

                    // A null result stops the pass only when the loader also left a message. A
                    // null result with an empty message is not stopped here.
                    if (dtDataTable == null)
                        if (sMsg != "")
                            throw new Exception(sMsg);

                    // With Flag 1, the listed tables must return at least 4 columns. Flag 2 needs
                    // at least 2 columns for any table. StartProcess always passes Flag 1.
                    if (Flag == 1 && (sTableID == "ARTEX1" || sTableID == "ARTEX0" || sTableID == "CLIRES" || sTableID == "RCCANU" || sTableID == "DCCANU"))
                    {
                        if (dtDataTable.Columns.Count < 4)
                            throw new Exception("Número de colunas inválido, o SELECT tem que devolver pelo menos 4 colunas, por exe. para actualizar stock dos artigos: 'ART', 'EX1', 10, '12345' " + "\r\n" + "Neste exemplo é actualizado o stock do artigo 12345 para 10 unidades");
                    }
                    else if (Flag == 2)
                    {
                        if (dtDataTable.Columns.Count < 2)
                            throw new Exception("Número de colunas inválido, o SELECT tem que devolver pelo menos 2 colunas, por exe. para actualizar stock dos artigos: 'ART', '12345' " + "\r\n" + "Neste exemplo é enviado para o terminal um comando para apagar o artigo 12345");
                    }


                    Int32 iMaxLenMemoField = 0;

                    // The INSERT prefix and the DELETE template are built once per pass from
                    // cDatabase.dvFieldsFromTable, which the caller sets, rather than from
                    // dvFields. iMaxLenMemoField is passed by ref and shared by both builders.
                    String sInsertSql = cDatabase.pConstruct_INSERT_SQL(cDatabase.dvFieldsFromTable, sTableID, ref iMaxLenMemoField, false, false, true, true);
                    String sInsertValues = "";
                    String sInsertDeleteSql = cDatabase.pConstruct_DELETE_SQL(cDatabase.dvFieldsFromTable, sTableID, ref iMaxLenMemoField, true);
                    String sInsertDeleteValues = "";
                    StringBuilder sBDelSql = new StringBuilder();
                    StringBuilder sBInsSql = new StringBuilder();
                    object[] values = null;
                    // Counts rows read since the last insert batch, starting at 1. It reaches 999
                    // after 998 rows, which triggers a batch run.
                    Int32 iMaxPocket = 1;

                    // Passed as false for every row in this method.
                    Boolean bOnlyFamilies = false;

                    // CFGToPDAConType "1" reads the rows from the ODBC reader of the connection,
                    // and any other value reads from the OleDb reader. A connection number other
                    // than 1, 2 or 3 loads data but reads no rows here.
                    if (cDatabase.pGetParValue("CFGToPDAConType") == "1")
                    {
                        //SQLiteEx (Driver Nativo do .NET com Extensão de Criptografia)

                        switch (iConnection)
                        {
                            case 1:
                                #region ODBC

                                while (drODBCCash.Read())
                                {
                                    // A fresh array per row, because the arrays are handed on to
                                    // the insert and delete builders.
                                    values = new object[drODBCCash.FieldCount];
                                    drODBCCash.GetValues(values);

                                    // Returns the text of the VALUES list for this row; builder
                                    // errors come back through sMsg.
                                    sInsertValues = cDriver.pCreateInsertValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, true, ref dtPocData, sLogStamp, bOnlyFamilies, false, false);
                                    if (sMsg != "")
                                        throw new Exception(sMsg);

                                    // The DELETE template is copied before the builder fills it by
                                    // ref, so the template stays intact for the next row.
                                    sInsertDeleteValues = sInsertDeleteSql;
                                    cDriver.pCreateInsertDeleteValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, ref sInsertDeleteValues);

                                    // A row with empty insert text is left out of both batches, so
                                    // every DELETE in the batch has a matching INSERT.
                                    if (sInsertValues != "")
                                    {
                                        sBDelSql.AppendLine(sInsertDeleteValues);
                                        sBInsSql.AppendLine(sInsertSql + "(" + sInsertValues + ")");
                                    }

                                    // Counts every row read, including rows left out of the
                                    // batches.
                                    iMaxPocket++;
                                    #region Limitador de Registos no SQL

                                    // At 999 the DELETE batch runs before the INSERT batch, so
                                    // each row's delete runs before its insert. Every statement in
                                    // a batch is sent in one BO_RunQryNoResult call, one line per
                                    // row.
                                    if (iMaxPocket == 999)
                                    {
                                        // When bDelete is true the target was emptied beforehand,
                                        // so the DELETE batch is not run.
                                        if (!bDelete)
                                            if (sBDelSql.Length > 0)
                                            {
                                                cDatabase.BO_RunQryNoResult(sBDelSql.ToString(), out sMsg);
                                                if (sMsg != "")
                                                    throw new Exception(sMsg);
                                                sBDelSql = new StringBuilder();
                                            }

                                        if (sBInsSql.Length > 0)
                                        {
                                            cDatabase.BO_RunQryNoResult(sBInsSql.ToString(), out sMsg);
                                            if (sMsg != "")
                                                throw new Exception(sMsg);

                                            // The counter goes back to 1 only after an INSERT
                                            // batch has run.
                                            iMaxPocket = 1;
                                            sBInsSql = new StringBuilder();
                                        }
                                    } //END IF iMaxPocket
                                    #endregion
                                } //END While

                                #endregion
                                break;
                            case 2:
                                #region OLDB

                                // Same per-row steps as connection 1, reading the ERP ODBC reader.
                                while (drODBC.Read())
                                {
                                    values = new Object[drODBC.FieldCount];
                                    drODBC.GetValues(values);

                                    sInsertValues = cDriver.pCreateInsertValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, true, ref dtPocData, sLogStamp, bOnlyFamilies, false, false);
                                    if (sMsg != "")
                                        throw new Exception(sMsg);

                                    sInsertDeleteValues = sInsertDeleteSql;
                                    cDriver.pCreateInsertDeleteValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, ref sInsertDeleteValues);

                                    if (sInsertValues != "")
                                    {
                                        sBDelSql.AppendLine(sInsertDeleteValues);
                                        sBInsSql.AppendLine(sInsertSql + "(" + sInsertValues + ")");
                                    }

                                    iMaxPocket++;
                                    #region Limitador de Registos no SQL

                                    if (iMaxPocket == 999)
                                    {
                                        if (!bDelete)
                                            if (sBDelSql.Length > 0)
                                            {
                                                cDatabase.BO_RunQryNoResult(sBDelSql.ToString(), out sMsg);
                                                if (sMsg != "")
                                                    throw new Exception(sMsg);

                                                sBDelSql = new StringBuilder();
                                            }

                                        if (sBInsSql.Length > 0)
                                        {
                                            cDatabase.BO_RunQryNoResult(sBInsSql.ToString(), out sMsg);
                                            if (sMsg != "")
                                                throw new Exception(sMsg);

                                            iMaxPocket = 1;
                                            sBInsSql = new StringBuilder();
                                        }
                                    } //END IF iMaxPocket
                                    #endregion
                                } //END While

                                #endregion
                                break;
                            case 3:
                                #region AlternateODBCDRIVER

                                // Same per-row steps, reading the ODBC reader filled by
                                // STD_LoadInfo.
                                while (drODBCAlternate.Read())
                                {
                                    values = new Object[drODBCAlternate.FieldCount];
                                    drODBCAlternate.GetValues(values);

                                    sInsertValues = cDriver.pCreateInsertValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, true, ref dtPocData, sLogStamp, bOnlyFamilies, false, false);
                                    if (sMsg != "")
                                        throw new Exception(sMsg);

                                    sInsertDeleteValues = sInsertDeleteSql;
                                    cDriver.pCreateInsertDeleteValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, ref sInsertDeleteValues);

                                    if (sInsertValues != "")
                                    {
                                        sBDelSql.AppendLine(sInsertDeleteValues);
                                        sBInsSql.AppendLine(sInsertSql + "(" + sInsertValues + ")");
                                    }

                                    iMaxPocket++;
                                    #region Limitador de Registos no SQL

                                    if (iMaxPocket == 999)
                                    {
                                        if (!bDelete)
                                            if (sBDelSql.Length > 0)
                                            {
                                                cDatabase.BO_RunQryNoResult(sBDelSql.ToString(), out sMsg);
                                                if (sMsg != "")
                                                    throw new Exception(sMsg);

                                                sBDelSql = new StringBuilder();
                                            }

                                        if (sBInsSql.Length > 0)
                                        {
                                            cDatabase.BO_RunQryNoResult(sBInsSql.ToString(), out sMsg);
                                            if (sMsg != "")
                                                throw new Exception(sMsg);

                                            iMaxPocket = 1;
                                            sBInsSql = new StringBuilder();
                                        }
                                    } //END IF iMaxPocket
                                    #endregion
                                } //END While

                                #endregion
                                break;
                        } //END Switch Connection

                    }
                    else
                    {
                        //Other Drivers
                        switch (iConnection)
                        {
                            case 1:
                                #region BOODBC

                                // Same per-row steps, reading the OleDb reader filled by
                                // BO_LoadInfo.
                                while (drOLDBCash.Read())
                                {
                                    values = new Object[drOLDBCash.FieldCount];
                                    drOLDBCash.GetValues(values);

                                    sInsertValues = cDriver.pCreateInsertValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, true, ref dtPocData, sLogStamp, bOnlyFamilies, false, false);
                                    if (sMsg != "")
                                        throw new Exception(sMsg);

                                    sInsertDeleteValues = sInsertDeleteSql;
                                    cDriver.pCreateInsertDeleteValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, ref sInsertDeleteValues);

                                    if (sInsertValues != "")
                                    {
                                        sBDelSql.AppendLine(sInsertDeleteValues);
                                        sBInsSql.AppendLine(sInsertSql + "(" + sInsertValues + ")");
                                    }

                                    iMaxPocket++;
                                    #region Limitador de Registos no SQL

                                    if (iMaxPocket == 999)
                                    {
                                        if (!bDelete)
                                            if (sBDelSql.Length > 0)
                                            {
                                                cDatabase.BO_RunQryNoResult(sBDelSql.ToString(), out sMsg);
                                                if (sMsg != "")
                                                    throw new Exception(sMsg);

                                                sBDelSql = new StringBuilder();
                                            }

                                        if (sBInsSql.Length > 0)
                                        {
                                            cDatabase.BO_RunQryNoResult(sBInsSql.ToString(), out sMsg);
                                            if (sMsg != "")
                                                throw new Exception(sMsg);

                                            iMaxPocket = 1;
                                            sBInsSql = new StringBuilder();
                                        }
                                    } //END IF iMaxPocket
                                    #endregion
                                } //END While

                                #endregion
                                break;
                            case 2:
                                #region BOOLDB

                                // Same per-row steps, reading the ERP OleDb reader.
                                while (drOLDB.Read())
                                {
                                    values = new Object[drOLDB.FieldCount];
                                    drOLDB.GetValues(values);

                                    sInsertValues = cDriver.pCreateInsertValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, true, ref dtPocData, sLogStamp, bOnlyFamilies, false, false);
                                    if (sMsg != "")
                                        throw new Exception(sMsg);

                                    sInsertDeleteValues = sInsertDeleteSql;
                                    cDriver.pCreateInsertDeleteValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, ref sInsertDeleteValues);
                                    // In this branch an error from the delete builder also stops
                                    // the load.
                                    if (sMsg != "")
                                        throw new Exception(sMsg);

                                    if (sInsertValues != "")
                                    {
                                        sBDelSql.AppendLine(sInsertDeleteValues);
                                        sBInsSql.AppendLine(sInsertSql + "(" + sInsertValues + ")");
                                    }

                                    iMaxPocket++;
                                    #region Limitador de Registos no SQL

                                    if (iMaxPocket == 999)
                                    {
                                        if (!bDelete)
                                            if (sBDelSql.Length > 0)
                                            {
                                                cDatabase.BO_RunQryNoResult(sBDelSql.ToString(), out sMsg);
                                                if (sMsg != "")
                                                    throw new Exception(sMsg);

                                                sBDelSql = new StringBuilder();
                                            }

                                        if (sBInsSql.Length > 0)
                                        {
                                            cDatabase.BO_RunQryNoResult(sBInsSql.ToString(), out sMsg);
                                            if (sMsg != "")
                                                throw new Exception(sMsg);

                                            iMaxPocket = 1;
                                            sBInsSql = new StringBuilder();
                                        }
                                    } //END IF iMaxPocket
                                    #endregion
                                } //END While

                                #endregion
                                break;
                            case 3:
                                #region AlternateODBCDRIVER

                                // Same per-row steps, reading the OleDb reader filled by
                                // STD_LoadInfo.
                                while (drOLDBAlternate.Read())
                                {
                                    values = new Object[drOLDBAlternate.FieldCount];
                                    drOLDBAlternate.GetValues(values);

                                    sInsertValues = cDriver.pCreateInsertValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, true, ref dtPocData, sLogStamp, bOnlyFamilies, false, false);
                                    if (sMsg != "")
                                        throw new Exception(sMsg);

                                    sInsertDeleteValues = sInsertDeleteSql;
                                    cDriver.pCreateInsertDeleteValuesToPDASB(dvFields, sTableID, values, dtDataTable, ref sMsg, ref sInsertDeleteValues);

                                    if (sInsertValues != "")
                                    {
                                        sBDelSql.AppendLine(sInsertDeleteValues);
                                        sBInsSql.AppendLine(sInsertSql + "(" + sInsertValues + ")");
                                    }

                                    iMaxPocket++;
                                    #region Limitador de Registos no SQL

                                    if (iMaxPocket == 999)
                                    {
                                        if (!bDelete)
                                            if (sBDelSql.Length > 0)
                                            {
                                                cDatabase.BO_RunQryNoResult(sBDelSql.ToString(), out sMsg);
                                                if (sMsg != "")
                                                    throw new Exception(sMsg);

                                                sBDelSql = new StringBuilder();
                                            }

                                        if (sBInsSql.Length > 0)
                                        {
                                            cDatabase.BO_RunQryNoResult(sBInsSql.ToString(), out sMsg);
                                            if (sMsg != "")
                                                throw new Exception(sMsg);

                                            iMaxPocket = 1;
                                            sBInsSql = new StringBuilder();
                                        }
                                    } //END IF iMaxPocket
                                    #endregion
                                } //END While

                                #endregion
                                break;
                        }
                    }

                    // Readers are closed before the final batches run. Under CFGToPDAConType "1"
                    // the ODBC reader of the connection is closed. Otherwise BackType "2" selects
                    // the ODBC reader and any other BackType the OleDb one.
                    if (cDatabase.pGetParValue("CFGToPDAConType") == "1")
                    {
                        //SQLiteEx (Apenas limpa os Sqldata Reader) Driver Nativo do .NET com Extensão de Criptografia
                        switch (iConnection)
                        {
                            case 1:
                                drODBCCash.Close();
                                drODBCCash.Dispose();
                                break;
                            case 2:
                                drODBC.Close();
                                drODBC.Dispose();
                                break;
                            case 3:
                                drODBCAlternate.Close();
                                drODBCAlternate.Dispose();
                                break;
                        }

                    }
                    else
                    {
                        switch (iConnection)
                        {
                            case 1:
                                if (cDatabase.BackType == "2")
                                {
                                    drODBCCash.Close();
                                    drODBCCash.Dispose();
                                }
                                else
                                {
                                    drOLDBCash.Close();
                                    drOLDBCash.Dispose();
                                }
                                break;
                            case 2:
                                if (cDatabase.BackType == "2")
                                {
                                    drODBC.Close();
                                    drODBC.Dispose();
                                }
                                else
                                {
                                    drOLDB.Close();
                                    drOLDB.Dispose();
                                }
                                break;
                            case 3:
                                if (cDatabase.BackType == "2")
                                {
                                    drODBCAlternate.Close();
                                    drODBCAlternate.Dispose();
                                }
                                else
                                {
                                    drOLDBAlternate.Close();
                                    drOLDBAlternate.Dispose();
                                }
                                break;
                        }

                    }

                    // The loaded table's rows and columns are cleared and the reference dropped
                    // before the remaining batches run.
                    dtDataTable.Rows.Clear();
                    dtDataTable.Columns.Clear();
                    dtDataTable = null;

                    // Runs the rows collected since the last batch. For example, 2500 rows that
                    // all produce inserts run as batches after rows 998 and 1996, and the
                    // remaining 504 rows run here.
                    if (!bDelete)
                        if (sBDelSql.Length > 0)
                        {
                            cDatabase.BO_RunQryNoResult(sBDelSql.ToString(), out sMsg);
                            if (sMsg != "")
                                throw new Exception(sMsg);
                        }

                    if (sBInsSql.Length > 0)
                    {
                        cDatabase.BO_RunQryNoResult(sBInsSql.ToString(), out sMsg);
                        if (sMsg != "")
                            throw new Exception(sMsg);
                    }

                    // The pass count goes into pCheckKeywords on the next pass, so pass 1 sees 1,
                    // pass 2 sees 2, and so on.
                    iCountRecs = iCountRecs + 1;
                } //END foreach switch
            }
            catch (Exception ee)
            {
                // All errors end up in sMsg with the export query appended; the caller treats any
                // non-empty sMsg as a failure for this table. A reader left open is closed.
                sMsg = ee.Message + "\r\n" + sSelectSQL;
                foreach (DbDataReader drOpen in new DbDataReader[] { drODBC, drOLDB, drODBCCash, drOLDBCash, drODBCAlternate, drOLDBAlternate })
                    if (drOpen != null)
                        drOpen.Close();
            }
        }

        /*
         * Lê os dados necessários para enviar para o PDA
         * -CONFIGURAÇÕES DA BASE DE DADOS
         * - VERSÃO CONTROLADA (LIDA DA INICIALIZAÇÃO)
         * - TABELAS DO UTILIZADOR (C/ POSSIBILIDADE DE SELEÇÃO)
         * - CONFIGURAÇÕES DO MOBILE
         * */

        private bool pConnectAndLoadConfigurations()
        {
            // Loads everything the export needs, in order: INI, backoffice connection, backoffice
            // and driver configurations, definitions database, MSS version, table and field
            // definitions, salesman data, ERP type, and the table definitions and field maps.
            // Returns false at the first failure. sMsgConnection is shared by ref across the steps
            // and tested after each step that reports through it. BO_IniRead, BO_Connect and
            // Def_Connect return false without logging here.
            String sMsgConnection = "";

            try
            {
                //Ler INI
                if (!cDatabase.BO_IniRead(ref sMsgConnection))
                    return false;

                //Connectar ao BackOffice
                if (!cDatabase.BO_Connect(ref sMsgConnection))
                    return false;

                //Ler configurações do Backoffice
                cDriver.pLoadBOConfigs(ref sMsgConnection);
                // Any thrown error reaches the catch below, which logs it with the "Loading : "
                // prefix and returns false.
                if (sMsgConnection != "")
                    throw new Exception("Erro as configurações do backoffice: " + sMsgConnection) ;

                // Each step is followed by a 150 ms pause; the eleven pauses add about 1.65 s to
                // every start. The language is selected after the backoffice configurations load
                // and before Def_Connect, whose message comes from GetResourceString. A bad
                // language code makes pSelectLanguage throw, and this method then returns false.
                Thread.Sleep(150);

                //Selecionar o idioma 
                pSelectLanguage(cDatabase.Language);

                //Ler configurações da tabela DRIVSERV
                cDatabase.pLoadDriverConfigs(ref sMsgConnection);

                if (sMsgConnection != "")
                    throw new Exception("Erro as configurações do driver: " + sMsgConnection);

                Thread.Sleep(150);


                //Connectar à BD de Definições
                if (!cDatabase.Def_Connect(GetResourceString("ErrMsg_ConnectDefDB")))
                    return false;

                // Def_Database, opened by Def_Connect, is the source for the version, table and
                // field definition loads below.
                Thread.Sleep(150);

                //Carregar informações da versão do MSS5
                cDefinitions.pLoadMSSVersions(cDatabase.Def_Database);

                //Procurar a versão do SW nas versões do MSS
                DataView dvAux = new DataView(cDefinitions.dtMSSVersions, "VSVersion = " + cStrings.sysQuotedStr(sMSSProductVersion), "", DataViewRowState.CurrentRows);
                // When the product version is not among the MSS versions the load fails without a
                // log message.
                if (dvAux.Count == 0)
                    return false;

                // The first matching version row becomes cDatabase.drCurrentVersion, and its Row
                // selects which table and field definitions are loaded.
                cDatabase.drCurrentVersion = dvAux[0];
                Thread.Sleep(150);

                //Carregar as definições das tabelas
                cDefinitions.pLoadVersionTables(cDatabase.Def_Database, cDatabase.drCurrentVersion.Row);
                Thread.Sleep(150);

                //Carregar a definição dos campos
                cDefinitions.pLoadFieldsDefs(cDatabase.Def_Database, cDatabase.drCurrentVersion.Row);
                Thread.Sleep(150);

                //Carregar configurações do utilizador do PDA
                cDriver.pLoadSalesman(ref sMsgConnection);
                // The salesman steps report through sMsgConnection; any text is turned into an
                // exception naming the step.
                if (sMsgConnection != "")
                    throw new Exception("Erro as configurações do utilizador: " + sMsgConnection);

                Thread.Sleep(150);

                //Carregar a lista das tabelas com as suas configurações específicas para o utilizador
                cDriver.pLoadSalesmanSync(out  sMsgConnection);
                if (sMsgConnection != "")
                    throw new Exception("Erro as configurações das sincronizações por utilizador: " + sMsgConnection);
                Thread.Sleep(150);

                //Carregar a lista das tabelas com as suas configurações específicas para o utilizador
                cDriver.pLoadSalesmanTables(ref sMsgConnection);
                if (sMsgConnection != "")
                    throw new Exception("Erro as configurações das tabelas por utilizador: " + sMsgConnection);
                Thread.Sleep(150);

                //Ler o tipo de ERP (MAC, XX, PT, BR, etc .......)
                switch (cDatabase.pGetParValue("CFGERPCode"))
                {
                    // CFGERPCode is mapped to the ERP enum. For example, "6" gives NAV and "3"
                    // gives PRI. A code not listed leaves cDatabase.iERP as it was.
                    case "1":
                        cDatabase.iERP = cDatabase.ERPs.MAC;//"MAC";
                        break;
                    case "6":
                        cDatabase.iERP = cDatabase.ERPs.NAV;//"NAV";
                        break;
                    case "2":
                        cDatabase.iERP = cDatabase.ERPs.PHA;//"PHA";
                        break;
                    case "5":
                        cDatabase.iERP = cDatabase.ERPs.XM4; //"XM4";
                        break;
                    case "8":
                        cDatabase.iERP = cDatabase.ERPs.SAG;//"SAG";
                        break;
                    case "4":
                        cDatabase.iERP = cDatabase.ERPs.MS; //"MS";
                        break;
                    case "7":
                        cDatabase.iERP = cDatabase.ERPs.INF; //"INF";
                        break;
                    case "3":
                        cDatabase.iERP = cDatabase.ERPs.PRI; //"PRI";
                        break;
                    case "9":
                        cDatabase.iERP = cDatabase.ERPs.PER;//"PER";
                        break;
                    case "12":
                        cDatabase.iERP = cDatabase.ERPs.CEGI;//"CEGI";
                        break;
                    case "10":
                        cDatabase.iERP = cDatabase.ERPs.BPI;//"BPI";
                        break;
                    case "11":
                        cDatabase.iERP = cDatabase.ERPs.PHC;//"PHC";
                        break;
                    case "13":
                        cDatabase.iERP = cDatabase.ERPs.CIN;//"CIN";
                        break;
                    case "14":
                        cDatabase.iERP = cDatabase.ERPs.SEN;//"SENIOR";
                        break;
                    case "15":
                        cDatabase.iERP = cDatabase.ERPs.GEN;//"GENERIC";
                        break;
                }

                /*---- Ler a informação sobre as tabelas para produzir os documentos de entrada para o PDA  -----*/
                cDriver.pLoadTableDefs(sMSSProductVersion, cDatabase.iERP, false, true, false);
                // The table definitions and field maps are loaded only after iERP is set, since
                // both calls take it along with the product version.
                Thread.Sleep(150);

                //Correspondências dos campos na BD-PDA
                cDriver.pLoadFieldMaps(sMSSProductVersion, cDatabase.iERP, false, true);
                Thread.Sleep(150);

                // Reached only when every step has passed.
                return true;
            }
            catch (Exception ee)
            {
                // Every thrown error ends here: it is written to the exception log and the load
                // reports failure.
                cDatabase.pWriteException("Loading : " + ee.Message);
                return false;
            }
        }

        /*
         * Fim do Processo (gravação de configurações e saída)
         * */
        private void EndProcess(int iExitCode)
        {          
            
            // Always logs the end message with the date and time, using the run's sLogStamp.
            cDriver.pAddLog(cDatabase.iSyncTerminal, sLogStamp, String.Format(GetResourceString("InfMsg_ToPDAEnd"), DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString()), "", "", cDatabase.LogStatus.info, 0, cDatabase.iLogType, ref sMsg);

            // A nonzero code saves the LASTSYNCR state to the INI and does not touch the sync
            // stamp.
            if (iExitCode > 0)
                //Grava no INI e na BD
                GravaConfiguracoes();

            // Only a code of 0 records sLogStamp as the salesman's last dashboard terminal sync.
            if (iExitCode == 0)
                cDriver.pSetSalesmanLastDashboardTerSync(sLogStamp, ref sMsg);

            // Ends the process, so EndProcess never returns to its caller.
            Environment.Exit(iExitCode);
        }

        /// <summary>
        /// Exits with the current code without writing the end log, saving INI state or stamping
        /// the sync.
        /// </summary>
        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {            
            Environment.Exit(iErrorCode);
        }
        /// <summary>
        /// Writes the five LASTSYNCR values to MSSBO.INI in the folder of the running assembly. A
        /// write error is caught and kept only in a local message, so the caller never sees it.
        /// </summary>
        public static void GravaConfiguracoes()
        {
            String sMsg = "";
            try
            {
                String sFilename = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MSSBO.INI";
                cIniFile.sysIniWriteValue(sFilename, "LASTSYNCR", "STATE", LastSyncr);
                cIniFile.sysIniWriteValue(sFilename, "LASTSYNCR", "ERROR", sMsgError);
                cIniFile.sysIniWriteValue(sFilename, "LASTSYNCR", "QUERYERROR", QueryError);
                cIniFile.sysIniWriteValue(sFilename, "LASTSYNCR", "DELETE", LastDelete);
                cIniFile.sysIniWriteValue(sFilename, "LASTSYNCR", "SELECT", LastSelect);
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                if (sMsg == "")
                    sMsg = "Erro a ler as configurações";
            }

        }

        /*
         * Función que nos retorna uns strings estáticos que se atopan no LanguageResources.x
         * */
        public static string GetResourceString(string sResourceName)
        {
            // FindResource searches the application resources, including merged dictionaries,
            // where later dictionaries take precedence. A missing key throws, and the result is
            // cast to string.
            return (string)Driver_Dashboard.App.Current.FindResource(sResourceName);
        }
        /*
         * Seleciona o Idioma da interface do Driver !!
         * 1 - Portugal
         * 2 - Brasil
         * 3 - Spain
         * 4 - Italy
         * */
        private void pSelectLanguage(String sLanguage)
        {
            #region Comrueba-selecciona el idioma en función del parámetro(Driverserv.r05) "CFGIdioma" o de XXXX.INI
            // Language codes from the configuration are mapped to 1 to 4: "14" to 1, "07" to 2,
            // "03" to 3 and "05" to 4. Any other value is used as it is.
            switch (sLanguage)
            {
                case "14": // o driver manda in "14" repesentado pola posición en DX001.r10 update CPTIDUS por driver
                    sLanguage = "1"; //Portugués
                    break;
                case "07":
                    sLanguage = "2";
                    break;
                case "03":
                    sLanguage = "3";
                    break;
                case "05":
                    sLanguage = "4";
                    break;
            }


            // The merged dictionaries are copied to a list, so the search runs on a fixed list
            // while the live collection is changed below.
            List<ResourceDictionary> mdList = new List<ResourceDictionary>();
            foreach (ResourceDictionary md in Driver_Dashboard.App.Current.Resources.MergedDictionaries)
            {
                mdList.Add(md);
            }

            //Carrega o Idioma pretendido
            String requestedLanguage = String.Format(@"LanguageResources.{0}.xaml", cDriver.aLanguagesPrefixes[int.Parse(sLanguage) - 1]);

            // A dictionary matches when its Source string contains the file name.
            ResourceDictionary langDictionary = mdList.FirstOrDefault(d => d.Source.OriginalString.IndexOf(requestedLanguage) >= 0);
            if (langDictionary == null)
            {
                // Falls back to the file without a language prefix when no dictionary matches the
                // requested language.
                requestedLanguage = @"LanguageResources.xaml";
                langDictionary = mdList.FirstOrDefault(d => d.Source.OriginalString.IndexOf(requestedLanguage) >= 0);
            }
            if (langDictionary != null)
            {
                // Removing the dictionary and adding it again moves it to the end, so its keys win
                // over the same keys in the other merged dictionaries when GetResourceString looks
                // them up.
                Driver_Dashboard.App.Current.Resources.MergedDictionaries.Remove(langDictionary);
                Driver_Dashboard.App.Current.Resources.MergedDictionaries.Add(langDictionary);
            }
            #endregion
        }

    }
}
