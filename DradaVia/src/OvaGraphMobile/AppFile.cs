/*
 * Static front for file operations. Each method passes its arguments unchanged to the platform
 * IAppFileInterface, which the Xamarin.Forms DependencyService resolves once, so behaviour on
 * missing paths or failures is whatever that implementation does.
 */
using System.IO;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
  public static class AppFile
  {
    private static IAppFileInterface s_fileInterface = DependencyService.Get<IAppFileInterface>();

    public static bool Exists(string value)
    {
      return s_fileInterface.Exists(value);
    }

    public static void Create(string value)
    {
      s_fileInterface.Create(value);
    }

    public static void Delete(string value)
    {
      s_fileInterface.Delete(value);
    }

    /// <summary>
    /// Returns the implementation's success flag as is.
    /// </summary>
    public static bool Rename(string oldName, string newName)
    {
      return s_fileInterface.Rename(oldName, newName);
    }

    public static string ReadAllText(string filename)
    {
      return s_fileInterface.ReadAllText(filename);
    }

    public static void WriteAllText(string path, string contents)
    {
      s_fileInterface.WriteAllText(path, contents);
    }

    public static void AppendAllText(string path, string contents)
    {
      s_fileInterface.AppendAllText(path, contents);
    }
  }
}
