/*
 * Loads a whole text file into the inherited character buffer so the ANTLR lexer can read it, and
 * reports the file name as the source name.
 */
using System.IO;
using System.Text;

namespace Antlr4.Runtime
{
    public class AntlrFileStream : AntlrInputStream
    {
        protected internal string fileName;

        public AntlrFileStream(string fileName) : this(fileName, null) { }
        public AntlrFileStream(string fileName, Encoding encoding)
        {
            this.fileName = fileName;
            // Reading happens inside the constructor, so a missing or unreadable file makes
            // construction throw.
            Load(fileName, encoding);
        }

        public virtual void Load(string fileName, Encoding encoding)
        {
            // A null name loads nothing and leaves the inherited data and n unchanged.
            if (fileName == null)
            {
                return;
            }
            string content;
            if (encoding != null)
            {
                content = File.ReadAllText(fileName, encoding);
            }
            else
            {
                // Without an encoding, File.ReadAllText detects a byte-order mark and otherwise
                // reads UTF-8.
                content = File.ReadAllText(fileName);
            }
            data = content.ToCharArray();
            n = data.Length;
        }

        public override string SourceName
        {
            get
            {
                return fileName;
            }
        }
    }
}
