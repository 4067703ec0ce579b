/*
 * Checks that AntlrFileStream reads a file's text and reports the file's path as its source name.
 */
using System.IO;
using Antlr4.Runtime;
using Xunit;

namespace Vallarex.Arca.PercEng.Tests
{
    public class AntlrFileStreamTests
    {
        [Fact]
        public void LoadsTheFileAndReportsItsNameAsSourceName()
        {
            // GetTempFileName creates an empty file, which WriteAllText then fills with a discount
            // string.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "10+5");

            var stream = new AntlrFileStream(path);

            Assert.Equal(path, stream.SourceName);
            Assert.Equal("10+5", stream.ToString());
            File.Delete(path);
        }
    }
}
