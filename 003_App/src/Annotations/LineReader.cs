using System.IO;
using System.Text;

namespace Annotations
{
    public class LineReader : BinaryReader {

        public LineReader(Stream input) : this(input, Encoding.UTF8, false) { }
        public LineReader(Stream input, Encoding encoding) : this(input, encoding, false) { }
        public LineReader(Stream input, Encoding encoding, bool leaveOpen) : base(input, encoding, leaveOpen){}

        /// <summary>
        /// Reads a line of text from the file.  A line is terminated by '\n' or "\r\n".  Returns null if it encounters the end of file.
        /// </summary>
        /// <returns></returns>
        public string ReadLine() {
            StringBuilder sb = new StringBuilder();
            while (true) {
                int nb = this.Read();
                if (nb == -1) {
                    if (sb.Length > 0)
                        return sb.ToString();
                    else
                        return null;        // EOF, no more text
                } else {
                    char ch = (char)nb;
                    if (ch == '\n') {
                        if (sb.Length > 0 && sb[sb.Length - 1] == '\r')
                            sb.Remove(sb.Length - 1, 1);
                        return sb.ToString();
                    } else
                        sb.Append(ch);
                }
            }
        }
    }
}
