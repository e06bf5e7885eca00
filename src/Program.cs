/*
 * Prints a one-line summary for each gzip-compressed NZB file, either a single file path or every
 * "*.nzb.gz" in a folder. Main picks the files, decompresses each fully into memory and passes the
 * XML text to printNzbInfo. printNzbInfo reads the title from the head metadata and adds up
 * segment byte counts per file entry. It writes title, group, total size and file name,
 * tab-separated. A second argument "-f" also lists each file entry under the summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace ViewNzb
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("No file specified");
                return;
            }
            bool showFiles = false;
            // The switch is only recognised as the second argument, after the path.
            if (args.Length >= 2 && args[1].Equals("-f"))
            {
                showFiles = true;
            }

            FileInfo[] files = null;

            // A folder is searched with a pattern but no search option, so only its top level is
            // scanned. A folder with no matches yields an empty array, which prints nothing rather
            // than the error below.
            if (Directory.Exists(args[0]))
            {
                DirectoryInfo folder = new DirectoryInfo(args[0]);
                if (folder.Exists)
                {
                    files = folder.GetFiles("*.nzb.gz");
                }
            }
            else
            {
                // A single file is decompressed as gzip whatever its extension.
                FileInfo file = new FileInfo(args[0]);
                if (file.Exists)
                {
                    files = new FileInfo[] { file };
                }
            }
            // files stays null only when the path names neither an existing folder nor an existing
            // file.
            if (files == null)
            {
                Console.WriteLine("Error in path, not found.");
                return;
            }

            for (int idx = 0; idx < files.Length; idx++ )
            {
                string fileData = "";
                using (Stream decompressedFileStream = new MemoryStream())
                {
                    using (Stream fileStream = File.OpenRead(files[idx].FullName))
                    {
                        using (Stream gzipStream = new GZipStream(fileStream, CompressionMode.Decompress))
                        {
                            gzipStream.CopyTo(decompressedFileStream);
                            decompressedFileStream.Flush();
                            // The copy leaves the position at the end, so it is rewound for the
                            // reader to see the decompressed bytes.
                            decompressedFileStream.Position = 0;
                            using (StreamReader reader = new StreamReader(decompressedFileStream))
                            {

                                fileData = reader.ReadToEnd();
                                printNzbInfo(files[idx].Name, showFiles, fileData);
                            }
                        }
                    }
                }                
            }
        }

        static void printNzbInfo(string baseFileName, bool showFiles, string fileData)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, a DOCTYPE or other external reference in the NZB is not fetched.
            doc.XmlResolver = null;
            doc.LoadXml(fileData);
            XmlNamespaceManager nzbNamespace = new XmlNamespaceManager(doc.NameTable);
            // The prefix "n" is bound to the root element's own namespace URI, so the XPath
            // queries below match elements in a default namespace.
            nzbNamespace.AddNamespace("n", doc.DocumentElement.NamespaceURI);
            XmlNodeList metaNode = doc.SelectNodes("//n:nzb/n:head/n:meta", nzbNamespace);
            string nzbTitle = "";

            foreach (XmlNode x in metaNode)
            {
                if ((x.Attributes["type"] != null) && (x.Attributes["type"].Value == "title"))
                {
                    // If several title entries exist, the last one read is kept.
                    nzbTitle = x.InnerText;
                }
                else if ((x.Attributes["type"] != null) && (x.Attributes["type"].Value == "x-file-count"))
                {
                    string numFiles = x.InnerText;
                }
            }
            
            XmlNodeList fileNode = doc.DocumentElement.SelectNodes("//n:nzb/n:file", nzbNamespace);
            string fileInfoList = "";
            long totalFileSize = 0;
            string groupName = "";
            foreach (XmlNode x in fileNode)
            {
                XmlNodeList groupList = x.SelectNodes("n:groups/n:group", nzbNamespace);
                XmlNode groupNode = groupList[0];
                // groupName is overwritten for every file entry, so the summary shows the first
                // group of the last file.
                groupName = groupNode.InnerText;
                string fileName = "";
                if (x.Attributes["x-file-name"] != null)
                {
                    fileName = x.Attributes["x-file-name"].Value;
                }

                string fileNumber = "";
                if (x.Attributes["x-file-number"] != null)
                {
                    fileNumber = x.Attributes["x-file-number"].Value;
                }

                string partCount = "";
                if (x.Attributes["x-part-count"] != null)
                {
                    partCount = x.Attributes["x-part-count"].Value;
                }

                XmlNodeList segmentList = x.SelectNodes("n:segments/n:segment", nzbNamespace);
                long fileSize = 0;
                foreach (XmlNode s in segmentList)
                {
                    if (s.Attributes["bytes"] != null)
                    {
                        // A file's size is the sum of its segments' bytes attributes, so segments
                        // of 100 and 250 give 350. Segments without the attribute add nothing.
                        fileSize += long.Parse(s.Attributes["bytes"].Value);
                    }
                }
                if (showFiles)
                {
                    // N0 formats with the current culture's digit grouping, so 1234567 prints as
                    // "1,234,567" under en-US.
                    fileInfoList += "\t" + fileNumber + "\t" + fileName + "\t" + partCount + "\t" + fileSize.ToString("N0") + "\r\n";
                }
                totalFileSize += fileSize;

            }
            Console.WriteLine(nzbTitle+"\t"+groupName+"\t"+totalFileSize.ToString("N0")+"\t"+baseFileName);
            if (showFiles)
            {
                // fileInfoList already ends in a line break, so WriteLine leaves a blank line
                // after each listing.
                Console.WriteLine(fileInfoList);
            }
        }
    }
}
