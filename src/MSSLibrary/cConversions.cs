using System;
using System.Globalization;

namespace MSSDUtils
{
    /// <summary>
    /// Conversões de datas, números e textos
    /// </summary>
    public class cConversions
    {
        /// <summary>
        /// Carimbo yyyyMMddHHmmss, com os milissegundos (fff) quando pedidos
        /// </summary>
        public static string sysDateToStringStamp(DateTime dDate, bool bMilliseconds = true)
        {
            return dDate.ToString(bMilliseconds ? "yyyyMMddHHmmssfff" : "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Texto para inteiro; 0 quando não é um número
        /// </summary>
        public static int sysStringToInt(string sValue)
        {
            int iValue;
            int.TryParse(sValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out iValue);
            return iValue;
        }

        /// <summary>
        /// Texto para double; 0 quando não é um número
        /// </summary>
        public static double sysStringToDouble(string sValue)
        {
            double dValue;
            double.TryParse(sValue, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue);
            return dValue;
        }

        /// <summary>
        /// Lê o texto como decimal (separador ',' ou '.') e devolve-o escrito com '.', arredondado
        /// quando iDecimals > 0 e entre plicas quando bQuoted
        /// </summary>
        public static string sysStringToDecimalAsString(string sValue, bool bQuoted, int iDecimals)
        {
            decimal dValue;
            decimal.TryParse((sValue ?? "").Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out dValue);

            if (iDecimals > 0)
                dValue = Math.Round(dValue, iDecimals, MidpointRounding.AwayFromZero);

            string sRet = dValue.ToString(CultureInfo.InvariantCulture);
            return bQuoted ? "'" + sRet + "'" : sRet;
        }
    }
}
