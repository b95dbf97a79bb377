/*
 * Appends text to one log file, opening it for each write and closing it right after, so the file
 * is not held open between entries. Initialize only makes sure the folder exists. Each write
 * method returns false instead of throwing when the file cannot be opened or written, and
 * GetContent reads the whole file back.
 */
using System;
using System.IO;
using System.Text;

namespace IXVEVO.Smarttce.TransferInterface.DependencyManagement.Impl
{
    /// <summary>
    /// Class that handles with Log File manipulation 
    /// </summary>
    internal class LoggingEngine
    {
        StringBuilder _newStrings = new StringBuilder();
        private string _fileName;
        private StreamWriter logFile;

        public LoggingEngine( string fileName)
        {
            _fileName = fileName;
            // The result of Initialize is ignored here. If the folder cannot be created, later
            // writes fail to open the file and return false.
            Initialize();
            
        }

        public string LogFileName
        {
            get { return _fileName;}
        }

        public bool Initialize()
        {
            try
            {
                FileInfo fi = new FileInfo(_fileName);
                string directory = fi.DirectoryName;

                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

            }
            catch 
            {
                return false;
            }

            return true;

        }

        public bool WriteLineNoTime(string msg)
        {
            if (logFile == null)
            {
                try
                {
                    // Append mode keeps earlier entries; the writer exists only for the length of
                    // this call.
                    logFile = new StreamWriter(_fileName, true);
                }
                catch
                {
                    return false;
                }
            }
            try
            {
                if (msg != null)
                {
                    logFile.WriteLine(msg);
                }
                // Closing flushes the line to disk immediately, and resetting to null makes the
                // next call open the file again.
                logFile.Close();
                logFile = null;
            }
            catch
            {
                // On failure the line is lost and the next call starts with a new writer.
                logFile = null;
                return false;
            }

            return true;
        }

        public bool WriteLine(string msg)
        {
            // Prefixes local time, so message "x" becomes "[MM/dd/yyyy HH:mm:ss] - x" with the
            // current values filled in.
            msg = string.Format("[{0}] - {1}", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"), msg);

            if (logFile == null)
            {
                try
                {
                    logFile = new StreamWriter(_fileName, true);
                }
                catch
                {
                    return false;
                }
            }
            try
            {
                if (msg != null)
                {
                    logFile.WriteLine(msg);
                }
                logFile.Close();
                logFile = null;
            }
            catch
            {
                logFile = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as WriteLine but with no timestamp and no line break appended.
        /// </summary>
        public bool Write(string msg)
        {
            if (logFile == null)
            {
                try
                {
                    logFile = new StreamWriter(_fileName, true);
                }
                catch
                {
                    return false;
                }
            }
            try
            {
                if (msg != null)
                {
                    logFile.Write(msg);
                }
                logFile.Close();
                logFile = null;
            }
            catch
            {
                logFile = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns empty both for a missing file and for any read error, so callers cannot tell the
        /// two apart.
        /// </summary>
        public string GetContent()
        {
            if (!File.Exists(_fileName))
                return string.Empty;

            try
            {
                return File.ReadAllText(_fileName);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
