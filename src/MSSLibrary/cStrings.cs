using System;

namespace MSSDUtils
{
    /// <summary>
    /// Funções de texto
    /// </summary>
    public class cStrings
    {
        /// <summary>
        /// Devolve o pedaço iPosition (base 1) do texto separado por sDelimiter; "" depois do último
        /// </summary>
        public static string sysExtractString(string sText, int iPosition, string sDelimiter)
        {
            string[] aPieces = sText.Split(new string[] { sDelimiter }, StringSplitOptions.None);

            if (iPosition < 1 || iPosition > aPieces.Length)
                return "";

            return aPieces[iPosition - 1];
        }

        /// <summary>
        /// Como o Mid do VB: iStart em base 1, cortado no fim do texto
        /// </summary>
        public static string sysMiddle(string sText, int iStart, int iLength)
        {
            if (iStart > sText.Length)
                return "";

            return sText.Substring(iStart - 1, Math.Min(iLength, sText.Length - iStart + 1));
        }

        /// <summary>
        /// Texto entre plicas, com as plicas interiores duplicadas
        /// </summary>
        public static string sysQuotedStr(string sText)
        {
            return "'" + sText.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Número de ocorrências de sFind em sText
        /// </summary>
        public static int sysStringCount(string sText, string sFind)
        {
            return sText.Split(new string[] { sFind }, StringSplitOptions.None).Length - 1;
        }
    }
}
