/*
 * Reads ActionList.xml from the folder named by the first argument and prints, to the console, a
 * batch script that runs wimlib-imagex capture once for each child of the first Media element
 * whose PackageType is "Expanded". Main loads the document, reads Id and PackagePath from each
 * such child, copies them onto a fresh ShellCommand from GetShellCommandTemplate, and then prints
 * "@echo off" followed by each command from CreateCommand, in document order. ShellCommand
 * assembles the quoted command line and passes each text value through EscapeForBatch. The other
 * static helpers read the same document to list Media attributes or sum Payload download sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Reflection;
using System.Text;
using System.Xml;

namespace XMLParser
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no argument, only the usage text is shown, and the program waits for a key
            // before exiting.
            if (args.Length < 1)
            {
                Console.WriteLine("USAGE:\n\tXMLParser [XmlFilePath]");
                Console.WriteLine("\nExample:");
                Console.WriteLine("\tXMLParser C:\\UUPtoISO\\UUPs");
                WaitForUserInput();
                return;

            }

            ShellCommand scTemplate = GetShellCommandTemplate(args[0]);
            // The file name is joined with a backslash, so "C:\UUPtoISO\UUPs" gives
            // "C:\UUPtoISO\UUPs\ActionList.xml"; a trailing backslash in the argument gives a
            // doubled one.
            string actionListPath = string.Format("{0}\\ActionList.xml", args[0]);
            XmlDocument doc = new XmlDocument();
            
            // Any load failure, whether a missing file or malformed XML, produces the same "Could
            // not locate" message.
            try
            {
                doc.Load(actionListPath);
            }
            catch(Exception)
            {
                Console.WriteLine("Could not locate ActionList.xml");
                WaitForUserInput();
                return;
            }

            // Process the expanded media files
            var mediaPackages = GetNodes(doc, "Media");
            // GetNodes returns null rather than an empty list, so after this check indexing [0] is
            // within range.
            if (mediaPackages == null)
            {
                Console.WriteLine("Could not locate the tag " + "\"Media\"" + " in ActionList.xml");
                WaitForUserInput();
                return;
            }
            // Only the direct children of the first Media element are examined; later Media
            // elements and deeper descendants are ignored.
            var mediaList = mediaPackages[0].ChildNodes;
            var shellCommands = new List<ShellCommand>();
            foreach(XmlNode mediaPackage in mediaList)
            {
                // A non-element child such as a comment or whitespace node has null Attributes,
                // and is skipped like any entry that is not an Expanded package.
                var packageAttributes = mediaPackage.Attributes;
                if (packageAttributes == null)
                {
                    continue;
                }
                // An attribute that is missing stays empty, and CreateCommand then emits empty
                // path or name segments for it.
                string packagePath = "";
                string packageName = "";
                string packageType = "";
               
                foreach(XmlAttribute packageAttribute in packageAttributes)
                {
                    if(packageAttribute.Name == "PackageType")
                    {
                        packageType = packageAttribute.Value;
                    }
                    // doesn't matter if this is espd or whatever
                    if(packageAttribute.Name == "Id")
                    {
                        packageName = packageAttribute.Value;
                    }

                    if(packageAttribute.Name == "PackagePath")
                    {
                        packagePath = packageAttribute.Value;
                    }
                }

                // The comparison is exact and case-sensitive, so "expanded" produces no command.
                if(packageType == "Expanded")
                {
                    // Each package gets its own template instance with its own Options list, so
                    // setting the folder and name here affects no other command.
                    var shellCommand = GetShellCommandTemplate(args[0]);
                    shellCommand.PackageFolderName = packagePath;
                    shellCommand.PackageName = packageName;
                    shellCommands.Add(shellCommand);
                }
            }

            // The script is written to standard output, and on this path nothing waits for a key.
            // Each command is followed by a blank line because the format adds "\n" before
            // WriteLine's own line break.
            Console.WriteLine("@echo off");
            foreach (var sc in shellCommands)
            {
                Console.WriteLine(string.Format("{0}\n", sc.CreateCommand()));
            }
        }


        /// <summary>
        /// Turns an empty match into null so callers can test one value; on a match, the full list
        /// in document order is returned.
        /// </summary>
        static XmlNodeList GetNodes(XmlDocument doc, string nodeName)
        {
            XmlNodeList nodeList = doc.GetElementsByTagName(nodeName);
            if(nodeList.Count < 1)
            {
                return null;
            }
            return nodeList;
        }

        static XmlAttributeCollection GetAttributes(XmlNode node)
        {
            return node.Attributes;
        }

        /// <summary>
        /// Prints the name and every attribute of each child of the first Media element. Missing
        /// tags or children end the method after a key press.
        /// </summary>
        static void GetMediaList(XmlDocument doc)
        {
            // Loop over the media list
            XmlNodeList mediaNodeList = doc.GetElementsByTagName("Media");
            if (mediaNodeList.Count < 1)
            {
                Console.WriteLine("Could not locate the tag "+ "\"Media\"" + " in ActionList.xml");
                WaitForUserInput();
                return;
            }

            var mediaChildList = mediaNodeList[0].ChildNodes;
            if (mediaChildList.Count < 1)
            {
                Console.WriteLine("\"Media\" does not contain any packages to process");
                WaitForUserInput();
                return;
            }

            foreach(XmlNode mediaNode in mediaChildList)
            {
                var	attributeList = mediaNode.Attributes;
                if(attributeList == null || attributeList.Count < 1)
                {
                    Console.WriteLine(string.Format("\"{0}\" did not contain any attributes, skipping", mediaNode.Name));
                    continue;
                }

                Console.WriteLine(string.Format("Node name = {0}", mediaNode.Name));
                foreach(XmlAttribute attribute in attributeList)
                {
                    Console.WriteLine(string.Format("\t{0} = {1}", attribute.Name, attribute.Value));
                }
                
            }

            // The total counts every child, including the nodes skipped above for having no
            // attributes.
            Console.WriteLine(string.Format("Total Nodes: {0}", mediaChildList.Count));
        }

        /// <summary>
        /// ReadKey(true) consumes the key without echoing it to the console.
        /// </summary>
        static void WaitForUserInput()
        {
            Console.WriteLine("\nPress any key to exit...");
            Console.ReadKey(true);
        }

        /// <summary>
        /// Reads the same way as GetMediaList, printing each Media child's attributes and the child
        /// count.
        /// </summary>
        static void ProcessMedia(XmlDocument doc)
        {
            // Loop over the media list
            XmlNodeList mediaNodeList = doc.GetElementsByTagName("Media");
            if (mediaNodeList.Count < 1)
            {
                Console.WriteLine("Could not locate the tag " + "\"Media\"" + " in ActionList.xml");
                WaitForUserInput();
                return;
            }

            var mediaChildList = mediaNodeList[0].ChildNodes;
            if (mediaChildList.Count < 1)
            {
                Console.WriteLine("\"Media\" does not contain any packages to process");
                WaitForUserInput();
                return;
            }

            foreach (XmlNode mediaNode in mediaChildList)
            {
                var attributeList = mediaNode.Attributes;
                if (attributeList == null || attributeList.Count < 1)
                {
                    Console.WriteLine(string.Format("\"{0}\" did not contain any attributes, skipping", mediaNode.Name));
                    continue;
                }

                Console.WriteLine(string.Format("Node name = {0}", mediaNode.Name));
                foreach (XmlAttribute attribute in attributeList)
                {
                    Console.WriteLine(string.Format("\t{0} = {1}", attribute.Name, attribute.Value));
                }

            }

            Console.WriteLine(string.Format("Total Nodes: {0}", mediaChildList.Count));
        }

        /// <summary>
        /// Sums the DownloadSize attribute of every Payload element directly under each attributed
        /// child of the first Downloads element, then prints the package count and that sum.
        /// </summary>
        static void ProcessDownloads(XmlDocument doc)
        {
            // Loop over the download list
            XmlNodeList downloadNodeList = doc.GetElementsByTagName("Downloads");
            if (downloadNodeList.Count < 1)
            {
                Console.WriteLine("Could not locate the tag " + "\"Downloads\"" + " in ActionList.xml");
                WaitForUserInput();
                return;
            }

            var downloadChildList = downloadNodeList[0].ChildNodes;
            if (downloadChildList.Count < 1)
            {
                Console.WriteLine("\"Downloads\" does not contain any packages to process");
                WaitForUserInput();
                return;
            }
            ulong totalBytesToDownload = 0;
            foreach (XmlNode downloadNode in downloadChildList)
            {
                var attributeList = downloadNode.Attributes;
                if (attributeList == null || attributeList.Count < 1)
                {
                    Console.WriteLine(string.Format("\"{0}\" did not contain any attributes, skipping", downloadNode.Name));
                    continue;
                }

                var packageNodeList = downloadNode.ChildNodes;
                foreach(XmlNode packageNode in packageNodeList)
                {

                    if(packageNode.Name == "Payload")
                    {
                        var childAttributes = packageNode.Attributes;
                        foreach(XmlAttribute attribute in childAttributes)
                        {
                            if(attribute.Name == "DownloadSize")
                            {
                                // ulong.Parse throws on a value that is empty, non-numeric or
                                // negative, which ends the method with an exception. For example,
                                // sizes "100" and "250" add up to 350.
                                totalBytesToDownload += ulong.Parse(attribute.Value);
                            }
                        }
                    }

                }

                foreach (XmlAttribute attribute in attributeList)
                {
                }

            }

            // This count includes the children skipped for having no attributes.
            Console.WriteLine(string.Format("Total Packages: {0}", downloadChildList.Count));
            Console.WriteLine(string.Format("Total Bytes Downloaded: {0}", totalBytesToDownload));
        }

        /// <summary>
        /// Builds the settings shared by every command. Only the package folder and name are left
        /// for the caller to fill in.
        /// </summary>
        private static ShellCommand GetShellCommandTemplate(string basePath)
        {
            string bin = "";
            // On a 64-bit system the executable folder is the "bin64" folder beside this program.
            // Otherwise bin stays empty and the path ends in a bare backslash, for example
            // "C:\Tools\".
            if (Environment.Is64BitOperatingSystem)
            {
                bin = "bin64";
            }
            

            // These options are appended to the command line unquoted and unescaped, in this
            // order.
            List<string> Options = new List<string>()
            {
                "--compress=LZX:15",
                "--check",
                "--no-acls",
                "--norpfix"
            };

            // Need to get the UUPtoISO path (where the program is being run from)
            var scTemplate = new ShellCommand()
            {
                AddCommentToPackage = true,
                AddNameToPackage = true,
                Command = "capture",
                ExecutableBasePath = string.Format("{0}\\{1}", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), bin),
                ExecutableFileName = "wimlib-imagex.exe",
                Options = Options,
                PackageFileExtension = "esd",
                WorkingFolderBasePath = basePath,
            };
            return scTemplate;
        }
    }


    /// <summary>
    /// Holds one capture job and renders it as one batch command line. Every string property may be
    /// null, because EscapeForBatch turns null into an empty string, but Options must be set before
    /// CreateCommand is called.
    /// </summary>
    public class ShellCommand
    {
        public string ExecutableBasePath { get; set; }
        public string ExecutableFileName { get; set; }
        public string Command { get; set; }
        public string WorkingFolderBasePath { get; set; }
        public string PackageFolderName { get; set; }
        public string PackageName { get; set; }
        public string PackageFileExtension { get; set; }
        public List<string> Options { get; set; }
        public bool AddNameToPackage { get; set; }
        public bool AddCommentToPackage { get; set; }

        /// <summary>
        /// For base "C:\T\bin64", folder "p1", name "core" and work path "C:\U", this produces
        /// "C:\T\bin64\wimlib-imagex.exe" capture "C:\U\p1" "C:\U\core.esd" followed by the four
        /// options and "core" "core". Command is inserted without escaping or quotes.
        /// </summary>
        public string CreateCommand()
        {
            var sb = new StringBuilder();
            
            sb.Append(string.Format("\"{0}", EscapeForBatch(ExecutableBasePath)));
            sb.Append(string.Format("\\{0}\"", EscapeForBatch(ExecutableFileName)));
            sb.Append(string.Format(" {0}", Command));
            sb.Append(string.Format(" \"{0}\\{1}\"", EscapeForBatch(WorkingFolderBasePath), EscapeForBatch(PackageFolderName)));
            sb.Append(string.Format(" \"{0}\\{1}.{2}\"", EscapeForBatch(WorkingFolderBasePath), EscapeForBatch(PackageName), EscapeForBatch(PackageFileExtension)));
            // A null Options list throws here, because foreach needs a collection.
            foreach (var opt in Options) {
                sb.Append(string.Format(" {0}", opt));
            }
            // The name and comment arguments are positional after the options, the name first, and
            // both use PackageName.
            if (AddNameToPackage)
            {
                sb.Append(string.Format(" \"{0}\"", EscapeForBatch(PackageName)));
            }
            if (AddCommentToPackage)
            {
                sb.Append(string.Format(" \"{0}\"", EscapeForBatch(PackageName)));
            }
            return sb.ToString();
        }

        // Prepares a value for use inside a double-quoted batch-file argument.
        private static string EscapeForBatch(string value)
        {
            // A null value becomes an empty segment, so a missing property does not throw.
            if (value == null)
            {
                return "";
            }
            // Removing quotes and line breaks keeps the value inside its own quoted argument on a
            // single script line, and doubling percent signs stops cmd from expanding them as
            // variables; for example, "50%" becomes "50%%".
            return value.Replace("\"", "").Replace("\r", "").Replace("\n", "").Replace("%", "%%");
        }
        
    }
}
