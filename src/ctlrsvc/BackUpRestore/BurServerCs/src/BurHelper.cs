/*
 * Shared helpers of backup and restore: file names and folders built on the OCEROOT environment
 * variable, file and folder cleanup, running a shell command, and reading one element of an XML
 * file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Ctlrsvc.Bur
{
    public static class BurHelper
    {
        public static string GetOceroot()
        {
            // Only an unset variable falls back to the default. A variable set to an empty string
            // gives "", so GetLogPath then returns "/log".
            return Environment.GetEnvironmentVariable("OCEROOT") ?? "c:/ixvera/repro";
        }

        public static string GetConfigXmlName()
        {
            return "Config.xml";
        }

        /// <summary>
        /// The store's name inside a backup zip; IPrepareRestoreBackup saves it back under the
        /// Config.xml name.
        /// </summary>
        public static string GetConfigXmlNameInBackup()
        {
            return "Backup.xml";
        }

        public static string GetCopyOfConfigXmlName()
        {
            return "CopyOfConfig.xml";
        }

        public static string GetBurScriptPath()
        {
            return Path.GetDirectoryName(typeof(BurHelper).Assembly.Location) + "/scripts";
        }

        public static string GetLogPath()
        {
            var logPath = GetOceroot() + "/log";
            // Runs on every call; CreateDirectory leaves an existing folder as it is.
            Directory.CreateDirectory(logPath);
            return logPath;
        }

        public static void FileDelete(string filename)
        {
            if (File.Exists(filename))
            {
                Dus.Trace2("FileDelete: " + filename);
                File.Delete(filename);
            }
        }

        /// <summary>
        /// Deletes all contents recursively and always ends with an empty folder, whether or not it
        /// existed before.
        /// </summary>
        public static void CleanDirectory(string directory)
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
            Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Passes the whole command line as one argument to cmd.exe /c on Windows or /bin/sh -c
        /// elsewhere. It blocks until the process exits and returns its exit code.
        /// </summary>
        public static int ExecuteCommandLine(string commandLine)
        {
            var startInfo = new ProcessStartInfo(OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh");
            startInfo.ArgumentList.Add(OperatingSystem.IsWindows() ? "/c" : "-c");
            startInfo.ArgumentList.Add(commandLine);
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Text for an xsltproc exit code; 0 and any code outside 1 to 11 give the default text.
        /// </summary>
        public static string XsltErrorToStr(int xsltError)
        {
            switch (xsltError)
            {
                case 1: return "no argument";
                case 2: return "too many parameters";
                case 3: return "unknown option";
                case 4: return "failed to parse the stylesheet";
                case 5: return "error in the stylesheet";
                case 6: return "error in one of the documents";
                case 7: return "unsupported xsl:output method";
                case 8: return "string parameter contains both quote and double-quotes";
                case 9: return "internal processing error";
                case 10: return "processing was stopped by a terminating message";
                case 11: return "could not write the result to the output file";
                default: return "unknown xsltproc error";
            }
        }

        public static string GetAttributeFromXmlFile(string xmlFilename, string attribute, string resourcePath, out bool found)
        {
            XElement element;
            using (var xmlFile = File.OpenRead(xmlFilename))
            {
                // The XPath is relative to the document, so resourcePath must start at the root
                // element. For example, "RES_ROOT/RES_SERVICES_SETTINGS" with
                // "ATTR_SYSTEM_MARK_NUMBER" selects the element that IPrepareRestoreBackup edits.
                element = XDocument.Load(xmlFile).XPathSelectElement(resourcePath + "/" + attribute);
            }
            found = element != null;
            // A missing element gives "" with found false, so found tells it apart from an element
            // whose value is empty.
            return found ? element.Value : "";
        }
    }
}
