/*
 * Gives the app's directory interface thin wrappers over System.IO.Directory, and derives the
 * documents and cache locations from the Personal special folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DradaVia.OvaGraphMobile.Droid
{
    public class AppDirectoryPlatform : IAppDirectory
    {
        public bool Exists( string path )
        {
            return Directory.Exists( path );
        }

        public void Create( string path )
        {
            Directory.CreateDirectory( path );
        }

        public void Delete( string path )
        {
            // Without the recursive flag, Directory.Delete throws IOException if the directory
            // still holds files or subdirectories.
            Directory.Delete( path );
        }

        public string GetDocumentsDirectory()
        {
            // Path.Combine with one argument returns it unchanged, so this is the Personal folder
            // itself.
            return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Personal ) );
        }

        public string GetCacheDirectory()
        {
            // The literal ".." segment is kept in the returned string, not normalized, so the
            // result points to Library/Caches under the parent of Personal.
            return Path.Combine( Environment.GetFolderPath(
                                            Environment.SpecialFolder.Personal ), "..", "Library", "Caches" );
        }

        public IEnumerable<string> EnumerateFiles( string baseDir )
        {
            return Directory.EnumerateFiles( baseDir );
        }
    }
}
