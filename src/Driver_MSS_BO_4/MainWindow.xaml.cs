/*
 * Copies per-salesman rows from the ERP database into the backoffice tables BOMSETA, BOMSEST and
 * BOMSOBJ, shown in a WPF window. Window_Loaded reads the command line,
 * pConnectAndLoadConfigurations connects the backoffice, structure and ERP databases and loads
 * their configuration, and Integrar runs the copy. Integrar runs at once with the window hidden
 * when the process starts with AUTO, or each time the Synchronize button is clicked. For each
 * salesman, Integrar reads a select stored in BOERPTableDefs, deletes the rows from the last
 * synchronized month onward and inserts the ERP rows, all inside one transaction, with every value
 * passed through pCheckSpecialCalc to swap bracketed markers for computed text. The static
 * iErrorCode becomes the process exit code, and the static sMsg carries error text between the
 * calls.
 */
namespace Driver_MSS_BO_4
{
    using System;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using MSSDatabase;
    using MSSDefinitions;
    using MSSDriver;
    using MSSDUtils;

    public partial class MainWindow : Window
    {

        /// <summary>
        /// Product version key: pConnectAndLoadConfigurations takes the first row of
        /// cDefinitions.dtMSSVersions whose VSVersion equals it, and loading fails when none
        /// matches.
        /// </summary>
        static string sMSSProductVersion = "MS50";
        static string sP1Param = "";//VENDOR

        //Erro a devolver ao service
        public static int iErrorCode = 0;

        //Indica se tem de correr em auto ou manual
        public static bool bAuto = false;

        ///Log
        private string sLogStamp;

        /// <summary>
        /// Cache for pGetArtDocTipo. It is filled from DefDocs on first use and then kept for the
        /// rest of the process, across every salesman and every synchronization.
        /// </summary>
        private static System.Data.DataTable dtPocData = null;

        /// <summary>
        /// Shared error text. Both callers of Integrar pass this field by ref, so inside Integrar
        /// the parameter sMSG and this field are the same storage, and a check on either name sees
        /// the latest message.
        /// </summary>
        public static string sMsg = "";

        [DllImport("GlobalCriticalSection", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int MyEnterCriticalSection(IntPtr CriticalSectionName);

        [DllImport("GlobalCriticalSection", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int MyLeaveCriticalSection(int CriticalSectionHandle);

        [DllImport("MISDBLoader", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int CheckProduct(IntPtr ProdutCode, int Terminal, IntPtr Path);
        
        public MainWindow()
        {
            InitializeComponent();
        }
        string sCustomization = "";

        /// <summary>
        /// Exits the process with the given code. A positive code (1 after a failed configuration
        /// load, 99 after a failed synchronization) first saves the settings through
        /// cAppUtils.GravaConfiguracoes, while 0 exits without saving.
        /// </summary>
        private void EndProcess(Int32 iExitCode)
        {
            if (iExitCode > 0)
                cAppUtils.GravaConfiguracoes();
            System.Environment.Exit(iExitCode);
        }


        ///Quando a janela carrega
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs once when the window loads: it sets the log options, reads the optional AUTO
            // argument, loads configuration and, in AUTO mode, synchronizes and exits. Any
            // exception escaping these steps stores its message in sMsg and ends the process with
            // code 0.
            try
            {
                cAppUtils.iLogOrder = 0;
                cAppUtils.iLogType = MSSDatabase.cDatabase.LogTypes.General | MSSDatabase.cDatabase.LogTypes.Application | MSSDatabase.cDatabase.LogTypes.Driver;

                //Verifica se vem algum parametro na linha de comando (AUTO)
                String[] sArgv = System.Environment.GetCommandLineArgs();

                // Only the first argument is checked, case-insensitively. AUTO switches to
                // unattended mode, and any other value ends the process with the current
                // iErrorCode, still 0 at this point. With no argument the window stays open for
                // manual use.
                if (sArgv.Length > 1)
                {
                    try
                    {
                        this.sLogStamp = MSSDUtils.cConversions.sysDateToStringStamp(System.DateTime.Now);

                        if (sArgv[1].ToUpper() == "AUTO")
                            bAuto = true;
                        else
                            //Saír
                            EndProcess(iErrorCode);
                    }
                    catch (Exception ex)
                    {
                        cAppUtils.pWriteException(String.Format(cAppUtils.GetResourceString("ErrMsg_WrongStartParam"), ex.Message));
                        System.Environment.Exit(1);
                    }
                }

                // Configuration must load before either mode can synchronize; a failure here exits
                // with code 1.
                if (!pConnectAndLoadConfigurations())
                {
                    iErrorCode = 1;
                    cAppUtils.sMsgError = "Erro ao ler as configurações";
                    //Sair da aplicação com erro
                    EndProcess(iErrorCode);
                }

                // In AUTO mode the exit code is whatever Integrar left in iErrorCode: 0 after
                // success, 99 after a caught failure.
                if (bAuto)
                {
                    ///Esconde a janela, porque não precisa de mostrar nada
                    this.Hide();
                    Integrar(ref sMsg, ref SyncroLB, ref SyncrLB);
                    cAppUtils.sMsgError = "Erro ao integrar: " + sMsg;
                    //Sair da aplicação com erro
                    EndProcess(iErrorCode);
                }
            }
            catch (Exception ex1)
            {
                sMsg = ex1.Message;
                EndProcess(0);
            }
        }

        /// <summary>
        /// Synchronizes every salesman returned by cDriver.pLoadSalesman, with one transaction per
        /// salesman. A failure rolls back only the salesman being processed; earlier salesmen stay
        /// committed and later ones are not attempted. The buttons are disabled while it runs and
        /// re-enabled in finally, and the outcome is shown in synclb and recorded in the cAppUtils
        /// Last* fields.
        /// </summary>
        private void Integrar(ref string sMSG, ref ListBox syncrlb, ref Label synclb)
        {
            syncrlb.Items.Add("Start");

            // Holds the last select, delete or insert sent, so that a failure can report it in
            // cAppUtils.QueryError.
            string sLastSQL = "";
            bool bSyncSuccess = true;

            try
            {
                this.Cursor = System.Windows.Input.Cursors.Wait;
                SynchronizeBtn.IsEnabled = false;
                ExitBtn.IsEnabled = false;

                syncrlb.Items.Clear();
                synclb.Content = "";

                ///Funções necessárias para ambas as tarefas
                syncrlb.Items.Add("Load Salesman"); cDriver.pLoadSalesman(ref sMsg); if (sMsg != "") throw new System.Exception("Erro as configurações do utilizador: " + sMsg);

                // pGetCurrentSalesmanByTerm receives no salesman argument, so each pass sets the
                // global user and salesman first. A current-salesman row is then required, because
                // pCheckALLRecords and pCheckKeywords read it.
                foreach (DataRow drSal in cDriver.dtDrvSalesmans.Rows)
                {
                    cDatabase.sUser = drSal["USRUSR"].ToString();
                    cDatabase.sSalesMan = drSal["USRVND"].ToString();

                    sMsg = ""; cDatabase.drCurrentSalesman = cDriver.pGetCurrentSalesmanByTerm(ref sMsg);

                    if (cDatabase.drCurrentSalesman == null || sMsg != "")
                    {
                        cAppUtils.pWriteException(sMsg);
                        throw new System.Exception(sMsg);
                    }

                    ///Sincronização de vendas
                    string sFldsETA = "ETACLI, ETAANO, ETAMES, ETAART, ETAQTD, ETAVAL, ETAACL, ETAVND";
                    // Delete template for BOMSETA. It builds a date from the year, the month
                    // padded to two digits and day 01, then removes this salesman's rows from the
                    // last synchronized month onward. For example, ETAANO '2024' and ETAMES '3'
                    // give '20240301', which is compared with
                    // '[VENDLASTYEARDASH][VENDLASTMONTHDASH]01'.
                    string sDelETA = "DELETE FROM BOMSETA WHERE ETAVND IN('[VENDID]') AND (CAST(ETAANO + (CASE WHEN LEN(ETAMES) = 1 THEN ('0' + ETAMES) ELSE ETAMES END) + '01' AS datetime) >= '[VENDLASTYEARDASH][VENDLASTMONTHDASH]01')";
                    string sFldsEST = "ESTCLI, ESTANO, ESTMES, ESTVLF, ESTACL, ESTVND";
                    // Same date rule as the BOMSETA delete, applied to BOMSEST.
                    string sDelEST = "DELETE FROM BOMSEST WHERE ESTVND IN('[VENDID]') AND (CAST(ESTANO + (CASE WHEN LEN(ESTMES) = 1 THEN ('0' + ESTMES) ELSE ESTMES END) + '01' AS datetime) >= '[VENDLASTYEARDASH][VENDLASTMONTHDASH]01')";
                    string sFldsOBJ = "OBJDTI, OBJDTF, OBJDSC, OBJVOB, OBJVAT, OBJACL, OBJVND";
                    string sDelOBJ = "DELETE FROM BOMSOBJ WHERE OBJVND IN('[VENDID]')";
                    // The BOMSOBJ delete compares OBJDTI with the first day of the month before
                    // the last synchronized one, wrapping January to December of the previous
                    // year. Year 2024 with month 1 gives '20231201'; year 2024 with month 5 gives
                    // '20240401'. The placeholders are unquoted here, so they must be replaced by
                    // numbers.
                    sDelOBJ = sDelOBJ + " AND CONVERT(datetime, OBJDTI) >= CONVERT(varchar(8), CONVERT(datetime, cast((CASE WHEN [VENDLASTMONTHDASH] = 1 THEN ([VENDLASTYEARDASH]-1) ELSE [VENDLASTYEARDASH] END) as varchar(4)) + ";
                    sDelOBJ = sDelOBJ + " CASE WHEN (CASE WHEN [VENDLASTMONTHDASH]=1 THEN 12 ELSE ([VENDLASTMONTHDASH]-1) END) < 10 THEN ('0' + CAST((CASE WHEN [VENDLASTMONTHDASH]=1 THEN 12 ELSE ([VENDLASTMONTHDASH]-1) END) AS VARCHAR(2))) ";
                    sDelOBJ = sDelOBJ + " WHEN (CASE WHEN [VENDLASTMONTHDASH]=1 THEN 12 ELSE ([VENDLASTMONTHDASH]-1) END) >= 10 THEN (CAST((CASE WHEN [VENDLASTMONTHDASH]=1 THEN 12 ELSE ([VENDLASTMONTHDASH]-1) END) AS VARCHAR(2))) END + '01'),112) ";

                    // These builders live in cAppUtils and are shared, so they are cleared for
                    // each salesman before the stored selects are appended again.
                    cAppUtils.sMSETA.Clear();
                    cAppUtils.sMSEST.Clear();
                    cAppUtils.sMSOBJ.Clear();

                    // Reads the select text for the table from BOERPTableDefs, filtered on version
                    // MS50, the configured ERP code and TDNSQL 99. Only the first row is used, and
                    // when there is none the builder stays empty.
                    System.Data.DataTable dtQry = MSSDatabase.cDatabase.BO_RunQryWithResult("SELECT TDSQLText FROM BOERPTableDefs WHERE TDVersion = 'MS50' AND TDTableID = 'ETA' AND TDERP = " + MSSDatabase.cDatabase.pGetParValue("CFGERPCode") + " AND TDNSQL = 99", out sMsg);
                    if (sMsg != "") throw new Exception(sMsg);
                    if (dtQry != null && dtQry.Rows.Count > 0)
                    {
                        cAppUtils.sMSETA.AppendLine(dtQry.Rows[0][0].ToString());
                    }

                    dtQry = MSSDatabase.cDatabase.BO_RunQryWithResult("SELECT TDSQLText FROM BOERPTableDefs WHERE TDVersion = 'MS50' AND TDTableID = 'EST' AND TDERP = " + MSSDatabase.cDatabase.pGetParValue("CFGERPCode") + " AND TDNSQL = 99", out sMsg);
                    if (sMsg != "") throw new Exception(sMsg);
                    if (dtQry != null && dtQry.Rows.Count > 0)
                    {
                        cAppUtils.sMSEST.AppendLine(dtQry.Rows[0][0].ToString());
                    }

                    dtQry = MSSDatabase.cDatabase.BO_RunQryWithResult("SELECT TDSQLText FROM BOERPTableDefs WHERE TDVersion = 'MS50' AND TDTableID = 'OBJ' AND TDERP = " + MSSDatabase.cDatabase.pGetParValue("CFGERPCode") + " AND TDNSQL = 99", out sMsg);
                    if (sMsg != "") throw new Exception(sMsg);

                    if (dtQry != null && dtQry.Rows.Count > 0)
                    {
                        cAppUtils.sMSOBJ.AppendLine(dtQry.Rows[0][0].ToString());
                    }

                    string sMSETA = "";
                    string sMSEST = "";
                    string sMSOBJ = "";
                    string sValues = "";

                    // The deletes and inserts of all three tables for this salesman run inside
                    // this transaction, which is committed after BOMSOBJ.
                    MSSDatabase.cDatabase.BO_BeginTransaction(ref sMSG);
                    if (sMsg != "") throw new Exception(sMsg);
                    // This same stamp is passed to pSetSalesmanLastDashboardSync after the commit.
                    this.sLogStamp = MSSDUtils.cConversions.sysDateToStringStamp(System.DateTime.Now);
                    syncrlb.Items.Add("Synchronize MSETA");

                    // Acute accents in the stored text are turned into apostrophes.
                    // pCheckALLRecords then resolves the date placeholders before pCheckKeywords
                    // handles the remaining keywords for BOMSETA.
                    string sSelect = pCheckALLRecords(cAppUtils.sMSETA.ToString().Replace("´", "'"));
                    sSelect = cDriver.pCheckKeywords(cDatabase.drCurrentSalesman, sSelect, "BOMSETA", 1);

                    if (sSelect != "")
                    {
                        cAppUtils.LastSelect = sSelect; sLastSQL = sSelect;
                        DataTable dtRes = MSSDatabase.cDatabase.ERP_LoadInfo(sSelect, ref sMSG);
                        if (sMSG != "") throw new System.Exception(sMSG);

                        // The old rows are deleted whenever the ERP returned a table, even an
                        // empty one, and only then are the new rows inserted.
                        if (dtRes != null)
                        {
                            sDelETA = pCheckALLRecords(sDelETA);
                            sDelETA = cDriver.pCheckKeywords(cDatabase.drCurrentSalesman, sDelETA, "BOMSETA", 1);
                            cAppUtils.LastDelete = sDelETA; sLastSQL = sDelETA;
                            MSSDatabase.cDatabase.BO_RunQryNoResult(sDelETA, out sMSG);
                            if (sMSG != "") throw new System.Exception(sMSG);

                            string sTemp = "";
                            // Each ERP row maps to ETACLI, ETAANO, ETAMES and ETAART as quoted
                            // text with apostrophes doubled, and to ETAQTD and ETAVAL as unquoted
                            // numbers from cConversions.sysStringToDecimalAsString. ETAACL gets an
                            // empty string and ETAVND the last used column. Every value first
                            // passes through pCheckSpecialCalc.
                            foreach (DataRow dr in dtRes.Rows)
                            {
                                sTemp = dr[0].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues = "'" + sTemp.Replace("'", "''") + "'";
                                sTemp = dr[1].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues += ",'" + sTemp.Replace("'", "''") + "'";
                                sTemp = dr[2].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues += ",'" + sTemp.Replace("'", "''") + "'";
                                sTemp = dr[3].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues += ",'" + sTemp.Replace("'", "''") + "'";
                                sTemp = dr[4].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues += "," + cConversions.sysStringToDecimalAsString(sTemp, false, 0);
                                sTemp = dr[5].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues += "," + cConversions.sysStringToDecimalAsString(sTemp, false, 0);
                                sValues += ",";

                                // With more than seven columns, the salesman comes from column 7
                                // and column 6 is skipped; with exactly seven, it comes from
                                // column 6.
                                if (dr.ItemArray.Count() > 7) sTemp = dr[7].ToString();
                                else sTemp = dr[6].ToString();
                                pCheckSpecialCalc(ref sTemp, true); sValues += "'','" + sTemp.Replace("'", "''") + "'";

                                if (sValues != "")
                                {
                                    // The field list is passed through pCheckKeywords before each
                                    // insert.
                                    sFldsETA = cDriver.pCheckKeywords(cDatabase.drCurrentSalesman, sFldsETA, "BOMSETA", 1);
                                    sMSETA = "INSERT INTO BOMSETA (" + sFldsETA + ") VALUES(" + sValues + ")";
                                    sLastSQL = sMSETA;
                                    MSSDatabase.cDatabase.BO_RunQryNoResult(sMSETA, out sMSG);
                                    if (sMSG != "") throw new System.Exception(sMSG);
                                }
                            }
                        }
                    }

                    syncrlb.Items.Add("Synchronize MSEST");

                    string sSelectEST = pCheckALLRecords(cAppUtils.sMSEST.ToString().Replace("´", "'"));
                    sSelectEST = cDriver.pCheckKeywords(cDatabase.drCurrentSalesman, sSelectEST, "BOMSEST", 1);

                    if (sSelectEST != "")
                    {
                        cAppUtils.LastSelect = sSelectEST; sLastSQL = sSelectEST;
                        DataTable dtRes = MSSDatabase.cDatabase.ERP_LoadInfo(sSelectEST, ref sMSG);
                        if (sMSG != "") throw new System.Exception(sMSG);

                        if (dtRes != null)
                        {
                            sDelEST = pCheckALLRecords(sDelEST);
                            sDelEST = cDriver.pCheckKeywords(cDatabase.drCurrentSalesman, sDelEST, "BOMSEST", 1);
                            cAppUtils.LastDelete = sDelEST; sLastSQL = sDelEST;
                            MSSDatabase.cDatabase.BO_RunQryNoResult(sDelEST, out sMSG);
                            if (sMSG != "") throw new System.Exception(sMSG);

                            string sTemp = "";
                            // Column map for BOMSEST: ESTCLI, ESTANO and ESTMES as quoted text,
                            // ESTVLF as a number, and ESTACL empty. ESTVND comes from column 5
                            // when the row has more than five columns, otherwise from column 4.
                            foreach (DataRow dr in dtRes.Rows)
                            {
                                sTemp = dr[0].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues = "'" + sTemp.Replace("'", "''") + "'";
                                sTemp = dr[1].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues += ",'" + sTemp.Replace("'", "''") + "'";
                                sTemp = dr[2].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues += ",'" + sTemp.Replace("'", "''") + "'";
                                sTemp = dr[3].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues += "," + cConversions.sysStringToDecimalAsString(sTemp, false, 0);
                                sValues += ",";

                                if (dr.ItemArray.Count() > 5) sTemp = dr[5].ToString();
                                else sTemp = dr[4].ToString();
                                pCheckSpecialCalc(ref sTemp, true); sValues += "'','" + sTemp.Replace("'", "''") + "'";

                                if (sValues != "")
                                {
                                    sMSEST = "INSERT INTO BOMSEST (" + sFldsEST + ") VALUES(" + sValues + ")";
                                    // Here pCheckKeywords runs over the whole insert statement,
                                    // not just the field list.
                                    sMSEST = cDriver.pCheckKeywords(cDatabase.drCurrentSalesman, sMSEST, "BOMSEST", 1);
                                    sLastSQL = sMSEST;
                                    MSSDatabase.cDatabase.BO_RunQryNoResult(sMSEST, out sMSG);
                                    if (sMSG != "") throw new System.Exception(sMSG);
                                }
                            }
                        }
                    }

                    syncrlb.Items.Add("Synchronize MSOBJ");

                    string sSelectOBJ = pCheckALLRecords(cAppUtils.sMSOBJ.ToString().Replace("´", "'"));
                    sSelectOBJ = cDriver.pCheckKeywords(cDatabase.drCurrentSalesman, sSelectOBJ, "BOMSOBJ", 1);

                    if (sSelectOBJ != "")
                    {
                        cAppUtils.LastSelect = sSelectOBJ; sLastSQL = sSelectOBJ;
                        DataTable dtRes = MSSDatabase.cDatabase.ERP_LoadInfo(sSelectOBJ, ref sMSG);
                        if (sMSG != "") throw new System.Exception(sMSG);

                        // Unlike BOMSETA and BOMSEST, the BOMSOBJ delete runs only when the ERP
                        // returned at least one row, so an empty result keeps the existing rows.
                        if (dtRes != null && dtRes.Rows.Count > 0)
                        {
                            sDelOBJ = pCheckALLRecords(sDelOBJ);
                            sDelOBJ = cDriver.pCheckKeywords(cDatabase.drCurrentSalesman, sDelOBJ, "BOMSOBJ", 1);
                            cAppUtils.LastDelete = sDelOBJ; sLastSQL = sDelOBJ;
                            MSSDatabase.cDatabase.BO_RunQryNoResult(sDelOBJ, out sMSG);
                            if (sMSG != "") throw new System.Exception(sMSG);

                            string sTemp = "";
                            // Column map for BOMSOBJ: OBJDTI, OBJDTF and OBJDSC as quoted text,
                            // OBJVOB and OBJVAT as numbers, and OBJACL empty. OBJVND comes from
                            // column 6 when the row has more than six columns, otherwise from
                            // column 5.
                            foreach (DataRow dr in dtRes.Rows)
                            {
                                sDelOBJ = "DELETE BOMSOBJ WHERE ";

                                sTemp = dr[0].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues = "'" + sTemp.Replace("'", "''") + "'";
                                sDelOBJ = sDelOBJ + "OBJDTI = '" + sTemp.Replace("'", "''") + "' ";
                                sTemp = dr[1].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues += ",'" + sTemp.Replace("'", "''") + "'";
                                sDelOBJ = sDelOBJ + "AND OBJDTF = '" + sTemp.Replace("'", "''") + "' ";
                                sTemp = dr[2].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues += ",'" + sTemp.Replace("'", "''") + "'";
                                sTemp = dr[3].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues += "," + cConversions.sysStringToDecimalAsString(sTemp, false, 0);
                                sTemp = dr[4].ToString(); pCheckSpecialCalc(ref sTemp, true); sValues += "," + cConversions.sysStringToDecimalAsString(sTemp, false, 0);
                                sValues += ",";

                                if (dr.ItemArray.Count() > 6) sTemp = dr[6].ToString();
                                else sTemp = dr[5].ToString();
                                pCheckSpecialCalc(ref sTemp, true); sValues += "'','" + sTemp.Replace("'", "''") + "'";

                                if (sValues != "")
                                {
                                    sFldsOBJ = cDriver.pCheckKeywords(cDatabase.drCurrentSalesman, sFldsOBJ, "BOMSOBJ", 1);
                                    sMSOBJ = "INSERT INTO BOMSOBJ (" + sFldsOBJ + ") VALUES(" + sValues + ")";
                                    sLastSQL = sMSOBJ;
                                    MSSDatabase.cDatabase.BO_RunQryNoResult(sMSOBJ, out sMSG);
                                    if (sMSG != "") throw new System.Exception(sMSG);
                                }
                            }
                        }
                    }

                    // Commits this salesman's work. Only after the commit is the salesman's last
                    // dashboard synchronization updated with sLogStamp.
                    MSSDatabase.cDatabase.BO_Commit(ref sMSG);
                    if (sMsg != "") throw new Exception(sMsg);

                    syncrlb.Items.Add("Refresh date of last year/month synchronized");
                    MSSDriver.cDriver.pSetSalesmanLastDashboardSync(sLogStamp, ref sMSG);
                    if (sMsg != "") throw new Exception(sMsg);
                }
            }
            catch (Exception ex1)
            {
                // Any failure ends the whole loop. The message goes to the list and to
                // cAppUtils.sMsgError, an empty message is replaced by a fixed text, and the open
                // transaction is rolled back.
                bSyncSuccess = false;

                sMSG = ex1.Message;
                if (sMSG == "") sMSG = "ERROR TO SYNCHRONIZED " + sMSG;

                syncrlb.Items.Add(sMsg);
                cAppUtils.sMsgError = sMSG;

                string sMSGRB = "";
                // The rollback writes into its own variable, so a rollback error cannot replace
                // the message being reported.
                MSSDatabase.cDatabase.BO_Rollback(ref sMSGRB);

                // 99 marks a synchronization failure; in AUTO mode it becomes the exit code.
                iErrorCode = 99;
            }
            finally
            {
                // On success the stored diagnostics are cleared. On failure the message and the
                // last SQL sent are kept for inspection.
                if (bSyncSuccess)
                {
                    synclb.Content = "Synchronization completed successfully";
                    synclb.Foreground = System.Windows.Media.Brushes.Green;
                    cAppUtils.LastSyncr = "successfully";
                    cAppUtils.LastError = "";
                    cAppUtils.LastDelete = "";
                    cAppUtils.LastSelect = "";
                    cAppUtils.QueryError = "";
                }
                else
                {
                    synclb.Content = "Synchronization completed unsuccessfully";
                    synclb.Foreground = System.Windows.Media.Brushes.Red;
                    cAppUtils.LastSyncr = "unsuccessfully";
                    cAppUtils.LastError = sMsg;
                    cAppUtils.QueryError = sLastSQL;
                }

                SynchronizeBtn.IsEnabled = true;
                ExitBtn.IsEnabled = true;
                this.Cursor = null;
            }
        }

        /// <summary>
        /// Connects and loads everything Integrar needs, in a fixed order: INI settings, backoffice
        /// connection, backoffice and driver configurations, then salesmen with their
        /// synchronizations and tables. After that come the structure database, the MS50 version
        /// with its tables and field definitions, and finally the ERP connection. It returns false
        /// without logging when the INI read fails or no version matches. An exception is logged,
        /// sets cDatabase.iErrorCode to 1 and returns false.
        /// </summary>
        private bool pConnectAndLoadConfigurations()
        {
            string sMsgCfg = "";

            try
            {
                if (!MSSDatabase.cDatabase.BO_IniRead(ref sMsgCfg))
                    return false;

                if (!cDatabase.BO_Connect(ref sMsgCfg))
                    throw new System.Exception("Erro a ligar à base de dados do backoffice");

                cDriver.pLoadBOConfigs(ref sMsgCfg); if (sMsgCfg != "") throw new System.Exception("Erro as configurações do backoffice: " + sMsgCfg);
                System.Threading.Thread.Sleep(150);

                cDatabase.pLoadDriverConfigs(ref sMsgCfg); if (sMsgCfg != "") throw new System.Exception("Erro as configurações do driver: " + sMsgCfg);
                System.Threading.Thread.Sleep(150);

                // For ERP code 9, the ERP version is forced to 1 unless it is already 1 or 2.
                if (cDatabase.pGetParValue("CFGERPCode") == "9")
                {
                    if (cDatabase.pGetParValue("CFGERPVersion") != "1" && cDatabase.pGetParValue("CFGERPVersion") != "2")
                        cDatabase.pSetParValue("CFGERPVersion", "1");
                }

                cDriver.pLoadSalesman(ref sMsgCfg); if (sMsgCfg != "") throw new System.Exception("Erro as configurações do utilizador: " + sMsgCfg);
                System.Threading.Thread.Sleep(150);
                

                cDriver.pLoadSalesmanSync(out sMsg); if (sMsg != "") throw new System.Exception("Erro as configurações das sincronizações por utilizador: " + sMsg);
                System.Threading.Thread.Sleep(150);

                cDriver.pLoadSalesmanTables(ref sMsg); if (sMsg != "") throw new System.Exception("Erro as configurações das tabelas por utilizador: " + sMsg);
                System.Threading.Thread.Sleep(150);

                if (!MSSDatabase.cDatabase.Def_Connect("Erro a ligar à base de dados de estrutura do MSS"))
                    throw new System.Exception("Erro a ligar à base de dados de configurações de campos");

                System.Threading.Thread.Sleep(150);

                cDefinitions.pLoadMSSVersions(MSSDatabase.cDatabase.Def_Database);
                System.Threading.Thread.Sleep(150);

                //Busca a versão de acordo com a versão do produto
                System.Data.DataView dvVersions = new System.Data.DataView(cDefinitions.dtMSSVersions, "VSVersion = " + cStrings.sysQuotedStr(sMSSProductVersion), "", System.Data.DataViewRowState.CurrentRows);

                if (dvVersions.Count == 0)
                    return false;

                // The first matching version row becomes the current version used by the two
                // definition loads below.
                cDatabase.drCurrentVersion = dvVersions[0];
                System.Threading.Thread.Sleep(150);

                //Carrega informações sobre as definicoes;
                cDefinitions.pLoadVersionTables(MSSDatabase.cDatabase.Def_Database, cDatabase.drCurrentVersion.Row);
                System.Threading.Thread.Sleep(150);

                //Carrega informações sobre as definicoes de campos;
                cDefinitions.pLoadFieldsDefs(MSSDatabase.cDatabase.Def_Database, cDatabase.drCurrentVersion.Row);

                //Corro esta função novamente, para o caso do er conectado a um ERP multi, e assim for necessária a ultima configuração
                cDatabase.ERP_Connect(ref sMsg);
                if (sMsg != "") throw new Exception(sMsg);

                return true;
            }
            catch (Exception excep)
            {
                MSSDatabase.cDatabase.pWriteException("Loading : " + excep.Message);
                cDatabase.iErrorCode = 1;
                return false;
            }
        }

        /// <summary>
        /// Replaces bracketed markers in one field value with computed text; when bSpecialCalc is
        /// false the value is left unchanged. Each test looks at the original value and each match
        /// assigns sLine again, so when several markers appear the last matching one wins. EXTSTR
        /// replaces only its own bracket, while the other markers replace the whole value.
        /// </summary>
        private static void pCheckSpecialCalc(ref string sLine, bool bSpecialCalc)
        {
            string sTemp = sLine;

            if (bSpecialCalc)
            {
                // The bracket runs from '[EXTSTR:' to the first ']' after it. Substring(8, Length
                // - 9) drops the eight-character prefix and the closing bracket, leaving the
                // arguments for pCheckSpecialCalc_ExtractString.
                if (sTemp.IndexOf("[EXTSTR:") >= 0)
                {
                    string sReplace;
                    string sBetween = sTemp.Substring(sTemp.IndexOf("[EXTSTR:"));
                    sBetween = sBetween.Substring(0, sBetween.IndexOf("]") + 1);

                    sReplace = pCheckSpecialCalc_ExtractString(sBetween.Substring(8, sBetween.Length - 9));

                    sLine = sTemp.Replace(sBetween, sReplace);
                }

                // The three document-code markers are resolved only when the ERP code is 1;
                // otherwise the value is kept as it is.
                if (sTemp.IndexOf("[GETDPNTPD:") >= 0)
                    if (cDatabase.pGetParValue("CFGERPCode") == "1")
                        sLine = pCheckSpecialCalc_GetDpnDoc(sTemp, "TPD");

                if (sTemp.IndexOf("[GETDPNSER:") >= 0)
                    if (cDatabase.pGetParValue("CFGERPCode") == "1")
                        sLine = pCheckSpecialCalc_GetDpnDoc(sTemp, "SER");

                if (sTemp.IndexOf("[GETDOCSTR:") >= 0)
                    if (cDatabase.pGetParValue("CFGERPCode") == "1")
                        sLine = pCheckSpecialCalc_GetDocStr(sTemp);

                // Expects month-year after the marker. '[FIRSTDAYOFMONTH:3-2024]' becomes
                // '3-2024', and then the year 2024, the month padded to 03 and day 01 give
                // '20240301'.
                if (sTemp.IndexOf("[FIRSTDAYOFMONTH:") >= 0)
                {
                    sTemp = sTemp.Replace("[FIRSTDAYOFMONTH:", "");
                    sTemp = sTemp.Replace("]", "");

                    sLine = cStrings.sysExtractString(sTemp, 2, "-") + cConversions.sysStringToInt(cStrings.sysExtractString(sTemp, 1, "-")).ToString("D2") + "01";
                }

                // The text cut by cStrings.sysMiddle from position 5 is handed to
                // pCheckSpecialCalc_CalcDesc as the discount chain.
                if (sTemp.IndexOf("[CD:") >= 0)
                {
                    sTemp = cStrings.sysMiddle(sTemp, 5, sTemp.Length - 5);
                    sLine = pCheckSpecialCalc_CalcDesc(sTemp);
                }

                // Uses the same month-year form. '[LASTDAYOFMONTH:2-2024]' gives month 2 and year
                // 2024; a year divisible by 4 gets day 29, so the result is '20240229'. A month
                // outside 1 to 12 leaves the day empty.
                if (sTemp.IndexOf("[LASTDAYOFMONTH:") >= 0)
                {
                    sTemp = sTemp.Replace("[LASTDAYOFMONTH:", "");
                    sTemp = sTemp.Replace("]", "");

                    int iMonth = cConversions.sysStringToInt(cStrings.sysExtractString(sTemp, 1, "-"));
                    int iYear = cConversions.sysStringToInt(cStrings.sysExtractString(sTemp, 2, "-"));
                    string sDay = "";

                    switch (iMonth)
                    {
                        case 1:
                        case 3:
                        case 5:
                        case 7:
                        case 8:
                        case 10:
                        case 12:
                            sDay = "31";
                            break;
                        case 2:
                            if ((iYear % 4) == 0)
                                sDay = "29";
                            else
                                sDay = "28";
                            break;
                        case 4:
                        case 6:
                        case 9:
                        case 11:
                            sDay = "30";
                            break;
                    }

                    sLine = iYear.ToString() + iMonth.ToString("D2") + sDay;
                }
            }
        }

        /// <summary>
        /// True when the SQL contains any marker prefix. '[GETDPN' covers both document-code forms,
        /// and 'DAYOFMONTH:' covers both the first-day and last-day forms.
        /// </summary>
        private static Boolean pCheckSpecialCalcInSQL(string sSQL)
        {
            return (sSQL.IndexOf("[EXTSTR:") >= 0 || sSQL.IndexOf("[GETDPN") >= 0 || sSQL.IndexOf("[GETDOCSTR:") >= 0 || sSQL.IndexOf("DAYOFMONTH:") >= 0) || (sSQL.IndexOf("[CD:") >= 0);
        }

        /// <summary>
        /// Combines '+'-separated percentage discounts into one equivalent discount, after turning
        /// commas into dots. For '10+5': 1 × 90/100 = 0.9, then 0.9 × 95/100 = 0.855, and 100 −
        /// 85.5 = 14.5, rounded to two decimals.
        /// </summary>
        private static string pCheckSpecialCalc_CalcDesc(string sValue)
        {
            int iCount = cStrings.sysStringCount(sValue, "+") + 1;

            string sDesc = sValue.Replace(",", ".");

            double dDescont = 1;
            for (int iDesc = 1; iDesc <= iCount; iDesc++)
                dDescont = dDescont * (100 - cConversions.sysStringToDouble(cStrings.sysExtractString(sDesc, iDesc, "+"))) / 100;

            dDescont = 100 - (dDescont * 100);

            return Math.Round(dDescont, 2).ToString();
        }

        /// <summary>
        /// Applies when the salesman is set to all records, or when the last synchronized year and
        /// month are still 1900 and 1. In that case the date placeholders become 1900 and 01, so
        /// the date filters cover every row. Otherwise the placeholders are left for the later
        /// pCheckKeywords call.
        /// </summary>
        private static string pCheckALLRecords(string sValue)
        {
            //Caso a última sincronização seja com a opção ver todos, não deve ser utilizada a data de sincronização
            string sRet = sValue;
            if (MSSDatabase.cDatabase.drCurrentSalesman["USRAllRecords"].ToString() == "1" ||
                    (MSSDatabase.cDatabase.drCurrentSalesman["USRLastSyncYearDash"].ToString() == "1900" && MSSDatabase.cDatabase.drCurrentSalesman["USRLastSyncMonthDash"].ToString() == "1"))
            {
                sRet = sRet.Replace("[VENDLASTYEARDASH]", "1900");
                sRet = sRet.Replace("[VENDLASTMONTHDASH]", "01");
            }

            return sRet;
        }

        /// <summary>
        /// The arguments are three ';'-separated parts: the source text, the position wanted and
        /// the separator, where 'TAB' means a tab. If the source has fewer elements than the
        /// position, for example 'A|B' with position 3, the result is empty.
        /// </summary>
        private static string pCheckSpecialCalc_ExtractString(string sValue)
        {
            string sDelimiter = cStrings.sysExtractString(sValue, 1, ";");
            int iOrderElem = cConversions.sysStringToInt(cStrings.sysExtractString(sValue, 2, ";"));

            string sCharDelimiter;
            sCharDelimiter = cStrings.sysExtractString(sValue, 3, ";");
            if (sCharDelimiter == "TAB")
                sCharDelimiter = "\t";


            if (cStrings.sysStringCount(sDelimiter, sCharDelimiter) + 1 < iOrderElem)
                return "";
            else
                return cStrings.sysExtractString(sDelimiter, iOrderElem, sCharDelimiter);
        }

        /// <summary>
        /// Maps the numeric document type after the ':' to a code. For TPD, values above 2048 give
        /// 'B' plus the excess (2050 gives 'B002'); other values give 'A' plus the value minus 1024
        /// (1030 gives 'A006'). For SER, values above 2048 give the same 'B' code. Other SER values
        /// look up the family in pGetArtDocTipo and give 'V' plus its distance from 4096 (family
        /// 4100 gives 'V004'), or empty when no family is found. Any other field gives empty.
        /// </summary>
        private static string pCheckSpecialCalc_GetDpnDoc(string sDocTipo, string sField)
        {
            int iDocTipo = cConversions.sysStringToInt(cStrings.sysExtractString(sDocTipo, 2, ":").Replace("]", ""));

            if (sField == "TPD")
                if (iDocTipo > 2048)
                    return "B" + (iDocTipo - 2048).ToString("D3");
                else
                    return "A" + (iDocTipo - 1024).ToString("D3");
            else if (sField == "SER")
            {
                if (iDocTipo > 2048)
                    return "B" + (iDocTipo - 2048).ToString("D3");
                else
                {
                    int iTipoArtigo = pGetArtDocTipo(iDocTipo);

                    if (iTipoArtigo != 0)
                        return "V" + Math.Abs(iTipoArtigo - 4096).ToString("D3");
                    else
                        return "";
                }
            }

            return "";
        }

        /// <summary>
        /// Maps a document type to a letter and a three-digit offset by range: 1–999 to 'E',
        /// 2049–3047 to 'S' minus 2048, 4097–5095 to 'V' minus 4096, 8193–9191 to 'F' minus 8192,
        /// and 10241–11239 to 'C' minus 10240. For example, 4100 gives 'V004'; values outside these
        /// ranges give empty.
        /// </summary>
        private static string pCheckSpecialCalc_GetDocStr(string sDocTipo)
        {
            int iDocTipo = cConversions.sysStringToInt(cStrings.sysExtractString(sDocTipo, 2, ":").Replace("]", ""));

            if (iDocTipo >= 1 && iDocTipo <= 999)
                return "E" + iDocTipo.ToString("D3");///compras
            else if (iDocTipo >= 2049 && iDocTipo <= 3047)
                return "S" + (iDocTipo - 2048).ToString("D3");///serviços
            else if (iDocTipo >= 4097 && iDocTipo <= 5095)
                return "V" + (iDocTipo - 4096).ToString("D3");///vendas
            else if (iDocTipo >= 8193 && iDocTipo <= 9191)
                return "F" + (iDocTipo - 8192).ToString("D3");///faturação
            else if (iDocTipo >= 10241 && iDocTipo <= 11239)
                return "C" + (iDocTipo - 10240).ToString("D3");///contabilidade

            return "";///Se não houver a documentação não gera SQL porque acaba por ser "outros"
        }

        /// <summary>
        /// Returns the Familia of the first DefDocs row with code 200 whose PocDocCC equals the
        /// document type. It returns 0 when there is no match or the value does not parse as an
        /// integer.
        /// </summary>
        private static int pGetArtDocTipo(int nDocTipo)
        {
            int iRes = 0;
            string sMsg = "";

            if (dtPocData == null)
            {
                string sSql = "Select PocDocCC, ISNULL(Familia, 0) As Familia From DefDocs Where Codigo = 200";
                dtPocData = MSSDatabase.cDatabase.ERP_LoadInfo(sSql, ref sMsg, "");
                if (sMsg != "") throw new Exception(sMsg);
            }

            DataRow[] drDocs = dtPocData.Select("PocDocCC = " + nDocTipo);

            if (drDocs.Length > 0)
                int.TryParse(drDocs[0]["Familia"].ToString(), out iRes);

            return iRes;
        }

        /// <summary>
        /// Exits with the current iErrorCode, so a manual run whose last synchronization failed
        /// exits with 99.
        /// </summary>
        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Environment.Exit(iErrorCode);
        }

        /// <summary>
        /// Shows the current salesman's last synchronized month and year; for example, month 3 and
        /// year 2024 give 'Last Synchronization 3/2024'. cDatabase.drCurrentSalesman must already
        /// be set.
        /// </summary>
        private void LastSynchronization()
        {
            string sDrLastSyncYearDash = MSSDatabase.cDatabase.drCurrentSalesman["USRLastSyncYearDash"].ToString();
            string sDrLastSyncMonthDash = MSSDatabase.cDatabase.drCurrentSalesman["USRLastSyncMonthDash"].ToString();

            SyncrLB.Content = "Last Synchronization " + sDrLastSyncMonthDash + "/" + sDrLastSyncYearDash;
        }

        /// <summary>
        /// Manual synchronization. Integrar catches its own failures, so the inner catch sees only
        /// what escapes it, and the outer catch ends the process only in AUTO mode.
        /// </summary>
        private void SynchronizeBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SyncroLB.Items.Add("Start");

                try
                {
                    Integrar(ref sMsg, ref SyncroLB, ref SyncrLB);
                }
                catch (Exception ex1)
                {
                    SyncroLB.Items.Add(ex1.Message);
                }
            }
            catch
            {
                if (bAuto)
                    EndProcess(iErrorCode);
            }
        }

    }
}
