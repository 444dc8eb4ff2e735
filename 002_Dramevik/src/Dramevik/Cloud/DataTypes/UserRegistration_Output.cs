/*
 * Response that RegistrationClient reads after a registration post, giving a status, error text
 * and any granted licenses.
 */
using System.Text.Json.Serialization;
using App.Text;

namespace Dramevik.Cloud.DataTypes
{
    internal class UserRegistration_Output
    {
        public ResultStatus Result { get; init; } = ResultStatus.Error;
        public string ErrorText { get; init; } = StringTable.GetText1();
        public SignedLicenseSet Licenses { get; init; } = new();

        /// <summary>
        /// Read and written by name, so renaming members breaks the wire format; Error is the
        /// property default.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public enum ResultStatus
        {
            Error = 0,
            IncorrectOrExpiredValidationCode,
            ValidationRequired,
            ValidationEmailSent,
            LicensesGranted
        }
    }
}
