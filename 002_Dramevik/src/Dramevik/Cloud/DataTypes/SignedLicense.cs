/*
 * Pairs base64 license JSON with an ECDSA signature over those bytes, made by LicenseSigner.Sign
 * and checked by Verify.
 */
using App.Text;

namespace Dramevik.Cloud.DataTypes
{
    internal class SignedLicense 
    {
        internal static SignedLicense Empty = new SignedLicense();
        public string Data_Base64 { get; init; } = StringTable.GetText1();
        public string Signature_Base64 { get; init; } = StringTable.GetText1();
    }
}
