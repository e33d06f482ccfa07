/*
 * Writes a module's output to up to three files in the configured working directory: a main log, a
 * record file and a SCPI log, whose names all derive from FileName. Set FileName first, then call
 * OpenLog; WriteLog routes each text to the SCPI log, opening it on first use, or to the main log,
 * and CloseLog shuts both. A failed open is swallowed and leaves the matching open flag false, so
 * later writes do nothing. Every path opened is remembered so ClearLogs can delete the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Agilent.CalTest.ModuleCommon;
using System.ComponentModel;

namespace CalTestModuleWrapper.Services
{
    /// <summary>
    /// Signature of LogTextEvent, which receives each text given to WriteLog after its line endings
    /// are converted.
    /// </summary>
    public delegate void TextEvemt(string text);

    /// <summary>
    /// Custom implementation of the Logging service to be hidden from CalTest.
    /// </summary>
    [DesignerCategory("Code")]
    public class LoggingService : Agilent.CalTest.ModuleCommon.LoggingService
    {
        #region Private Members
        private FileInfo mLogFileInfo;
        private FileInfo mRecordFileInfo;
        private FileInfo mScpiLogFileInfo;
        private FileStream mLogFileStream;
        private FileStream mRecordFileStream;
        private FileStream mScpiLogFileStream;
        private bool mLogFileOpen;
        private bool mRecordFileOpen;
        private bool mScpiLogFileOpen;
        private string mLogFileName;
        private string mRecordFileName;
        private string mScpiLogFileName;
        /// <summary>
        /// Each path is kept once and entries are never removed, so ClearLogs deletes files from
        /// earlier operations as well.
        /// </summary>
        private List<string> mLogLocations = new List<string>();
        #endregion

        #region ILoggingService Members

        public event TextEvemt LogTextEvent;

        public override void OpenLog()
        {
            try
            {

                // Path.Combine throws if WorkingDirectory or mLogFileName is null; the catch below
                // then leaves the log closed.
                string logFilePath = Path.Combine(WorkingDirectory, mLogFileName);
                mLogFileInfo = new FileInfo(logFilePath);
                // Only OpenLog creates a missing directory; OpenRecord and OpenScpiLog open their
                // files in it without creating it.
                if (!mLogFileInfo.Directory.Exists)
                    mLogFileInfo.Directory.Create();
                // FileMode.Create truncates an existing file, so each open starts the log afresh,
                // and FileShare.Read lets others read it while it is being written.
                mLogFileStream = mLogFileInfo.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                mLogFileOpen = true;

                // The log path is kept once in mLogLocations so ClearLogs can delete it.
                if (!mLogLocations.Contains(logFilePath))
                    mLogLocations.Add(logFilePath);
            }
            catch
            {
                if (mLogFileStream != null)
                    mLogFileStream.Close();
                mLogFileOpen = false;
            }
        }

        public bool IsOpen
        {
            get
            {
                return mLogFileOpen;
            }
        }

        public override void CloseLog()
        {
            if (mLogFileOpen)
            {
                mLogFileStream.Close();
                mLogFileOpen = false;
            }

            // The SCPI log is closed together with the main log, while the record file stays open
            // until CloseRecord is called.
            if (mScpiLogFileOpen)
                CloseScpiLog();
        }

        public override void WriteLog(string text)
        { 
            //Fix the SCPI text line endings to general text format
            text = text.Replace("\n", "\r\n");

            //Write to main log file
            try
            {

                StreamWriter report;

                // Text containing either arrow marker goes to the SCPI log, which is opened on the
                // first such text; all other text goes to the main log.
                if (text.Contains("-->") || text.Contains("<--"))
                {
                    if (!mScpiLogFileOpen)
                        OpenScpiLog();
                    report = new StreamWriter(mScpiLogFileStream);
                }
                //write to General log file
                else
                {
                    report = new StreamWriter(mLogFileStream);
                }

                // In both cases writing requires the main log to be open, and empty text is
                // skipped; the catch keeps file errors from reaching the caller.
                if (mLogFileOpen && text.Length > 0)
                {
                    report.Write(text);
                    // Flush is needed because the writer is dropped without being disposed, and
                    // disposing a StreamWriter would also close the shared FileStream.
                    report.Flush();
                }
            }
            catch { }

            //Write to SOC if available
            if (LogTextEvent != null)
                LogTextEvent(text);
        }



        public override void OpenRecord()
        {
            try
            {

                string recordFilePath = Path.Combine(WorkingDirectory, mRecordFileName);
                mRecordFileInfo = new FileInfo(recordFilePath);
                // Like the main log, the record file is truncated on each open.
                mRecordFileStream = mRecordFileInfo.Open(FileMode.Create, FileAccess.Write, FileShare.Read);
                mRecordFileOpen = true;

                if (!mLogLocations.Contains(recordFilePath))
                    mLogLocations.Add(recordFilePath);
            }
            catch
            {
                if (mRecordFileStream != null)
                    mRecordFileStream.Close();
                mRecordFileOpen = false;
            }
        }

        public override void CloseRecord()
        {
            if (mRecordFileOpen)
            {
                mRecordFileStream.Close();
                mRecordFileOpen = false;
            }
        }

        public override void WriteRecord(string text)
        {
            //Fix the SCPI text line endings to general text format
            text = text.Replace("\n", "\r\n");

            //Write to main log file
            try
            {
                StreamWriter record = new StreamWriter(mRecordFileStream);
                if (mRecordFileOpen && text.Length > 0)
                {
                    record.Write(text);
                    record.Flush();
                }
            }
            catch { }
        }

        private void OpenScpiLog()
        {
            try
            {
                string scpiFilePath = Path.Combine(WorkingDirectory, mScpiLogFileName);
                mScpiLogFileInfo = new FileInfo(scpiFilePath);
                mScpiLogFileStream = mScpiLogFileInfo.Open(FileMode.Create, FileAccess.Write, FileShare.Read);
                mScpiLogFileOpen = true;

                if (!mLogLocations.Contains(scpiFilePath))
                    mLogLocations.Add(scpiFilePath);
            }
            catch
            {
                if (mScpiLogFileStream != null)
                    mScpiLogFileStream.Close();
                mScpiLogFileOpen = false;
            }
        }

        private void CloseScpiLog()
        {
            if (mScpiLogFileOpen)
            {
                mScpiLogFileStream.Close();
                mScpiLogFileOpen = false;
            }
        }
        #endregion

        #region Custom Properties
        public string FileName
        {
            get
            {
                return mLogFileName;
            }
            set
            {
                // Once a log has been opened, a rename first closes the main and SCPI logs, so the
                // next OpenLog starts files under the new name.
                if (mLogFileInfo != null)
                {
                    CloseLog();
                }
                mLogFileName = value;
                // For "MyModuleOperation3Log.txt" this gives "MyModuleOperation3Log_record.txt"
                // and "MyModuleOperation3Log_SCPI.txt"; a value with no '.' makes LastIndexOf
                // return -1 and Insert throw.
                mRecordFileName = value.Insert(value.LastIndexOf('.'), "_record");
                mScpiLogFileName = value.Insert(value.LastIndexOf('.'), "_SCPI");
            }
        }

        /// <summary>
        /// Read from the configuration service instead of a field, so this service and the wrapper
        /// share one directory.
        /// </summary>
        public string WorkingDirectory
        {
            get
            {
                IConfigurationService cfg = (IConfigurationService)GetService(typeof(IConfigurationService));
                return cfg.WorkingDirectory;
            }
            set
            {
                IConfigurationService cfg = (IConfigurationService)GetService(typeof(IConfigurationService));
                // Open files are closed only when a directory was already set, so the first
                // assignment closes nothing.
                if (cfg.WorkingDirectory != null)
                {
                    CloseLog();
                }
                cfg.WorkingDirectory = value;
            }
        }
        #endregion

        #region Custom Methods
        public void ClearLogs()
        {
            // Files are closed before deletion, and File.Delete raises no error for a file that is
            // already gone.
            CloseLog();
            CloseRecord();
            foreach (string location in mLogLocations)
            {
                File.Delete(location);
            }
        }
        #endregion
    }
}
