/*
 * Builds an index of device data files and exposes it as read-only lists: the files, plus sorted
 * distinct serial numbers, site names, standard-settings file names and operators. Each
 * constructor starts from a cache file loaded into a dictionary keyed case-insensitively by
 * relative path. The folder-scanning constructor reuses cached entries for files still on disk and
 * parses new ".sl" files, then drops entries not seen. It rewrites the cache only when something
 * changed. The other constructors work on the selected-files cache. SetDictionary snapshots the
 * dictionary, so it runs only once the dictionary is final, and IsReady is set after it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Talrarel.BusinessLogic.Devices;
using Talrarel.Globals;
using Talrarel.Globals.Persistence;

namespace Talrarel.BusinessLogic.FileStorage
{
    public class FilesDatabase
    {
        /// <summary>
        /// Ordinal ignore-case keys make paths that differ only in letter case map to one entry.
        /// </summary>
        private class FilesDictionary : Dictionary<string, FileInfo>
        {
            public FilesDictionary() : base(StringComparer.OrdinalIgnoreCase)
            {
            }
        }

        public bool IsReady { get; private set; }
        public ReadOnlyCollection<FileInfo> Files { get; private set; }
        public ReadOnlyCollection<string> SerialNumbers { get; private set; }
        public ReadOnlyCollection<string> SiteNames { get; private set; }
        public ReadOnlyCollection<string> IqStandardSettingsFileNames { get; private set; }
        public ReadOnlyCollection<string> Operators { get; private set; }

        /// <summary>
        /// Looks only one level deep: each direct subfolder of filesRootFolder is searched for
        /// "*.sl" files. On cancellation IsReady stays false and the lists stay unset. A
        /// TaskCanceledException is thrown once the cache has been saved, if anything needed
        /// saving.
        /// </summary>
        public FilesDatabase( string filesRootFolder, Func<bool> cancelCheck )
        {
            var cacheFilePath = Path.Combine( filesRootFolder, "FilesCache.dat" );
            var filesDictionary = LoadCacheFile( cacheFilePath );

            bool saveRequired = false;
            var isCanceled = false;

            var missingFileList = new List<string>();

            foreach ( string siteFolderPath in Directory.GetDirectories( filesRootFolder ) )
            {
                isCanceled = cancelCheck();
                if ( isCanceled )
                    break;

                try
                {
                    foreach ( string filePath in Directory.GetFiles( siteFolderPath, "*.sl" ) )
                    {
                        isCanceled = cancelCheck();
                        if ( isCanceled )
                            break;

                        try
                        {
                            var fileRelativePath = GetFileRelativePath( filePath );

                            FileInfo fileInfo;
                            // A cached entry is reused without reading the file again; the flag
                            // marks it as still present so the later removal pass keeps it.
                            if ( filesDictionary.TryGetValue( fileRelativePath, out fileInfo ) )
                            {
                                fileInfo.FileStillExistsInStorageFolder = true;
                            }
                            else
                            {
                                // Files not in the cache are only collected here and are parsed in
                                // the second pass below.
                                missingFileList.Add( filePath );
                            }
                        }
                        catch ( Exception ex )
                        {
                            // A common exception skips this one file; any other exception
                            // propagates.
                            if ( !GlobalUtilities.IsCommonException( ex ) )
                                throw;
                        }
                    }
                }
                catch ( Exception ex )
                {
                    // A common exception raised while listing a folder skips that whole folder.
                    if ( !GlobalUtilities.IsCommonException( ex ) )
                        throw;
                }
            }

            if ( !isCanceled )
            {
                foreach ( string filePath in missingFileList )
                {
                    try
                    {
                        if ( isCanceled )
                            break;

                        if ( cancelCheck() )
                        {
                            isCanceled = true;
                            break;
                        }

                        // For example, "D:\Root\SiteA\run1.sl" is keyed as "SiteA\run1.sl", the
                        // same key that a cached entry for it would carry.
                        var fileInfo = new FileInfo( GetFileRelativePath( filePath ), new DeviceFileDataOrganizationInfo( filePath ) );
                        filesDictionary.Add( fileInfo.RelativePath, fileInfo );

                        saveRequired = true;
                    }
                    catch ( Exception ex )
                    {
                        // This pass filters with IsCommonC3Exception, unlike the IsCommonException
                        // checks used elsewhere in this class.
                        if ( !GlobalUtilities.IsCommonC3Exception( ex ) )
                            throw;
                    }
                }

                if ( !isCanceled )
                {
                    // Removal runs only after a complete, uncanceled scan; after a partial scan,
                    // entries in unvisited folders would still be unmarked and would be dropped
                    // wrongly.
                    saveRequired |= RemoveMissingFilesFromDictionary( filesDictionary );

                    SetDictionary( filesDictionary );

                    IsReady = true;
                }
            }

            // This also runs after a cancel during the parsing pass, so files already parsed are
            // kept in the cache for the next scan.
            if ( saveRequired )
                SaveCacheFile( cacheFilePath, filesDictionary );

            if ( isCanceled )
                throw new TaskCanceledException();
        }

        /// <summary>
        /// Each path is used as given rather than reduced to folder\name. Any exception is
        /// swallowed, including the one Add throws for a key already in the cache, so the cached
        /// entry wins. The cache is always rewritten.
        /// </summary>
        public FilesDatabase( IEnumerable<string> fileList )
        {
            var cacheFilePath = GlobalConstants.MainApplicationSelectedFilesCache;

            var filesDictionary = LoadCacheFile( cacheFilePath );

            foreach ( var file in fileList )
            {
                try
                {
                    var fileInfo = new FileInfo( file, new DeviceFileDataOrganizationInfo( file ) );
                    filesDictionary.Add( fileInfo.RelativePath, fileInfo );
                }
                catch ( Exception )
                {
                }
            }

            SetDictionary( filesDictionary );

            IsReady = true;

            SaveCacheFile( cacheFilePath, filesDictionary );
        }

        /// <summary>
        /// Only loads the selected-files cache; it neither scans the disk nor saves.
        /// </summary>
        public FilesDatabase()
        {
            var cacheFilePath = GlobalConstants.MainApplicationSelectedFilesCache;

            var filesDictionary = LoadCacheFile( cacheFilePath );

            SetDictionary( filesDictionary );

            IsReady = true;
        }

        private static string GetFileRelativePath( string filePath )
        {
            // Keeps just the parent folder name and the file name, e.g. "C:\Data\SiteA\x.sl" gives
            // "SiteA\x.sl".
            return Path.Combine( Path.GetFileName( Path.GetDirectoryName( filePath ) ), Path.GetFileName( filePath ) );
        }

        /// <summary>
        /// A missing cache, or one whose failure is a common exception, yields an empty or partial
        /// dictionary. When the cache holds duplicate relative paths, the first one is kept.
        /// </summary>
        private static FilesDictionary LoadCacheFile(string cacheFilePath)
        {
            var filesDictionary = new FilesDictionary();

            if ( File.Exists( cacheFilePath ) )
            {
                try
                {
                    var cachedFilesBag = PropertyBag.OpenExisting( cacheFilePath );

                    foreach ( var serializedFileInfo in cachedFilesBag.GetPropertyBagList( "Files" ) )
                    {
                        try
                        {
                            var fileInfo = new FileInfo( serializedFileInfo );
                            if ( !filesDictionary.ContainsKey( fileInfo.RelativePath ) )
                            {
                                filesDictionary.Add( fileInfo.RelativePath, fileInfo );
                            }
                        }
                        catch ( Exception ex )
                        {
                            if ( !GlobalUtilities.IsCommonException( ex ) )
                                throw;
                        }
                    }
                }
                catch ( Exception ex )
                {
                    if ( !GlobalUtilities.IsCommonException( ex ) )
                        throw;
                }
            }
            return filesDictionary;
        }

        private static void SaveCacheFile( string cacheFilePath, FilesDictionary filesDictionary )
        {
            var bag = new PropertyBag();
            // Entries are written in the dictionary's enumeration order.
            bag.AddValue( "Files", filesDictionary.Values.Select( f => f.Serialize() ).ToList() );
            bag.SaveToFile( cacheFilePath );
        }

        private static bool RemoveMissingFilesFromDictionary( FilesDictionary filesDictionary )
        {
            bool saveRequired = false;
            // ToList takes a snapshot, because removing entries while enumerating the dictionary's
            // own Values would throw.
            foreach ( FileInfo fileInfo in filesDictionary.Values.ToList() )
            {
                if ( !fileInfo.FileStillExistsInStorageFolder )
                {
                    filesDictionary.Remove( fileInfo.RelativePath );
                    saveRequired = true;
                }
            }
            return saveRequired;
        }

        private void SetDictionary( FilesDictionary filesDictionary )
        {
            Files = new ReadOnlyCollection<FileInfo>( filesDictionary.Values.ToArray() );
            // Distinct compares case-insensitively and keeps the first spelling it meets; OrderBy
            // then sorts with the default string comparer.
            SerialNumbers = new ReadOnlyCollection<string>( Files.Select( f => f.SerialNumber ).Distinct( StringComparer.CurrentCultureIgnoreCase ).OrderBy( sn => sn ).ToArray() );
            SiteNames = new ReadOnlyCollection<string>( Files.Select( f => f.SiteName ).Distinct( StringComparer.CurrentCultureIgnoreCase ).OrderBy( sn => sn ).ToArray() );
            IqStandardSettingsFileNames = new ReadOnlyCollection<string>( Files.Select( f => f.IqStandardSettingsFileName ).Distinct( StringComparer.CurrentCultureIgnoreCase ).OrderBy( fn => fn ).ToArray() );
            Operators = new ReadOnlyCollection<string>( Files.Select( f => f.OperatorName ).Distinct( StringComparer.CurrentCultureIgnoreCase ).OrderBy( o => o ).ToArray() );
        }

        /// <summary>
        /// Reloads the cache from disk instead of using the current Files, so this instance's lists
        /// become the cache contents minus the key, which is matched case-insensitively. It returns
        /// false when the key is absent, but still saves.
        /// </summary>
        public bool RemoveFileFromSelectedFilesDictionary( string fileToRemove )
        {
            var cacheFilePath = GlobalConstants.MainApplicationSelectedFilesCache;

            var filesDictionary = LoadCacheFile( cacheFilePath );
            var returnValue = filesDictionary.Remove( fileToRemove );

            SetDictionary( filesDictionary );

            IsReady = true;

            SaveCacheFile( cacheFilePath, filesDictionary );

            return returnValue;
        }
    }
}
