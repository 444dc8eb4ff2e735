using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramevik.Cloud.DataTypes;
using App.Text;

namespace Licensing
{
    internal class LicenseSigner
    {
        static readonly HashAlgorithmName HashAlgorithm = HashAlgorithmName.SHA512;
        static readonly ECCurve Curve = ECCurve.NamedCurves.nistP256;

        internal static bool Verify(Dramevik.Cloud.DataTypes.SignedLicense license, string publicKeyPem)
        {
            var data = Convert.FromBase64String(license.Data_Base64);
            var signature = Convert.FromBase64String(license.Signature_Base64);
            using (var ecdsa = ECDsa.Create())
            {
                ecdsa.ImportFromPem(publicKeyPem);
                return ecdsa.VerifyData(data, signature, HashAlgorithm);
            }

        }
        internal static Dramevik.Cloud.DataTypes.LicenseData ReadLicenseData(Dramevik.Cloud.DataTypes.SignedLicense license)
        {
            var data = Convert.FromBase64String(license.Data_Base64);
            var licenseData = JsonSerializer.Deserialize<Dramevik.Cloud.DataTypes.LicenseData>(data);
            return licenseData;
        }
        internal static (Dramevik.Cloud.DataTypes.SignedLicense License, bool Valid, string ErrorText) Sign(Dramevik.Cloud.DataTypes.LicenseData licenseData, Dramevik.Cloud.DataTypes.LicenseKey licenseKey)
        {
            try
            {
                var json = JsonSerializer.Serialize(licenseData);
                var data = Encoding.UTF8.GetBytes(json);
                var dataBase64 = Convert.ToBase64String(data);

                using (var ecdsa = ECDsa.Create())
                {
                    ecdsa.ImportFromPem(licenseKey.PublicKey_PEM);
                    ecdsa.ImportFromPem(licenseKey.PrivateKey_PEM);

                    var signature = ecdsa.SignData(data, HashAlgorithm);
                    var signatureBase64 = Convert.ToBase64String(signature);

                    var signedLicense = new Dramevik.Cloud.DataTypes.SignedLicense()
                    {
                        Data_Base64 = dataBase64,
                        Signature_Base64 = signatureBase64
                    };

                    var verified = Verify(signedLicense, licenseKey.PublicKey_PEM);
                    if (!verified)
                    {
                        return (signedLicense, false, StringTable.GetText0());
                    }
                    return (signedLicense, true, StringTable.GetText1());
                }
            }
            catch
            {
                return (new Dramevik.Cloud.DataTypes.SignedLicense(), false, StringTable.GetText2());
            }
        }
        internal static (Dramevik.Cloud.DataTypes.LicenseKey Key, bool Valid, string ErrorText) ValidateLicenseKey(string licenseKeyJson)
        {
            try
            {
                var licenseKey = JsonSerializer.Deserialize<Dramevik.Cloud.DataTypes.LicenseKey>(licenseKeyJson);
                if (licenseKey == null)
                {
                    return (licenseKey, false, StringTable.GetText3());
                }
                if (string.IsNullOrWhiteSpace(licenseKey.PublicKey_PEM) || string.IsNullOrWhiteSpace(licenseKey.PrivateKey_PEM))
                {
                    return (licenseKey, false, StringTable.GetText4());
                }

                try
                {
                    Dramevik.Cloud.DataTypes.LicenseData testData = new();
                    var signed = Sign(testData, licenseKey);
                    var verified = Verify(signed.License, licenseKey.PublicKey_PEM);
                    if (verified)
                    {
                        return (licenseKey, true, StringTable.GetText1());
                    }
                    return (licenseKey, false, StringTable.GetText5());

                }
                catch
                {
                    return (licenseKey, false, StringTable.GetText6());
                }


            }
            catch
            {
                return (new Dramevik.Cloud.DataTypes.LicenseKey(), false, StringTable.GetText7());
            }
        }
        internal static Dramevik.Cloud.DataTypes.LicenseKey GenerateKeyPair()
        {
            using (var ecdsa = ECDsa.Create(Curve))
            {
                Dramevik.Cloud.DataTypes.LicenseKey licenseKey = new()
                {
                    PublicKey_PEM = ecdsa.ExportSubjectPublicKeyInfoPem(),
                    PrivateKey_PEM = ecdsa.ExportPkcs8PrivateKeyPem()
                };
                return licenseKey;
            }
        }
    }
}

namespace Licensing
{
    internal class RegistrationClient
    {
        static readonly HttpClient Http = new HttpClient();
        const string ProjectName = "galbevik-production";
        internal const string DefaultServerAddress = "localhost:8080";
        private string BaseAddress
        {
            get { return StringTable.GetText12(); }
        }
        internal RegistrationClient()
        {
            ServerAddress = BaseAddress + StringTable.GetText13();
            RegistrationHandler = RegisterAsync;
            ClientLabel = BaseAddress + StringTable.GetText14();
        }
        internal string ServerAddress { get; set; }
        internal Func<UserRegistration_Input, CancellationToken, Task<OperationResult<UserRegistration_Output>>> RegistrationHandler { get; set; }
        internal string ClientLabel { get; set; }
        private async Task<OperationResult<UserRegistration_Output>> RegisterAsync(UserRegistration_Input input, CancellationToken token)
        {
            return await PostAndReadAsync<UserRegistration_Output, UserRegistration_Input>(ServerAddress, input, token);
        }
        private static async Task<OperationResult<TOutput>> PostAndReadAsync<TOutput, TInput>(string url, TInput input, CancellationToken token) where TOutput : class
        {
            try
            {
                var options = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = null // Keep PascalCase
                };

                var response = await Http.PostAsJsonAsync(url, input, options, token);
                response.EnsureSuccessStatusCode();

                var output = await response.Content.ReadFromJsonAsync<TOutput>();
                if (output != null)
                {
                    return new OperationResult<TOutput>(output, true, StringTable.GetText1());
                }

                return new OperationResult<TOutput>(default, false, StringTable.GetText204());
            }
            catch (HttpRequestException httpException)
            {
                return new OperationResult<TOutput>(default, false, StringTable.GetText205() + httpException.Message);
            }
            catch (JsonException jsonException)
            {
                return new OperationResult<TOutput>(default, false, StringTable.GetText206() + jsonException.Message);
            }
            catch (Exception exception)
            {
                return new OperationResult<TOutput>(default, false, StringTable.GetText207() + exception.Message);
            }
        }
    }
}

namespace Licensing
{
    internal class OperationResult<T0> where T0 : class
    {
        internal OperationResult(T0 value, bool succeeded, string errorText)
        {
            Value = value;
            Succeeded = succeeded;
            ErrorText = errorText;
        }
        internal T0 Value { get; private init; }
        internal bool Succeeded { get; private init; }
        internal string ErrorText { get; private init; } = StringTable.GetText1();
    }
}

namespace Licensing
{
    [System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class VersionInfo
    {
        internal const string BuildConfiguration = "Release";

        internal const string AssemblyVersion = "0.3.7.4";

        internal const string InformationalVersion = "0.3.7.4+107598eb70";

        internal const string PackageName = "Dramevik.Base";

        internal const string AssemblyName = "Dramevik.Base";

        internal static readonly DateTime CommitDate = new DateTime(639245792050000000L, DateTimeKind.Utc);

        internal const string PackageVersion = "0.3.7.4";

        internal const string CommitHash = "107598eb7022e037ba6239cf64392003d3843d0c";

        internal const bool IsDirty = false;

        internal const string ProductName = "Dramevik.Base";

        internal static readonly DateTime VersionDate = CommitDate;

        internal const bool IsPrerelease = IsDirty;
    }
}

namespace Licensing
{
    /// <summary>
    /// Utility for encrypting/decrypting text using AES CBC mode.
    /// </summary>
    public static class AesCrypto
    {
        /// <summary>
        /// Generates a Base64-encoded 256-bit AES key.
        /// </summary>
        /// <returns>Base64 string of the AES key</returns>
        public static string GenerateKeyBase64()
        {
            var key = GenerateKey();
            return Convert.ToBase64String(key);
        }

        /// <summary>
        /// Get an Aes Key.
        /// </summary>
        /// <returns>the Aes key as a byte array</returns>
        public static byte[] GenerateKey()
        {
            using (var aes = Aes.Create())
            {
                return aes.Key;
            }
        }

        /// <summary>
        /// Encrypts a string using AES CBC mode.
        /// </summary>
        /// <param name="plainText">The content to encrypt</param>
        /// <param name="keyBase64">Base64-encoded 256-bit key</param>
        /// <returns>Base64 string containing IV and ciphertext</returns>
        public static string Encrypt(string plainText, string keyBase64)
        {
            return Encrypt(plainText, Convert.FromBase64String(keyBase64));
        }

        /// <summary>
        /// Encrypts a string using AES CBC mode.
        /// </summary>
        /// <param name="plainText">The content to encrypt</param>
        /// <param name="key">32-byte AES key</param>
        /// <returns>Base64 string containing IV and ciphertext</returns>
        /// <exception cref="ArgumentNullException">The string to encrypt was null or empty</exception>
        /// <exception cref="ArgumentException">The key is null or not 32 bytes in length</exception>
        public static string Encrypt(string plainText, byte[] key)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                throw new ArgumentNullException(StringTable.GetText8());
            }            
            
            if (key == null || key.Length != 32)
            {
                throw new ArgumentException(StringTable.GetText9());
            }

            byte[] encrypted;

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateIV();

                byte[] iv = aes.IV;
                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, iv);

                using var memoryStream = new MemoryStream();
                memoryStream.Write(iv, 0, iv.Length);

                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    using var writer = new StreamWriter(cryptoStream);
                    writer.Write(plainText);
                }

                encrypted = memoryStream.ToArray();
            }

            return Convert.ToBase64String(encrypted);
        }


        /// <summary>
        /// Decrypts a string using AES CBC mode.
        /// </summary>
        /// <param name="cipherTextBase64">The Base64-encoded encrypted string</param>
        /// <param name="keyBase64">Base64-encoded 256-bit key</param>
        /// <returns>The original plain string</returns>
        public static string Decrypt(string cipherTextBase64, string keyBase64)
        {
            return Decrypt(cipherTextBase64, Convert.FromBase64String(keyBase64));
        }

        /// <summary>
        /// Decrypts a string using AES CBC mode.
        /// </summary>
        /// <param name="cipherTextBase64">The Base64-encoded encrypted string</param>
        /// <param name="key">32-byte AES key</param>
        /// <returns>The original plain string</returns>
        /// <exception cref="ArgumentNullException">The string to decrypt was null or empty</exception>
        /// <exception cref="ArgumentException">The key is null or not 32 bytes in length</exception>
        public static string Decrypt(string cipherTextBase64, byte[] key)
        {
            if (string.IsNullOrEmpty(cipherTextBase64))
            {
                throw new ArgumentNullException(StringTable.GetText10());
            }

            if (key == null || key.Length != 32)
            {
                throw new ArgumentException(StringTable.GetText9());
            }

            var allBytes = Convert.FromBase64String(cipherTextBase64);

            string plainText = null;

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(allBytes, 0, iv, 0, iv.Length);
                aes.IV = iv;

                byte[] cipherBytes = new byte[allBytes.Length - iv.Length];
                Array.Copy(allBytes, iv.Length, cipherBytes, 0, cipherBytes.Length);

                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using var memoryStream = new MemoryStream(cipherBytes);
                using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    using var reader = new StreamReader(cryptoStream);
                    plainText = reader.ReadToEnd();
                }
            }

            return plainText;

        }
    }


}

namespace Licensing
{
    public static class EmailValidator
    {
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            string trimmed = email.Trim();

            try
            {
                var address = new MailAddress(trimmed);
                return address.Address == trimmed;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (Exception exception)
            {
                Console.WriteLine(StringTable.GetText11() + exception.Message);

                return false;
            }
        }
    }

}
