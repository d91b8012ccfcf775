/*
 * Static front for directory operations. Each call is forwarded to the platform's IAppDirectory
 * implementation, which the Xamarin.Forms DependencyService resolves once when the class is first
 * used.
 */
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
  public static class AppDirectory
  {
    private static IAppDirectory s_dirInterface = DependencyService.Get<IAppDirectory>();

    public static IEnumerable<string> EnumerateFiles(string baseDir)
    {
      return s_dirInterface.EnumerateFiles(baseDir);
    }

    /// <summary>
    /// Returns the documents path, joined with subDir when one is given. When create is set, the
    /// directory is made only if it is missing; for example, subDir "logs" yields the documents
    /// path plus "logs".
    /// </summary>
    public static string GetDocumentsDirectory(string subDir = null, bool create = false)
    {
      var retVal = s_dirInterface.GetDocumentsDirectory();
      if (!string.IsNullOrEmpty(subDir))
      {
        retVal = Path.Combine(retVal, subDir);
      }

      if (create && !s_dirInterface.Exists(retVal))
      {
        s_dirInterface.Create(retVal);
      }

      return retVal;
    }

    public static void Delete(string path)
    {
      s_dirInterface.Delete(path);
    }

    public static void Create(string path)
    {
      s_dirInterface.Create(path);
    }

    public static bool Exists(string path)
    {
      return s_dirInterface.Exists(path);
    }

  }
}
