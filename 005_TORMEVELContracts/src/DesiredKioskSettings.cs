/*
 * Holds the kiosk's desired configuration under the property name in IoTHubPropertyName, with
 * DataAnnotations attributes that a validator can check. The constructor seeds defaults for
 * status, device names, receipt types, blank-screen detection, telemetry, currency and detectors,
 * so an instance keeps them for any property not later assigned. The nested Statuses and
 * ReceiptTypes constants feed both those defaults and the validation patterns.
 * SupportedReceiptTypes is filtered against the receipt types on every read.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace TORMEVEL.Contracts
{
	public class DesiredKioskSettings
	{
		public const string IoTHubPropertyName = "Settings";
		/// <summary>
		/// New instances start Closed, and ReportedKioskSettings also defaults to Closed.
		/// </summary>
		public const string DefaultStatus = Statuses.Closed;

		public ScannerSettings Scanner;

		public string FOServicesToken { get; set; }
		public string FOServicesUrl { get; set; }

		[Required]
		public string PrintingRegion { get; set; }

		public bool IsDemoKiosk { get; set; }

		[Required, RegularExpression(@"^.+$")]
		public string KioskId { get; set; }

		[Required, RegularExpression(@"^.+$")]
		public string SettingsId { get; set; }

		/// <summary>
		/// Needs two or more lowercase letters, then up to two hyphen-prefixed uppercase parts:
		/// 'sv' and 'sv-SE' pass, while 'sv-se' and 'SV' fail.
		/// </summary>
		[Required, RegularExpression(@"^[a-z]{2,}(?:-[A-Z]{1,})?(?:-[A-Z]{1,})?$")]
		public string CultureCode { get; set; }

		[Required]
		public string CountryCode { get; set; }
		
		[Required]
		public int StoreId { get; set; }

		[Required]
		public string Vendor { get; set; }

		/// <summary>
		/// Built from the Statuses constants, so only the exact, case-sensitive words Open, Closed,
		/// Opening or Closing pass; 'open' fails.
		/// </summary>
		[Required, RegularExpression("^" + Statuses.Open + "$|^" + Statuses.Closed + "$|^" + Statuses.Opening + "$|^" + Statuses.Closing + "$")]
		public string Status { get; set; }

		[Required, RegularExpression(@"^https?://.+$")]
		public string BaseUrl { get; set; }

		public string Currency { get; set; }
		
		public bool IsKioskUrl { get; set; }

		public bool SetUseSocketFlag { get; set; }

		public bool ReloadUIAfterTransaction { get; set; }

		public DesiredKioskSettings()
		{
			Status = DefaultStatus;
			IsKioskUrl = true;
			SetUseSocketFlag = true;
			PinpadName = PinpadNames.RENVIDEX;
			PrinterName = PrinterNames.RENVIDEX;
			IsDemoKiosk = false;
			// Lists both known types, so reading SupportedReceiptTypes right after construction
			// returns 'orderconfirmation,cashreceipt'.
			SupportedReceiptTypes = $"{ReceiptTypes.OrderConfirmation},{ReceiptTypes.CashReceipt}";
			// Blank-screen detection and its kiosk restart are both off by default; the other
			// blank-screen values only set starting points.
			DetectBlankScreen = false;
			DetectBlankScreenIntervalSeconds = 20;
			DetectBlankScreenPercentage = 99.99;
			DetectBlankScreenRestartKioskAfterMinutes = 5;
			DetectBlankScreenRestartKiosk = false;
			TelemetryInterval = 300000;
			Currency = "SEK";
			IntrusionDetectorName = "Disabled";
			RestaurantPrinterName = "Disabled";
		}

		public string PinpadName { get; set; }
		public string PrinterName { get; set; }
		public PrinterSettings KioskPrinterSettings { get; set; } //always check null since TormeVel may not have updated this setting

		public string RestaurantPrinterName { get; set; }
		public PrinterSettings RestaurantPrinterSettings { get; set; } //always check null since TormeVel may not have updated this setting

		[Required]
		public string ProofCookieValue { get; set; }

		public string InstrumentationKey { get; set; }

		public string AppInsightsLogLevel { get; set; }

		public bool DetectBlankScreen { get; set; }
		public int DetectBlankScreenIntervalSeconds { get; set; }
		public double DetectBlankScreenPercentage { get; set; }
		public int DetectBlankScreenRestartKioskAfterMinutes { get; set; }

		public ReceiptSettings ReceiptSettings { get; set; }

		#region supported receipt types

		[Required]
		private readonly string SupportedReceiptTypesRegularExpression = $"^{ReceiptTypes.CashReceipt}$|^{ReceiptTypes.OrderConfirmation}$";

		/// <summary>
		/// Keeps, in input order, each comma-separated entry that matches a known type exactly:
		/// 'cashreceipt,foo,orderconfirmation' yields 'cashreceipt,orderconfirmation', an entry
		/// with a space such as ' cashreceipt' is dropped, and an empty string yields an empty
		/// string.
		/// </summary>
		private string ValidateSupportedReceiptTypes(string inTypes)
		{
			var typeArray = inTypes.Split(',');

			var validTypes=new System.Collections.Generic.List<string>();

			foreach (var type in typeArray)
			{
				if (Regex.IsMatch(type, SupportedReceiptTypesRegularExpression))
				{
					validTypes.Add(type);
				}
			}

			return string.Join(",", validTypes.ToArray());
		}

		/// <summary>
		/// Stores the text as assigned; unknown entries stay here but never come back out of the
		/// getter.
		/// </summary>
		private string _SupportedReceiptTypes;
		public string SupportedReceiptTypes
		{
			get => ValidateSupportedReceiptTypes(_SupportedReceiptTypes);
			set => _SupportedReceiptTypes = value;
		}
		#endregion

		public string MonitorsJson { get; set; }
		public static class ReceiptTypes
		{
			public const string CashReceipt = "cashreceipt";
			public const string OrderConfirmation = "orderconfirmation";
		}

		public static class Statuses
		{
			public const string Open = "Open";
			public const string Closed = "Closed";
			public const string Opening = "Opening";
			public const string Closing = "Closing";
		}

		public bool DetectBlankScreenRestartKiosk { get; set; }

		public int TelemetryInterval { get; set; }

		public string IntrusionDetectorName { get; set; }

		/// <summary>
		/// Per-printer options that stay null until assigned; a new instance starts with IBM437
		/// encoding, an empty control code, a 15000 printing timeout and PaperCutOverride set to
		/// Disabled.
		/// </summary>
		public class PrinterSettings
		{
			public PrinterSettings()
			{
				Encoding = "IBM437";
				PrinterControlCode = "";
				TimeoutPrinting = 15000;
				MonitorInterval = 60*1000;
				MonitorStartupDelay = 60*1000;

				PaperCutOverride = "Disabled";
			}

			public string PrinterQueueName { get; set; }
			public string Encoding { get; set; }
			public string PrinterControlCode { get; set; }
			public int TimeoutPrinting { get; set; }
			public long MonitorInterval { get; set; }
			public double MonitorStartupDelay { get; set; }

			/// <summary>
			/// Only Disabled, Full or Partial pass validation.
			/// </summary>
			[RegularExpression("^Disabled$|^Full$|^Partial$")]
			public string PaperCutOverride { get; set; }
		}

	}
}
