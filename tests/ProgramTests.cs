/*
 * Runs the built XMLParser executable as a separate process under mono and checks everything it
 * writes to standard output. Each test writes an ActionList.xml into a fresh temp folder with
 * MakeFolder, passes that folder to Run, and compares the output exactly. The expected text is
 * built with CaptureLine. Both CaptureLine and Run depend on ExePath.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace XMLParser.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The path comes from the assembly metadata entry keyed XMLParserExe. Single throws when
        /// that entry is missing or repeated, so type initialization fails and every test fails
        /// with it.
        /// </summary>
        static readonly string ExePath = Path.GetFullPath(typeof(ProgramTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "XMLParserExe").Value);

        // Starts XMLParser.exe under mono, answers its key prompt and returns standard output.
        static string Run(params string[] args)
        {
            // Only standard input and output are redirected, so anything the program writes to
            // standard error is not compared.
            var info = new ProcessStartInfo("mono")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.ArgumentList.Add(ExePath);
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using var process = Process.Start(info);
            // Closing input right after the single key lets the child's read see end of input
            // instead of an open pipe.
            process.StandardInput.Write("x");
            process.StandardInput.Close();
            // Output is read to the end before WaitForExit, so the child cannot stall on a full
            // output pipe while the test waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        // Makes a temp folder holding the given ActionList.xml text (none when null).
        static string MakeFolder(string actionList)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            if (actionList != null)
            {
                File.WriteAllText(Path.Combine(folder, "ActionList.xml"), actionList);
            }
            return folder;
        }

        /// <summary>
        /// For example, P1 and Foo give a capture from "&lt;folder&gt;\P1" to
        /// "&lt;folder&gt;\Foo.esd", with Foo also as the last two quoted arguments. The
        /// backslashes are expected even under mono.
        /// </summary>
        static string CaptureLine(string folder, string packagePath, string id)
        {
            return string.Format(
                "\"{0}\\bin64\\wimlib-imagex.exe\" capture \"{1}\\{2}\" \"{1}\\{3}.esd\" --compress=LZX:15 --check --no-acls --norpfix \"{3}\" \"{3}\"",
                Path.GetDirectoryName(ExePath), folder, packagePath, id);
        }

        [Fact]
        public void NoArgumentPrintsUsage()
        {
            string output = Run();

            Assert.StartsWith("USAGE:\n\tXMLParser [XmlFilePath]\n", output);
            Assert.EndsWith("Press any key to exit...\n", output);
        }

        // Between the two Expanded packages stands another package, or a comment; neither gives a line.
        [Theory]
        [InlineData("<Package Id=\"Skip\" PackageType=\"Compressed\" PackagePath=\"P2\" />")]
        [InlineData("<!-- a comment -->")]
        public void ExpandedPackagesBecomeCaptureLines(string otherChild)
        {
            string folder = MakeFolder(
                "<ActionList><Media>" +
                "<Package Id=\"Foo\" PackageType=\"Expanded\" PackagePath=\"P1\" />" +
                otherChild +
                "<Package Id=\"Bar\" PackageType=\"Expanded\" PackagePath=\"P3\" />" +
                "</Media></ActionList>");

            // Each Expanded package gives its line and then a blank line, in document order.
            string expected = "@echo off\n" +
                CaptureLine(folder, "P1", "Foo") + "\n\n" +
                CaptureLine(folder, "P3", "Bar") + "\n\n";
            Assert.Equal(expected, Run(folder));
        }

        /// <summary>
        /// With null no file is written, and the unterminated document draws the same message as a
        /// missing file.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("<ActionList><Media>")]
        public void MissingOrMalformedActionListIsReported(string actionList)
        {
            Assert.Equal("Could not locate ActionList.xml\n\nPress any key to exit...\n", Run(MakeFolder(actionList)));
        }

        [Fact]
        public void ActionListWithoutMediaIsReported()
        {
            string output = Run(MakeFolder("<ActionList><Downloads /></ActionList>"));

            Assert.Equal("Could not locate the tag \"Media\" in ActionList.xml\n\nPress any key to exit...\n", output);
        }

        [Fact]
        public void PercentIsDoubledAndQuoteDroppedInCaptureLine()
        {
            // The single-quoted PackagePath holds a double quote. The expected path is P1, and
            // 50%x is expected as 50%%x.
            string folder = MakeFolder(
                "<ActionList><Media>" +
                "<Package Id=\"50%x\" PackageType=\"Expanded\" PackagePath='P\"1' />" +
                "</Media></ActionList>");

            Assert.Equal("@echo off\n" + CaptureLine(folder, "P1", "50%%x") + "\n\n", Run(folder));
        }

        [Fact]
        public void EmptyMediaGivesEchoOffAlone()
        {
            // With no packages, only the header line is printed.
            Assert.Equal("@echo off\n", Run(MakeFolder("<ActionList><Media></Media></ActionList>")));
        }
    }
}
