/*
 * Desired version and package location named by IoTHubPropertyName; both are Required, and the
 * empty constructor leaves them null until assigned.
 */
using System.ComponentModel.DataAnnotations;

namespace TORMEVEL.Contracts
{
    public class DesiredVersionSettings
    {
        public const string IoTHubPropertyName = "Version";

		#region Constructors
		public DesiredVersionSettings()
		{
		}

		#endregion Constructors

		[Required, RegularExpression(@"^.+$")]
        public string Version { get; set; }

        [Required, RegularExpression(@"^.+$")]
        public string PackageUri { get; set; }
    }
}
