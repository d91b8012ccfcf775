/*
 * Forwards the app's file interface to System.IO.File, one call per method, except Create, which
 * also disposes the stream, and Rename, which is built from a copy followed by a delete.
 */
using System.IO;

namespace DradaVia.OvaGraphMobile.Droid
{
    public class AppFileInterface : IAppFileInterface
    {
        public bool Exists( string path )
        {
            return File.Exists( path );
        }

        public void Create( string path )
        {
            // File.Create returns an open FileStream; disposing it at once leaves an empty file,
            // truncating any existing one, and holds no handle.
            File.Create( path ).Dispose();
        }

        public void Delete( string path )
        {
            File.Delete( path );
        }

        public bool Rename( string oldName, string newName )
        {
            // Copy without overwrite throws if newName already exists, and the old file then stays
            // in place. The delete runs only after a successful copy, and true is returned
            // whenever no exception escapes.
            File.Copy( oldName, newName );
            File.Delete( oldName );
            return true;
        }

        public string ReadAllText( string path )
        {
            return File.ReadAllText( path );
        }

        public void WriteAllText( string path, string contents )
        {
            File.WriteAllText( path, contents );
        }

        public void AppendAllText( string path, string contents )
        {
            File.AppendAllText( path, contents );
        }
    }
}
