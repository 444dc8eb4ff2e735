namespace Text
{
    /// <summary>
    /// Fills the text table. Its texts are not held in the source: they ship as the embedded resource
    /// <c>Text.StringTable.bin</c> (the UTF-8 bytes that the offsets point into), which the first commit lacks;
    /// without it every entry reads as an empty string.
    /// </summary>
    internal partial class StringTable
    {
        private const int EntryCount = 1024;

        static StringTable()
        {
            Strings = new string[EntryCount];
            using var stream = typeof(StringTable).Assembly.GetManifestResourceStream("Text.StringTable.bin");
            if (stream == null)
            {
                System.Array.Fill(Strings, string.Empty);
                Utf8Data = System.Array.Empty<byte>();
                return;
            }

            Utf8Data = new byte[stream.Length];
            stream.ReadExactly(Utf8Data);
        }
    }
}
