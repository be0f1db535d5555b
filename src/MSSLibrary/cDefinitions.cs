/*
 * Loads the MSS version, table and field definitions into static tables through cDatabase.pCommand
 * and pFillTable on the connection the caller passes in. Table and field loads filter on the given
 * row's VSVersion, so a version row is needed first. Query exceptions are not caught here.
 * pCreateTableStructure turns a field view into an empty typed table.
 */
using System;
using System.Data;
using System.Data.Common;
using MSSDatabase;

namespace MSSDefinitions
{
    /// <summary>
    /// Definições das versões, tabelas e campos do MSS
    /// </summary>
    public class cDefinitions
    {
        /// <summary>
        /// Each load replaces the table held in its field.
        /// </summary>
        public static DataTable dtMSSVersions = null;
        public static DataTable dtVersionTables = null;
        public static DataTable dtFieldsDefs = null;

        public static void pLoadMSSVersions(DbConnection dbConnection)
        {
            dtMSSVersions = cDatabase.pFillTable(cDatabase.pCommand(dbConnection, "SELECT * FROM MSSVERSIONS"), "MSSVERSIONS");
        }

        public static void pLoadVersionTables(DbConnection dbConnection, DataRow drVersion)
        {
            // VSVersion is bound as a text parameter to the '?' marker.
            dtVersionTables = cDatabase.pFillTable(cDatabase.pCommand(dbConnection, "SELECT * FROM MSSTABLES WHERE TBVersion = ?", drVersion["VSVersion"].ToString()), "MSSTABLES");
        }

        public static void pLoadFieldsDefs(DbConnection dbConnection, DataRow drVersion)
        {
            dtFieldsDefs = cDatabase.pFillTable(cDatabase.pCommand(dbConnection, "SELECT * FROM MSSFIELDS WHERE FDVersion = ?", drVersion["VSVersion"].ToString()), "MSSFIELDS");
        }

        /// <summary>
        /// Tabela sTableID com uma coluna por campo, do tipo de FDType (N decimal, D data, outro texto)
        /// </summary>
        public static DataTable pCreateTableStructure(DataView dvFields, string sTableID, string sLanguage, bool bParam1)
        {
            // FDType "N" gives decimal, "D" gives DateTime, and anything else gives string. Two
            // rows with the same FDField make Columns.Add throw a DuplicateNameException.
            DataTable dtTable = new DataTable(sTableID);

            foreach (DataRowView drvField in dvFields)
            {
                Type tType = typeof(string);
                if (drvField["FDType"].ToString() == "N")
                    tType = typeof(decimal);
                else if (drvField["FDType"].ToString() == "D")
                    tType = typeof(DateTime);

                dtTable.Columns.Add(drvField["FDField"].ToString(), tType);
            }

            return dtTable;
        }
    }
}
