/*
 * Keeps connections, transactions, parameters and the current terminal, ERP and user in static
 * fields shared by the whole process, and sends queries through pCommand and pFillTable. The usual
 * order is BO_IniRead, which fills the connection types and strings, and then BO_Connect.
 * ERP_Connect reads its settings from the parameter dictionary, so parameters must be loaded
 * before it runs. pCommand attaches the open BackOffice transaction to every command on
 * BO_Database, so work between BO_BeginTransaction and BO_Commit or BO_Rollback shares one
 * transaction. Many public methods catch exceptions and return the message in sMsg instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.IO;
using System.Text;
using MSSDUtils;

namespace MSSDatabase
{
    /// <summary>
    /// Ligações às bases de dados (BackOffice, ERP, alternativa e definições), parâmetros e
    /// construção de SQL; estado partilhado pelo processo em membros estáticos
    /// </summary>
    public class cDatabase
    {
        /// <summary>
        /// The values are powers of two, so several log types can be combined with |.
        /// </summary>
        [Flags]
        public enum LogTypes { GENERALLOG = 1, General = 2, Application = 4, Driver = 8 }

        public enum LogStatus { info = 0, error = 1 }

        /// <summary>
        /// cDriver sends these numbers as integers in the TDERP and FMERP filters, so renumbering a
        /// member changes which definition rows load.
        /// </summary>
        public enum ERPs { MAC = 1, PHA = 2, PRI = 3, MS = 4, XM4 = 5, NAV = 6, INF = 7, SAG = 8, PER = 9, BPI = 10, PHC = 11, CEGI = 12, CIN = 13, SEN = 14, GEN = 15 }

        // Variáveis de Log / Erros
        public static int iLogOrder = 0;
        public static LogTypes iLogType = LogTypes.GENERALLOG;
        public static int iErrorCode = 0;

        // Terminal, ERP, idioma e utilizador atuais
        public static int iSyncTerminal = 0;
        /// <summary>
        /// There is no initializer, so the value is 0 until assigned, and 0 is not a member of
        /// ERPs.
        /// </summary>
        public static ERPs iERP;
        /// <summary>
        /// cDriver.pLoadBOConfigs overwrites this from CFGIdioma and falls back to "1" when that is
        /// empty.
        /// </summary>
        public static string Language = "1";
        /// <summary>
        /// cDriver.pLoadSalesman sets these from the MSUSR row whose USRTER equals iSyncTerminal.
        /// They stay empty until then.
        /// </summary>
        public static string sUser = "";
        public static string sSalesMan = "";
        public static DataRow drCurrentSalesman = null;
        public static DataRowView drCurrentVersion = null;
        public static DataView dvFieldsFromTable = null;
        public static DataSet TRFDataSet = new DataSet();

        // Ligações (TYPE 2 = ODBC, outro = OLE DB)
        public static string BackType = "";
        /// <summary>
        /// DefType follows the same rule as BackType: "2" means ODBC and any other value means OLE
        /// DB.
        /// </summary>
        public static string DefType = "";
        public static string sBOConnection = "";
        public static string sDefConnection = "";
        /// <summary>
        /// pOpenConnection replaces each of these and closes the previous connection first.
        /// </summary>
        public static DbConnection BO_Database = null;
        public static DbConnection ERP_Database = null;
        public static DbConnection STD_Database = null;
        public static DbConnection Def_Database = null;
        /// <summary>
        /// BO_BeginTransaction sets the field that matches BackType. BO_Commit and BO_Rollback
        /// clear both fields.
        /// </summary>
        public static OdbcTransaction BO_OdbcTransaction = null;
        public static OleDbTransaction BO_OleDBTransaction = null;

        // Parâmetros (BOCONFIGS e DRIVSERV)
        private static Dictionary<string, string> dicParameters = new Dictionary<string, string>();

        /// <summary>
        /// Lê o MSSBO.INI que está ao lado do programa
        /// </summary>
        public static bool BO_IniRead(ref string sMsg)
        {
            sMsg = "";
            // The file is found in the application base directory, not in the current working
            // directory.
            string sFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MSSBO.INI");

            if (!File.Exists(sFile))
            {
                sMsg = "Ficheiro de configurações não encontrado: " + sFile;
                return false;
            }

            // A missing key reads as "", so an empty TYPE selects OLE DB and a missing or
            // non-numeric TERMINAL becomes 0.
            BackType = cIniFile.sysIniReadValue(sFile, "BACKOFFICE", "TYPE");
            sBOConnection = cIniFile.sysIniReadValue(sFile, "BACKOFFICE", "CONNECTION");
            iSyncTerminal = cConversions.sysStringToInt(cIniFile.sysIniReadValue(sFile, "BACKOFFICE", "TERMINAL"));
            DefType = cIniFile.sysIniReadValue(sFile, "DEFINITIONS", "TYPE");
            sDefConnection = cIniFile.sysIniReadValue(sFile, "DEFINITIONS", "CONNECTION");

            // Only the BackOffice connection is checked here. An empty definitions connection only
            // shows up when Def_Connect runs.
            if (sBOConnection == "")
            {
                sMsg = "Ligação ao backoffice não configurada em " + sFile;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Liga ao BackOffice
        /// </summary>
        public static bool BO_Connect(ref string sMsg)
        {
            sMsg = "";
            try
            {
                // Passing the current connection lets pOpenConnection close it first. If the new
                // Open throws, BO_Database keeps the old, now closed, object.
                BO_Database = pOpenConnection(BO_Database, BackType, sBOConnection);
                return true;
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// (Re)liga ao ERP e, quando configurada, à ligação alternativa
        /// </summary>
        public static bool ERP_Connect(ref string sMsg)
        {
            sMsg = "";
            try
            {
                // The parameters must already be loaded. A missing type reads as "" and selects
                // OLE DB.
                ERP_Database = pOpenConnection(ERP_Database, pGetParValue("CFGERPConType"), pGetParValue("CFGERPConnection"));

                // The alternative connection is reopened only when its connection string is set;
                // otherwise STD_Database keeps what it held. If the ERP connection fails, this
                // step is not reached.
                if (pGetParValue("CFGSTDConnection") != "")
                    STD_Database = pOpenConnection(STD_Database, pGetParValue("CFGSTDConType"), pGetParValue("CFGSTDConnection"));

                return true;
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Liga à base de dados de definições; em caso de erro escreve sErrorMsg nas exceções
        /// </summary>
        public static bool Def_Connect(string sErrorMsg)
        {
            try
            {
                Def_Database = pOpenConnection(Def_Database, DefType, sDefConnection);
                return true;
            }
            catch (Exception ex)
            {
                // Nothing goes back to the caller. The failure is appended to Exceptions.txt as
                // the caller's text, then " - ", then the exception message.
                pWriteException(sErrorMsg + " - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A type of "2" gives ODBC and any other value, including "", gives OLE DB. The new
        /// connection is opened before it is returned.
        /// </summary>
        private static DbConnection pOpenConnection(DbConnection dbOld, string sType, string sConnection)
        {
            if (dbOld != null)
                dbOld.Close();

            DbConnection dbConnection;
            if (sType == "2")
                dbConnection = new OdbcConnection(sConnection);
            else
                dbConnection = new OleDbConnection(sConnection);

            dbConnection.Open();
            return dbConnection;
        }

        /// <summary>
        /// Transação aberta no BackOffice (null quando não há)
        /// </summary>
        private static DbTransaction pBOTransaction()
        {
            // ODBC is checked first. The result is null when no transaction is open.
            if (BO_OdbcTransaction != null)
                return BO_OdbcTransaction;
            return BO_OleDBTransaction;
        }

        /// <summary>
        /// Comando com os valores como parâmetros '?', na transação do BackOffice quando a ligação é
        /// a do BackOffice
        /// </summary>
        internal static DbCommand pCommand(DbConnection dbConnection, string sSQL, params object[] aValues)
        {
            DbCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.CommandText = sSQL;
            // The transaction is attached only for BO_Database because a transaction belongs to
            // its own connection. Commands on the ERP, alternative or definitions connections run
            // outside it.
            if (dbConnection == BO_Database)
                dbCommand.Transaction = pBOTransaction();

            // Values are bound by position to the '?' markers, without names. For example, "A = ?
            // AND B = ?" with values "x" and null gives two parameters, "x" and DBNull.
            foreach (object oValue in aValues)
            {
                DbParameter dbParameter = dbCommand.CreateParameter();
                dbParameter.Value = oValue ?? DBNull.Value;
                dbCommand.Parameters.Add(dbParameter);
            }

            return dbCommand;
        }

        /// <summary>
        /// Tabela preenchida com o resultado do comando
        /// </summary>
        internal static DataTable pFillTable(DbCommand dbCommand, string sTableID)
        {
            DbDataAdapter daAdapter;
            // The adapter is chosen by the runtime command type, which matches the connection
            // because commands come from pCommand. Any other command type fails in the OLE DB
            // cast.
            if (dbCommand is OdbcCommand)
                daAdapter = new OdbcDataAdapter((OdbcCommand)dbCommand);
            else
                daAdapter = new OleDbDataAdapter((OleDbCommand)dbCommand);

            DataTable dtTable = new DataTable(sTableID);
            daAdapter.Fill(dtTable);
            return dtTable;
        }

        /// <summary>
        /// This is a wrapper over pBOQuery with no parameter values; it returns null with the
        /// message in sMsg on error.
        /// </summary>
        public static DataTable BO_RunQryWithResult(string sSQL, out string sMsg)
        {
            return pBOQuery(sSQL, out sMsg);
        }

        /// <summary>
        /// Consulta ao BackOffice com os valores como parâmetros; null e sMsg em caso de erro
        /// </summary>
        internal static DataTable pBOQuery(string sSQL, out string sMsg, params object[] aValues)
        {
            sMsg = "";
            try
            {
                return pFillTable(pCommand(BO_Database, sSQL, aValues), "");
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Corre o texto linha a linha, cada linha não vazia uma instrução
        /// </summary>
        public static void BO_RunQryNoResult(string sSQL, out string sMsg)
        {
            sMsg = "";
            try
            {
                // The text is split on CRLF or LF, and each non-blank line runs as its own
                // statement, so a statement cannot span lines. For "A\r\n\r\nB", A runs and then
                // B. The first failure stops the loop, and earlier lines stay executed unless a
                // BackOffice transaction is later rolled back.
                foreach (string sLine in sSQL.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None))
                    if (sLine.Trim() != "")
                        pCommand(BO_Database, sLine).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }

        public static void BO_BeginTransaction(ref string sMsg)
        {
            sMsg = "";
            try
            {
                // BO_Database is cast according to BackType, so the two must agree and the
                // connection must be open. On failure neither field changes.
                if (BackType == "2")
                    BO_OdbcTransaction = ((OdbcConnection)BO_Database).BeginTransaction();
                else
                    BO_OleDBTransaction = ((OleDbConnection)BO_Database).BeginTransaction();
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }

        public static void BO_Commit(ref string sMsg)
        {
            sMsg = "";
            try
            {
                // With no open transaction the call is made on null, and the resulting exception
                // message goes to sMsg.
                pBOTransaction().Commit();
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
            // Both fields are cleared even when Commit failed, so later commands run without a
            // transaction.
            BO_OdbcTransaction = null;
            BO_OleDBTransaction = null;
        }

        public static void BO_Rollback(ref string sMsg)
        {
            sMsg = "";
            try
            {
                // Calling this with no open transaction does nothing and leaves sMsg empty.
                if (pBOTransaction() != null)
                    pBOTransaction().Rollback();
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
            BO_OdbcTransaction = null;
            BO_OleDBTransaction = null;
        }

        public static DataTable BO_LoadInfo(string sSQL, ref string sMsg, ref OdbcDataReader drODBC, ref OleDbDataReader drOLDB, ref OleDbTransaction trOLDB, ref OdbcTransaction trODBC, bool bReader, string sTableID)
        {
            // The transaction comes from the caller's refs, chosen by BackType, not from the
            // static transaction fields.
            DbTransaction dbTransaction = trODBC;
            if (BackType != "2")
                dbTransaction = trOLDB;

            return pLoadInfo(BO_Database, dbTransaction, sSQL, ref sMsg, ref drODBC, ref drOLDB, bReader, sTableID);
        }

        public static DataTable STD_LoadInfo(string sSQL, ref string sMsg, ref OdbcDataReader drODBC, ref OleDbDataReader drOLDB, bool bReader, string sTableID)
        {
            // Commands on the alternative and ERP connections always run without a transaction.
            return pLoadInfo(STD_Database, null, sSQL, ref sMsg, ref drODBC, ref drOLDB, bReader, sTableID);
        }

        public static DataTable ERP_LoadInfo(string sSQL, ref string sMsg, ref OdbcDataReader drODBC, ref OleDbDataReader drOLDB, bool bReader, string sTableID)
        {
            return pLoadInfo(ERP_Database, null, sSQL, ref sMsg, ref drODBC, ref drOLDB, bReader, sTableID);
        }

        /// <summary>
        /// This overload never opens a reader and always returns a filled table or null.
        /// </summary>
        public static DataTable ERP_LoadInfo(string sSQL, ref string sMsg, string sTableID = "")
        {
            OdbcDataReader drODBC = null;
            OleDbDataReader drOLDB = null;
            return pLoadInfo(ERP_Database, null, sSQL, ref sMsg, ref drODBC, ref drOLDB, false, sTableID);
        }

        /// <summary>
        /// Com bReader abre um leitor (devolvido na ref do tipo da ligação) e devolve a tabela só com
        /// as colunas; sem ele devolve a tabela preenchida. Em caso de erro devolve null e sMsg
        /// </summary>
        private static DataTable pLoadInfo(DbConnection dbConnection, DbTransaction dbTransaction, string sSQL, ref string sMsg, ref OdbcDataReader drODBC, ref OleDbDataReader drOLDB, bool bReader, string sTableID)
        {
            sMsg = "";
            try
            {
                DbCommand dbCommand = pCommand(dbConnection, sSQL);
                // This replaces any transaction pCommand attached. BO_LoadInfo gets the caller's
                // transaction, and the other callers get null.
                dbCommand.Transaction = dbTransaction;

                if (!bReader)
                    return pFillTable(dbCommand, sTableID);

                // The reader stays open and is handed to the caller through a ref. The returned
                // table has only the columns, ready to be filled from the reader.
                DbDataReader dbReader = dbCommand.ExecuteReader();
                DataTable dtTable = new DataTable(sTableID);
                for (int iColumn = 0; iColumn < dbReader.FieldCount; iColumn++)
                    dtTable.Columns.Add(dbReader.GetName(iColumn), dbReader.GetFieldType(iColumn));

                // Only the ref matching the reader type is assigned; the other ref keeps the value
                // it came in with.
                if (dbReader is OdbcDataReader)
                    drODBC = (OdbcDataReader)dbReader;
                else
                    drOLDB = (OleDbDataReader)dbReader;

                return dtTable;
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Valor do parâmetro; "" quando não existe
        /// </summary>
        public static string pGetParValue(string sName)
        {
            string sValue;
            if (dicParameters.TryGetValue(sName, out sValue))
                return sValue;
            return "";
        }

        public static void pSetParValue(string sName, string sValue)
        {
            dicParameters[sName] = sValue;
        }

        /// <summary>
        /// Carrega a tabela DRIVSERV para os parâmetros
        /// </summary>
        public static void pLoadDriverConfigs(ref string sMsg)
        {
            // On a query error sMsg holds the message and no parameter changes. Values are read
            // with ToString, so a NULL PARVALUE is stored as "".
            DataTable dtConfigs = BO_RunQryWithResult("SELECT PARNAME, PARVALUE FROM DRIVSERV", out sMsg);
            if (dtConfigs != null)
                foreach (DataRow drConfig in dtConfigs.Rows)
                    pSetParValue(drConfig["PARNAME"].ToString(), drConfig["PARVALUE"].ToString());
        }

        /// <summary>
        /// Acrescenta a mensagem ao Exceptions.txt que está ao lado do programa
        /// </summary>
        public static void pWriteException(string sMsg)
        {
            // Each entry is a line of asterisks followed by the local date and time and the
            // message. Write failures are not caught here.
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exceptions.txt"),
                "************************************************************************************************" + Environment.NewLine +
                DateTime.Now.ToString() + " - " + sMsg + Environment.NewLine);
        }

        /// <summary>
        /// "INSERT INTO T (F1, F2, ...) VALUES " com os campos pela ordem de FDIdx; iMaxLenMemoField
        /// fica com o maior FDSize dos campos memo
        /// </summary>
        public static string pConstruct_INSERT_SQL(DataView dvFields, string sTableID, ref int iMaxLenMemoField, bool bParam1, bool bParam2, bool bParam3, bool bParam4)
        {
            // Field names are taken in the order the view enumerates its rows, and the caller
            // appends the values after "VALUES ".
            StringBuilder sbFields = new StringBuilder();

            foreach (DataRowView drvField in dvFields)
            {
                if (sbFields.Length > 0)
                    sbFields.Append(", ");
                sbFields.Append(drvField["FDField"].ToString());

                // iMaxLenMemoField only ever grows, so the caller's starting value acts as a
                // floor. Memo sizes "200" and "abc" with a start of 0 give 200, because
                // non-numeric text counts as 0.
                if (drvField["FDType"].ToString() == "M")
                    iMaxLenMemoField = Math.Max(iMaxLenMemoField, cConversions.sysStringToInt(drvField["FDSize"].ToString()));
            }

            return "INSERT INTO " + sTableID + " (" + sbFields.ToString() + ") VALUES ";
        }

        /// <summary>
        /// "DELETE FROM T WHERE K1 = [K1] AND ..." sobre os campos chave; "" quando não há chave
        /// </summary>
        public static string pConstruct_DELETE_SQL(DataView dvFields, string sTableID, ref int iMaxLenMemoField, bool bParam1)
        {
            StringBuilder sbWhere = new StringBuilder();

            foreach (DataRowView drvField in dvFields)
            {
                // Only rows with FDKey "1" count. Key fields A and B on table T give "DELETE FROM
                // T WHERE A = [A] AND B = [B]", and cDriver.pCreateInsertDeleteValuesToPDASB
                // replaces each bracketed name with the row's value.
                if (drvField["FDKey"].ToString() != "1")
                    continue;

                if (sbWhere.Length > 0)
                    sbWhere.Append(" AND ");
                sbWhere.Append(drvField["FDField"].ToString() + " = [" + drvField["FDField"].ToString() + "]");
            }

            // When there are no key fields the result is "", so the caller can tell that deletes
            // are not possible.
            if (sbWhere.Length == 0)
                return "";

            return "DELETE FROM " + sTableID + " WHERE " + sbWhere.ToString();
        }
    }
}
