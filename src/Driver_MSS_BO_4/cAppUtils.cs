/*
 * Shared static state for the app: the log type and order, an error flag, the ERP type and
 * connection settings, three large JSON string buffers and the last-sync status text.
 * pWriteException appends a timestamped message to Exceptions.txt beside the running assembly and
 * sets iErrorCode to 1. GravaConfiguracoes writes the sync status fields to the LASTSYNCR section
 * of MSSBO.INI in that same folder. GetResourceString reads a string resource from the running WPF
 * application.
 */
using System;
using System.Windows;
using System.IO;
using System.Reflection;

using MSSDatabase;
using MSSDUtils;

namespace Driver_MSS_BO_4
{
    class cAppUtils
    {
        // Variáveis de ligação
        public static cDatabase.LogTypes iLogType;

        // Variáveis de manuseamento de Log / Erros
        public static int iLogOrder = 0;
        /// <summary>
        /// Set to 1 by pWriteException; no code here resets it to 0.
        /// </summary>
        public static int iErrorCode = 0;
        public static bool bRunning = false;

        //Descobre   o tipo de ERP para efetuar as operações da aplicação
        public static cDatabase.ERPs iERP;

        //Variáveis de json
        public static System.Text.StringBuilder sMSETA = new System.Text.StringBuilder(20000);
        public static System.Text.StringBuilder sMSEST = new System.Text.StringBuilder(20000);
        public static System.Text.StringBuilder sMSOBJ = new System.Text.StringBuilder(20000);

        //Variaveis de ligação ao BD   do Galrivan   
        public static string ERPTYPE = "";
        public static string ERPSERVER = "";
        public static string ERPDATABASE = "";
        public static string ERPUSER = "";
        public static string ERPPASS = "";

        //Controlo  da hora da última Syncr
        public static string LastSyncr = "unsuccessfully";
        /// <summary>
        /// LastSyncr starts as "unsuccessfully" until other code overwrites it; these fields are
        /// saved by GravaConfiguracoes.
        /// </summary>
        public static string LastDelete = "";
        public static string LastSelect = "";
        public static string LastError = "";
        public static string QueryError = "";
        public static string sMsgError = "";


        public static string GetResourceString(string sResourceName)
        {
            // WPF's FindResource throws if the key is not found, and the cast throws if the
            // resource is not a string.
            return (String)Application.Current.FindResource(sResourceName);
        }

        /// <summary>
        /// Método que escreve uma expecição 
        /// </summary>
        /// <param name="sMsg">Mensagem</param>
        public static void pWriteException(string sMsg)
        {
            iErrorCode = 1;

            // The true argument opens the file in append mode and creates it if absent, so entries
            // pile up across runs.
            StreamWriter doSW = new StreamWriter(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Exceptions.txt", true);
            doSW.WriteLine("************************************************************************************************");
            doSW.WriteLine(DateTime.Now.ToString() + " - " + sMsg);
            doSW.Flush();
            doSW.Close();
            doSW.Dispose();
        }

        /// <summary>
        /// Método para guardar as configurações no ficheiro INI 
        /// </summary>
        public static void GravaConfiguracoes()
        {
            string sErro = "";

            try
            {
                string AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\MSSBO.INI";

                //SETTINGS
                cIniFile.sysIniWriteValue(AppPath, "LASTSYNCR", "STATE", LastSyncr);
                // The ERROR key is filled from sMsgError, not from LastError.
                cIniFile.sysIniWriteValue(AppPath, "LASTSYNCR", "ERROR", sMsgError);
                cIniFile.sysIniWriteValue(AppPath, "LASTSYNCR", "QUERYERROR", QueryError);
                cIniFile.sysIniWriteValue(AppPath, "LASTSYNCR", "DELETE", LastDelete);
                cIniFile.sysIniWriteValue(AppPath, "LASTSYNCR", "SELECT", LastSelect);

            }
            catch (Exception ex)
            {
                // The message stays in the local sErro and is neither returned nor stored, so
                // callers get no sign that the INI write failed.
                sErro = ex.Message;

                if (sErro == "")
                    sErro = "Erro a ler as configurações";
            }

        }
    }

}
