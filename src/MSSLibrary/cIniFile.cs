using System;
using System.Collections.Generic;
using System.IO;

namespace MSSDUtils
{
    /// <summary>
    /// Leitura e escrita de ficheiros INI
    /// </summary>
    public class cIniFile
    {
        /// <summary>
        /// Acrescenta ou substitui a chave, criando a secção e o ficheiro; as outras linhas ficam
        /// </summary>
        public static void sysIniWriteValue(string sFile, string sSection, string sKey, string sValue)
        {
            List<string> lstLines = File.Exists(sFile) ? new List<string>(File.ReadAllLines(sFile)) : new List<string>();
            int iSectionEnd, iKey = pFindKey(lstLines, sSection, sKey, out iSectionEnd);

            if (iKey >= 0)
                lstLines[iKey] = sKey + "=" + sValue;
            else if (iSectionEnd >= 0)
                lstLines.Insert(iSectionEnd, sKey + "=" + sValue);
            else
            {
                lstLines.Add("[" + sSection + "]");
                lstLines.Add(sKey + "=" + sValue);
            }

            File.WriteAllLines(sFile, lstLines);
        }

        /// <summary>
        /// Valor da chave; "" quando o ficheiro, a secção ou a chave não existem
        /// </summary>
        public static string sysIniReadValue(string sFile, string sSection, string sKey)
        {
            if (!File.Exists(sFile))
                return "";

            string[] aLines = File.ReadAllLines(sFile);
            int iSectionEnd, iKey = pFindKey(new List<string>(aLines), sSection, sKey, out iSectionEnd);

            if (iKey < 0)
                return "";

            return aLines[iKey].Substring(aLines[iKey].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Linha da chave na secção (-1 quando não existe); iSectionEnd é a linha onde a secção acaba
        /// (-1 quando não existe a secção)
        /// </summary>
        private static int pFindKey(List<string> lstLines, string sSection, string sKey, out int iSectionEnd)
        {
            bool bInSection = false;
            iSectionEnd = -1;

            for (int iLine = 0; iLine < lstLines.Count; iLine++)
            {
                string sLine = lstLines[iLine].Trim();

                if (sLine.StartsWith("["))
                {
                    if (bInSection)
                        return -1;

                    bInSection = string.Equals(sLine, "[" + sSection + "]", StringComparison.OrdinalIgnoreCase);
                }
                else if (bInSection && sLine.IndexOf('=') > 0 && string.Equals(sLine.Substring(0, sLine.IndexOf('=')).Trim(), sKey, StringComparison.OrdinalIgnoreCase))
                    return iLine;

                if (bInSection && sLine != "")
                    iSectionEnd = iLine + 1;
            }

            return -1;
        }
    }
}
