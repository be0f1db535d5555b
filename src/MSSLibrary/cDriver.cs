using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MSSDatabase;
using MSSDUtils;

namespace MSSDriver
{
    /// <summary>
    /// Configurações, vendedores, definições das tabelas do ERP e construção dos SQL de exportação
    /// </summary>
    public class cDriver
    {
        // 1 - Portugal, 2 - Brasil, 3 - Spain, 4 - Italy
        public static string[] aLanguagesPrefixes = { "pt-PT", "pt-BR", "es-ES", "it-IT" };

        public static DataTable dtDrvSalesmans = null;
        public static DataTable dtSalesmanSync = null;
        public static DataTable dtSalesmanTables = null;
        public static DataTable dtTableDefs = null;
        public static DataTable dtFieldMaps = null;

        private static void pBOExecute(string sSQL, ref string sMsg, params object[] aValues)
        {
            sMsg = "";
            try
            {
                cDatabase.pCommand(cDatabase.BO_Database, sSQL, aValues).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }

        /// <summary>
        /// Carrega a tabela BOCONFIGS para os parâmetros e o idioma (CFGIdioma, "1" quando vazio)
        /// </summary>
        public static void pLoadBOConfigs(ref string sMsg)
        {
            DataTable dtConfigs = cDatabase.pBOQuery("SELECT PARNAME, PARVALUE FROM BOCONFIGS", out sMsg);
            if (dtConfigs == null)
                return;

            foreach (DataRow drConfig in dtConfigs.Rows)
                cDatabase.pSetParValue(drConfig["PARNAME"].ToString(), drConfig["PARVALUE"].ToString());

            cDatabase.Language = cDatabase.pGetParValue("CFGIdioma");
            if (cDatabase.Language == "")
                cDatabase.Language = "1";
        }

        /// <summary>
        /// Carrega os vendedores; o do terminal desta máquina passa a ser o atual
        /// </summary>
        public static void pLoadSalesman(ref string sMsg)
        {
            dtDrvSalesmans = cDatabase.pBOQuery("SELECT * FROM MSUSR", out sMsg);
            if (dtDrvSalesmans == null)
                return;

            DataRow[] aSalesmans = dtDrvSalesmans.Select("USRTER = " + cDatabase.iSyncTerminal.ToString());
            if (aSalesmans.Length > 0)
            {
                cDatabase.drCurrentSalesman = aSalesmans[0];
                cDatabase.sUser = aSalesmans[0]["USRUSR"].ToString();
                cDatabase.sSalesMan = aSalesmans[0]["USRVND"].ToString();
            }
        }

        /// <summary>
        /// Linha do vendedor atual que tem terminal; null e sMsg quando não tem
        /// </summary>
        public static DataRow pGetCurrentSalesmanByTerm(ref string sMsg)
        {
            DataTable dtSalesman = cDatabase.pBOQuery("SELECT * FROM MSUSR WHERE USRUSR = ? AND USRVND = ? AND USRTER > 0", out sMsg, cDatabase.sUser, cDatabase.sSalesMan);
            if (dtSalesman == null)
                return null;

            if (dtSalesman.Rows.Count == 0)
            {
                sMsg = "O vendedor " + cDatabase.sSalesMan + " (" + cDatabase.sUser + ") não tem terminal";
                return null;
            }

            cDatabase.iSyncTerminal = cConversions.sysStringToInt(dtSalesman.Rows[0]["USRTER"].ToString());
            return dtSalesman.Rows[0];
        }

        public static void pLoadSalesmanSync(out string sMsg)
        {
            dtSalesmanSync = cDatabase.pBOQuery("SELECT * FROM MSSYNC WHERE SYNUSR = ?", out sMsg, cDatabase.sUser);
        }

        public static void pLoadSalesmanTables(ref string sMsg)
        {
            dtSalesmanTables = cDatabase.pBOQuery("SELECT * FROM MSUSRTAB WHERE UTUSR = ?", out sMsg, cDatabase.sUser);
        }

        /// <summary>
        /// Última sincronização (SYNSTATE) e último delete (SYNDELETE) da tabela
        /// </summary>
        public static void pGetLastSync(string sTableID, ref string sLastSync, ref string sLastDelete)
        {
            DataRow[] aSync = dtSalesmanSync.Select("SYNTABLE = " + cStrings.sysQuotedStr(sTableID));
            sLastSync = aSync.Length > 0 ? aSync[0]["SYNSTATE"].ToString() : "";
            sLastDelete = aSync.Length > 0 ? aSync[0]["SYNDELETE"].ToString() : "";
        }

        /// <summary>
        /// Último select (SYNSELECT) e último erro (SYNERROR) da tabela
        /// </summary>
        public static void pGetLastSync(string sTableID, bool bParam1, ref string sLastSelect, ref string sLastError)
        {
            DataRow[] aSync = dtSalesmanSync.Select("SYNTABLE = " + cStrings.sysQuotedStr(sTableID));
            sLastSelect = aSync.Length > 0 ? aSync[0]["SYNSELECT"].ToString() : "";
            sLastError = aSync.Length > 0 ? aSync[0]["SYNERROR"].ToString() : "";
        }

        public static void pLoadTableDefs(string sVersion, cDatabase.ERPs erp, bool bParam1, bool bParam2, bool bParam3)
        {
            dtTableDefs = cDatabase.pFillTable(cDatabase.pCommand(cDatabase.BO_Database, "SELECT * FROM BOERPTableDefs WHERE TDVersion = ? AND TDERP = ? ORDER BY TDTableID, TDNSQL", sVersion, (int)erp), "BOERPTableDefs");
        }

        public static void pLoadFieldMaps(string sVersion, cDatabase.ERPs erp, bool bParam1, bool bParam2)
        {
            dtFieldMaps = cDatabase.pFillTable(cDatabase.pCommand(cDatabase.BO_Database, "SELECT * FROM BOERPFieldMaps WHERE FMVersion = ? AND FMERP = ?", sVersion, (int)erp), "BOERPFieldMaps");
        }

        /// <summary>
        /// SQL de exportação da tabela (´ passa a ') com as palavras-chave do vendedor; "" quando não tem
        /// </summary>
        public static string pConstruct_SELECT_SQL(DataRow drTable, DataRow drSalesman, DataView dvFields, string sType, bool bParam1, bool bParam2, bool bParam3)
        {
            string sSQL = drTable["TDSQLText"].ToString().Replace("´", "'");
            if (sSQL.Trim() == "")
                return "";

            return pSalesmanKeywords(drSalesman, sSQL);
        }

        /// <summary>
        /// O primeiro {a-b} dá o intervalo de repetição e passa a [LOOP]; sem ele o intervalo é 0 a 0
        /// </summary>
        public static string pCheckSQLLoop(string sSQL, ref int iFrom, ref int iTo)
        {
            Match mLoop = Regex.Match(sSQL, @"\{(\d+)-(\d+)\}");
            iFrom = 0;
            iTo = 0;
            if (!mLoop.Success)
                return sSQL;

            iFrom = int.Parse(mLoop.Groups[1].Value);
            iTo = int.Parse(mLoop.Groups[2].Value);
            return sSQL.Substring(0, mLoop.Index) + "[LOOP]" + sSQL.Substring(mLoop.Index + mLoop.Length);
        }

        /// <summary>
        /// Substitui [LOOP], [TERMINAL] e, com vendedor, as palavras-chave do vendedor
        /// </summary>
        public static string pCheckKeywords(DataRow drSalesman, string sSQL, string sTableID, int iCicle, int iCountRecs = 1, int iTerminal = 0, bool bParam1 = false, bool bParam2 = false)
        {
            sSQL = sSQL.Replace("[LOOP]", iCicle.ToString()).Replace("[TERMINAL]", iTerminal.ToString());
            return pSalesmanKeywords(drSalesman, sSQL);
        }

        private static string pSalesmanKeywords(DataRow drSalesman, string sSQL)
        {
            if (drSalesman == null)
                return sSQL;

            return sSQL.Replace("[VENDID]", drSalesman["USRVND"].ToString())
                .Replace("[VENDLASTYEARDASH]", drSalesman["USRLastSyncYearDash"].ToString())
                .Replace("[VENDLASTMONTHDASH]", cConversions.sysStringToInt(drSalesman["USRLastSyncMonthDash"].ToString()).ToString("D2"));
        }

        /// <summary>
        /// Literal SQL do valor do campo na posição iField (NULL quando não há valor)
        /// </summary>
        private static string pValueToSQL(DataRowView drvField, object[] values, int iField)
        {
            if (iField >= values.Length || values[iField] == null || values[iField] is DBNull)
                return "NULL";

            object oValue = values[iField];
            if (drvField["FDType"].ToString() == "N")
                return cConversions.sysStringToDecimalAsString(Convert.ToString(oValue, CultureInfo.InvariantCulture), false, 0);
            if (drvField["FDType"].ToString() == "D" && oValue is DateTime)
                return "'" + ((DateTime)oValue).ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture) + "'";

            return cStrings.sysQuotedStr(Convert.ToString(oValue, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Valores do INSERT da linha, um por campo pela ordem de FDIdx; "" e sMsg em caso de erro
        /// </summary>
        public static string pCreateInsertValuesToPDASB(DataView dvFields, string sTableID, object[] values, DataTable dtDataTable, ref string sMsg, bool bParam1, ref DataTable dtPocData, string sLogStamp, bool bOnlyFamilies, bool bParam2, bool bParam3)
        {
            sMsg = "";
            try
            {
                StringBuilder sbValues = new StringBuilder();
                for (int iField = 0; iField < dvFields.Count; iField++)
                {
                    if (iField > 0)
                        sbValues.Append(", ");
                    sbValues.Append(pValueToSQL(dvFields[iField], values, iField));
                }
                return sbValues.ToString();
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Substitui cada [CHAVE] do DELETE pelo valor da chave na linha
        /// </summary>
        public static void pCreateInsertDeleteValuesToPDASB(DataView dvFields, string sTableID, object[] values, DataTable dtDataTable, ref string sMsg, ref string sDeleteSQL)
        {
            sMsg = "";
            try
            {
                for (int iField = 0; iField < dvFields.Count; iField++)
                    if (dvFields[iField]["FDKey"].ToString() == "1")
                        sDeleteSQL = sDeleteSQL.Replace("[" + dvFields[iField]["FDField"].ToString() + "]", pValueToSQL(dvFields[iField], values, iField));
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }

        /// <summary>
        /// Uma linha no MSLOG, com a ordem seguinte
        /// </summary>
        public static void pAddLog(int iTerminal, string sStamp, string sText, string sDetail, string sSQL, cDatabase.LogStatus lsStatus, int iError, cDatabase.LogTypes ltType, ref string sMsg)
        {
            pBOExecute("INSERT INTO MSLOG (LOGTER, LOGSTAMP, LOGORDER, LOGTEXT, LOGDETAIL, LOGSQL, LOGSTATUS, LOGERROR, LOGTYPE) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)", ref sMsg,
                iTerminal, sStamp, ++cDatabase.iLogOrder, sText, sDetail, sSQL, (int)lsStatus, iError, (int)ltType);
        }

        /// <summary>
        /// Ano e mês do carimbo na última sincronização do vendedor atual
        /// </summary>
        public static void pSetSalesmanLastDashboardSync(string sStamp, ref string sMsg)
        {
            pBOExecute("UPDATE MSUSR SET USRLastSyncYearDash = ?, USRLastSyncMonthDash = ? WHERE USRUSR = ? AND USRVND = ?", ref sMsg,
                cConversions.sysStringToInt(cStrings.sysMiddle(sStamp, 1, 4)), cConversions.sysStringToInt(cStrings.sysMiddle(sStamp, 5, 2)), cDatabase.sUser, cDatabase.sSalesMan);
        }

        /// <summary>
        /// Ano e mês do carimbo na última sincronização do vendedor do terminal
        /// </summary>
        public static void pSetSalesmanLastDashboardTerSync(string sStamp, ref string sMsg)
        {
            pBOExecute("UPDATE MSUSR SET USRLastSyncYearDash = ?, USRLastSyncMonthDash = ? WHERE USRTER = ?", ref sMsg,
                cConversions.sysStringToInt(cStrings.sysMiddle(sStamp, 1, 4)), cConversions.sysStringToInt(cStrings.sysMiddle(sStamp, 5, 2)), cDatabase.iSyncTerminal);
        }
    }
}
