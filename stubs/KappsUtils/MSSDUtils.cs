// Substituto da biblioteca MSSDUtils do anfitrião K-Apps (não disponível): só as conversões que src/Vendas.cs usa.
using System;
using System.Globalization;

namespace MSSDUtils
{
    public static class cConversions
    {
        public static string sysMSSDateTimeFormated(string sDataHora, int iFormato)
        {
            DateTime dt;
            if (!DateTime.TryParseExact(sDataHora, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return "";
            return dt.ToString(iFormato == 3 ? "yyyy-MM-ddTHH:mm:ss" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static double sysStringToDouble(string sValor)
        {
            double dbl;
            if (!double.TryParse(sValor.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out dbl))
                return 0;
            return dbl;
        }

        public static DateTime sysMSSDateToDateTime(string sData)
        {
            return DateTime.ParseExact(sData, "yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public static string sysDateToStringStamp(DateTime dt, bool bComHora)
        {
            return dt.ToString(bComHora ? "yyyyMMddHHmmss" : "yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public static string sysTimeToMSSTime(DateTime dt, bool bSeparadores, bool bMilissegundos)
        {
            return dt.ToString((bSeparadores ? "HH:mm:ss" : "HHmmss") + (bMilissegundos ? "fff" : ""), CultureInfo.InvariantCulture);
        }
    }

    public static class cStrings
    {
        public static string sysLeft(string sTexto, int iTamanho)
        {
            return sTexto.Length <= iTamanho ? sTexto : sTexto.Substring(0, iTamanho);
        }
    }
}
