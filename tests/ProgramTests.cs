/*
 * Runs the ViewNzb program's entry point on gzip-compressed NZB files and checks the text it
 * writes to the console. Each test instance gets its own temporary folder, which Dispose deletes
 * along with everything the test wrote into it. Run swaps Console.Out for a StringWriter and
 * returns what was captured. WriteNzb writes XML as a compressed file in that folder and returns
 * its path.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace ViewNzb.Tests
{
    public class ProgramTests : IDisposable
    {
        const string FirstNzb =
            "<nzb><head><meta type=\"title\">First</meta></head>" +
            "<file x-file-number=\"1\" x-file-name=\"a.rar\" x-part-count=\"2\"><groups><group>alt.binaries.test</group><group>alt.other</group></groups>" +
            "<segments><segment bytes=\"1000\">a1</segment><segment bytes=\"234\">a2</segment></segments></file>" +
            "<file x-file-number=\"2\" x-file-name=\"b.par2\" x-part-count=\"1\"><groups><group>alt.binaries.test</group></groups>" +
            "<segments><segment bytes=\"2000\">b1</segment></segments></file></nzb>";

        /// <summary>
        /// The expected summary line has four tab-separated fields: the title, the first group, the
        /// total segment bytes (1000+234+2000=3,234) and the file name.
        /// </summary>
        const string FirstLine = "First\talt.binaries.test\t3,234\tfirst.nzb.gz";

        readonly DirectoryInfo folder = Directory.CreateTempSubdirectory();

        public void Dispose()
        {
            folder.Delete(true);
        }

        static string Run(params string[] args)
        {
            // Sets the invariant culture so that thousands are separated by a comma, giving
            // "3,234" on any machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main takes a string[], so args is wrapped in an object[] and passed as its one
                // parameter.
                Assembly.Load("ViewNzb").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring the original writer in finally means a failing run does not leave
                // later tests writing into a stale StringWriter.
                Console.SetOut(original);
            }
            return output.ToString();
        }

        string WriteNzb(string name, string xml)
        {
            string path = Path.Combine(folder.FullName, name);
            using (Stream fileStream = File.Create(path))
            {
                // Disposing the writer also disposes the GZipStream, which completes the
                // compressed data before the file is closed.
                using (StreamWriter writer = new StreamWriter(new GZipStream(fileStream, CompressionMode.Compress)))
                {
                    writer.Write(xml);
                }
            }
            return path;
        }

        [Fact]
        public void FilePrintsSummaryLine()
        {
            string path = WriteNzb("first.nzb.gz", FirstNzb);

            Assert.Equal(FirstLine + Environment.NewLine, Run(path));

            // The same document in the NZB XML namespace must give the same line.
            string standard = WriteNzb("standard.nzb.gz",
                FirstNzb.Replace("<nzb>", "<nzb xmlns=\"http://www.newzbin.com/DTD/2003/nzb\">"));
            Assert.Equal(FirstLine.Replace("first", "standard") + Environment.NewLine, Run(standard));
        }

        [Fact]
        public void FolderPrintsOneLinePerNzbGz()
        {
            WriteNzb("first.nzb.gz", FirstNzb);
            WriteNzb("second.nzb.gz", "<nzb><head><meta type=\"title\">Second</meta></head>" +
                "<file><groups><group>alt.second</group></groups><segments><segment bytes=\"5\">s1</segment></segments></file></nzb>");
            File.WriteAllText(Path.Combine(folder.FullName, "notes.txt"), "not an nzb");

            string[] lines = Run(folder.FullName).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // Sorting makes the check independent of the order the folder is listed in; notes.txt
            // must add no line.
            Array.Sort(lines, StringComparer.Ordinal);

            Assert.Equal(new[] { FirstLine, "Second\talt.second\t5\tsecond.nzb.gz" }, lines);
        }

        [Fact]
        public void FilesOptionPrintsLinePerFile()
        {
            string first = WriteNzb("first.nzb.gz", FirstNzb);
            string bare = WriteNzb("bare.nzb.gz",
                "<nzb><file><groups><group>alt.bare</group></groups><segments><segment>s1</segment></segments></file></nzb>");

            // With -f, each file adds its number, name, part count and summed segment bytes
            // (1000+234=1,234).
            Assert.Equal(FirstLine + Environment.NewLine +
                "\t1\ta.rar\t2\t1,234\r\n\t2\tb.par2\t1\t2,000\r\n" + Environment.NewLine, Run(first, "-f"));
            // With no title and no bytes attributes, the title, number, name and part count are
            // empty and the sizes are 0.
            Assert.Equal("\talt.bare\t0\tbare.nzb.gz" + Environment.NewLine +
                "\t\t\t\t0\r\n" + Environment.NewLine, Run(bare, "-f"));
        }

        [Fact]
        public void MistakesPrintMessages()
        {
            Assert.Equal("No file specified" + Environment.NewLine, Run());
            Assert.Equal("Error in path, not found." + Environment.NewLine,
                Run(Path.Combine(folder.FullName, "no-such-folder", "a.nzb.gz")));
        }
    }
}
