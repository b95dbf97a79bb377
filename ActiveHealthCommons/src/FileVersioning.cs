/*
 * Stages configuration file changes in one process-wide transaction and applies them together on
 * Commit. BeginTransaction creates the pending collections; callers then queue objects for JSON
 * serialization, whole or appended text, editable ".temp" copies of files, and files to delete.
 * Commit applies them in that order, updates each file's entry in HashStore, and saves the store
 * once at the end. Each temp copy's path is recorded in a list file in the common data folder, so
 * the constructor can delete copies left behind by an interrupted run. Calls from threads
 * registered through IgnoreThisThread are dropped, and staging calls made before BeginTransaction
 * throw.
 */
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Security;
using IXVEVO.ActiveHealth.Commons.Utils;
using ICSharpCode.SharpZipLib.Core;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace IXVEVO.ActiveHealth.Commons
{
    /// <summary>
    /// Utilities to wrap edition of config files:
    /// Write changes to TEMP files, and replaces originals with a RENAME.
    /// That way we avoid half-written files in case of interruptions, and also changes
    /// to hashes of original config files.
    /// </summary>
    public sealed class FileVersioning
    {
        private static readonly ILog LOG = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );
        private static readonly FileInfo _temporaryList = new FileInfo( Path.Combine( ActiveHealthConstants.CommonDataFolderPath, "tempfiles.txt" ) );

        private static readonly FileVersioning _instance = new FileVersioning();

        private Dictionary<FileInfo, Object> _objectsToSerialize;
        /// <summary>
        /// Keyed by full path, so strings set or appended through separate FileInfo objects for
        /// one file go to a single entry.
        /// </summary>
        private Dictionary<string, string> _stringsToWrite;
        /// <summary>
        /// Key is original file, Value is temporary file
        /// </summary>
        private Dictionary<string, string> _temporaryFiles;
        private List<FileInfo> _filesToDelete;

        /// <summary>
        /// An explicit static constructor, even an empty one, makes the static fields initialize
        /// when the type is first used rather than at an earlier point the runtime may choose; the
        /// startup cleanup in the private constructor therefore runs on first access to Instance.
        /// </summary>
        static FileVersioning()
        {
        }

        /// <summary>
        /// Runs once, when _instance is created. It deletes every path named in the temp list and
        /// leaves an empty list behind. A path that cannot be deleted is only logged, so one locked
        /// file does not stop the rest. If the list does not exist, nothing happens.
        /// </summary>
        private FileVersioning()
        {
            lock( _temporaryList )
            {
                if( _temporaryList.Exists )
                {
                    string[] paths = File.ReadAllLines( _temporaryList.FullName );
                    foreach( var path in paths )
                    {
                        try
                        {
                            if( File.Exists( path ) )
                            {
                                File.Delete( path );
                            }
                        }
                        catch( Exception e )
                        {
                            LOG.DebugFormat( "Exception trying to delete temp file '{0}': {1}", path, e );
                        }
                    }

                    _temporaryList.Delete();
                    _temporaryList.Create().Close();
                }
            }
        }

        public static FileVersioning Instance
        {
            get
            {
                return _instance;
            }
        }

        public void BeginTransaction()
        {
            _objectsToSerialize = new Dictionary<FileInfo, object>();
            _stringsToWrite = new Dictionary<string, string>();
            _temporaryFiles = new Dictionary<string, string>();
            _filesToDelete = new List<FileInfo>();
        }

        /// <summary>
        /// Holds managed thread ids. BeginTransaction does not reset it, so a thread stays ignored
        /// across transactions until AcceptThisThread is called.
        /// </summary>
        private HashSet<int> _ignoredThreads = new HashSet<int>();

        public void AddJsonSerializable( FileInfo agentStateFile, object obj )
        {
            if( IsCurrentThreadIgnored() )
            {
                return;
            }

            this.CheckForInitialization();

            LOG.DebugFormat( "Added serializable: {0}", agentStateFile.FullName );

            // FileInfo does not override Equals, so two FileInfo objects for the same path make
            // separate keys; only a repeated instance reaches the catch below. In that case the
            // first object is kept and the new one is dropped.
            lock( _objectsToSerialize )
            {
                try
                {
                    _objectsToSerialize.Add( agentStateFile, obj );
                }
                catch( ArgumentException )
                {
                    LOG.Warn( "The agent state file named " + agentStateFile.FullName + " already exist in the list to be serialized" );
                    EventLogUtils.WriteEntryInEvents( "The agent state file named " + agentStateFile.FullName + " already exist in the list to be serialized", EventLogEntryType.Warning, WindowsEventCodes.FileVersioningDuplicatedKey );
                }
            }
        }

        public void SetString( FileInfo file,  string newValue )
        {
            if( IsCurrentThreadIgnored() )
            {
                return;
            }

            this.CheckForInitialization();

            LOG.DebugFormat( "Added string: {0}", file.FullName );

            lock( _stringsToWrite )
            {
                // The last value set for a path wins.
                this._stringsToWrite[ file.FullName ] = newValue;
            }
        }

        /// <summary>
        /// Joins only with text already staged for the path, not with the file's current contents.
        /// For example, "a" then "b" stages "a" + NewLine + "b", and Commit overwrites the file
        /// with it.
        /// </summary>
        public void AppendString( FileInfo file, string newValue )
        {
            if( IsCurrentThreadIgnored() )
            {
                return;
            }

            this.CheckForInitialization();

            LOG.DebugFormat( "Added string: {0}", file.FullName );

            string previousValue;
            lock( _stringsToWrite )
            {
                if( _stringsToWrite.TryGetValue( file.FullName, out previousValue ) )
                {
                    _stringsToWrite[ file.FullName ] = previousValue + Environment.NewLine + newValue;
                }
                else
                {
                    _stringsToWrite.Add( file.FullName, newValue );
                }
            }
        }

        public FileInfo AddFile( FileInfo originalFile )
        {
            // The temp path is returned even for an ignored thread, but it is not copied or
            // registered, so anything written to it is never moved over the original.
            FileInfo tempFile = new FileInfo( originalFile.FullName + ".temp" );
            if( IsCurrentThreadIgnored() )
            {
                return tempFile;
            }

            this.CheckForInitialization();

            LOG.DebugFormat( "Added file: {0}", originalFile.FullName );

            lock( _temporaryFiles )
            {
                // Removes a stale copy so that the temp file reflects the original as it is now;
                // if the original does not exist, no temp file is created and the caller must
                // create it.
                if( tempFile.Exists )
                {
                    tempFile.Delete();
                }

                if( originalFile.Exists )
                {
                    byte[] buffer = new byte[ 4096 ];
                    using( FileStream inputStream = originalFile.OpenRead() )
                    using( FileStream outputStream = tempFile.Create() )
                    {
                        StreamUtils.Copy( inputStream, outputStream, buffer );

                        inputStream.Close();
                        outputStream.Close();
                    }
                }

                // Registering the same original again replaces its mapping; the temp path is the
                // same either way.
                this._temporaryFiles[ originalFile.FullName ] = tempFile.FullName;

                lock( _temporaryList )
                {
                    // The leading NewLine separates entries; the first line of a fresh list is
                    // therefore empty, and File.Exists returns false for it during cleanup.
                    File.AppendAllText( _temporaryList.FullName, Environment.NewLine + tempFile.FullName );
                }

                // Refresh drops cached state, so Exists and Length on the returned object reflect
                // the copy just made.
                tempFile.Refresh();
                return tempFile;
            }
        }

        private void CheckForInitialization()
        {
            if( !this.IsActive )
            {
                throw new ArgumentException( "BeginTransaction() wasn't called" );
            }
        }

        /// <summary>
        /// On any exception, the error is logged and written to the event log, and the method
        /// returns. Files already written stay written, the pending collections are kept, and the
        /// temp list remains for the next startup's cleanup.
        /// </summary>
        public void Commit()
        {
            LOG.Info( "Commiting files" );
            try
            {
                foreach( var file in this._objectsToSerialize )
                {
                    string path = file.Key.FullName;
                    LOG.DebugFormat( "Serializing to: {0}", path );
                    DataClassUtils.SerializeToJson( file.Value, file.Key );
                    HashStore.Instance.UpdateHash( file.Key.FullName );
                }

                foreach( var file in this._stringsToWrite )
                {
                    string path = file.Key;
                    LOG.DebugFormat( "Writing to: {0}", path );
                    File.WriteAllText( path, file.Value );
                    HashStore.Instance.UpdateHash( path );
                }

                foreach( var file in this._temporaryFiles )
                {
                    //Replace inputFileInfo with tempFileInfo
                    string tempFile = file.Value;
                    string destFile = file.Key;

                    LOG.DebugFormat( "Renaming temp file: {0}", tempFile );

                    // File.Move fails when the destination exists, so the original is deleted
                    // first; File.Delete does not throw for a missing file, which covers temp
                    // files created for new originals.
                    File.Delete( destFile );
                    File.Move( tempFile, destFile );
                    HashStore.Instance.UpdateHash( destFile );
                }

                foreach( FileInfo file in this._filesToDelete )
                {
                    LOG.DebugFormat( "Deleting file: {0}", file.FullName );
                    file.Delete();
                }

                HashStore.Instance.Save();
            }
            catch( Exception e )
            {
                string message = "Exception while commiting files: " + e.Message;
                LOG.Error( message, e );
                EventLogUtils.WriteEntryInEvents( message, EventLogEntryType.Error, WindowsEventCodes.FileVersioningCommit);
                return;
            }

            // Nulling _temporaryFiles makes IsActive false, so further staging calls throw until
            // BeginTransaction is called again.
            this._temporaryFiles = null;
            this._stringsToWrite = null;
            this._objectsToSerialize = null;

            lock( _temporaryList )
            {
                // After a successful commit every temp file has been moved, so the list no longer
                // names anything to clean up.
                _temporaryList.Delete();
            }

            LOG.Info( "Files committed with success" );
        }

        public bool IsActive
        {
            get
            {
                return this._temporaryFiles != null;
            }
        }

        public void IgnoreThisThread()
        {
            lock( _ignoredThreads )
            {
                this._ignoredThreads.Add( Thread.CurrentThread.ManagedThreadId );
            }
        }

        public void AcceptThisThread()
        {
            lock( _ignoredThreads )
            {
                this._ignoredThreads.Remove( Thread.CurrentThread.ManagedThreadId );
            }
        }

        private bool IsCurrentThreadIgnored()
        {
            lock( _ignoredThreads )
            {
                return this._ignoredThreads.Contains( Thread.CurrentThread.ManagedThreadId );
            }
        }

        /// <summary>
        /// Unlike the other staging methods, this one checks neither ignored threads nor IsActive.
        /// </summary>
        public void ScheduleForDeletion( FileInfo file )
        {
            this._filesToDelete.Add( file );
        }
    }
}
