/*
 * Printer name constants; RENVIDEX is the default PrinterName in DesiredKioskSettings.
 */
namespace TORMEVEL.Contracts
{
	public class PrinterNames
	{
		public const string CustomTG2460_H = "CUSTOM TG2460-H";
		public const string RENVIDEX = "RENVIDEX";
		public const string WindowsPrintSpooler = "WindowsPrintSpooler";
		public const string SNBC_Printer_S80 = "SNBC Printer S80";
		public const string SNBC_Printer_R180II = "SNBC Printer R180II";
		public const string Epson_TM_T88IV = "Epson TM-T88IV";
		public const string SANEI_SK1_311 = "SANEI SK1-311";
		public const string SANEI_SK1 = "SANEI SK1";
		public const string STAR_SK1 = "STAR SK1";
		public const string STAR_SK1_311 = "STAR SK1-311";
		public const string Custom_VKP80III = "Custom VKP80III";
		public const string Star_TSP700II = "Star TSP700II";
		public const string Fake = "Fake";

		/// <summary>
		/// Concatenates nine names with no separator, giving text that begins 'SNBC Printer S80SNBC
		/// Printer R180II'; CustomTG2460_H, RENVIDEX, WindowsPrintSpooler and Fake are left out.
		/// </summary>
		public const string AllWindowsSpoolerPrinters = SNBC_Printer_S80+
			SNBC_Printer_R180II+
			Epson_TM_T88IV+
			SANEI_SK1+
			SANEI_SK1_311+
			STAR_SK1+
			STAR_SK1_311+
			Star_TSP700II+
			Custom_VKP80III;
	}
}
