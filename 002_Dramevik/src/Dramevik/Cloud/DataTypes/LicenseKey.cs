/*
 * Holds the PEM key pair that LicenseSigner generates, signs with and validates.
 */
using App.Text;

namespace Dramevik.Cloud.DataTypes
{
    internal class LicenseKey 
    {
        public string PrivateKey_PEM { get; init; } = StringTable.GetText1();
        public string PublicKey_PEM { get; init; } = StringTable.GetText1();
    }
}
