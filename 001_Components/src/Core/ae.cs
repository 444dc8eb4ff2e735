namespace Core
{
    /// <summary>
    /// The public key (PEM) that the product's licences are signed with, handed to the licensing part when the
    /// plug-in loads. Like the text table, it is not held in the source: it ships as the embedded resource
    /// <c>Core.LicensePublicKey.pem</c>, which the first commit lacks; without it no licence verifies.
    /// </summary>
    internal static class ae
    {
        internal static string Da => Read("Core.LicensePublicKey.pem");

        private static string Read(string name)
        {
            using var stream = typeof(ae).Assembly.GetManifestResourceStream(name);
            return stream == null ? string.Empty : new System.IO.StreamReader(stream).ReadToEnd();
        }
    }
}
