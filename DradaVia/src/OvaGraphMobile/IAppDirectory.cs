/*
 * Declares two platform abstractions. One covers folders: listing files, finding the documents
 * folder, and checking, creating and deleting paths. The other covers files: checking, creating,
 * deleting and renaming them, plus reading, writing and appending whole text.
 */
using System.Collections.Generic;

namespace DradaVia.OvaGraphMobile
{
  /// <summary>
  /// The platform's folders, for AppDirectory.
  /// </summary>
  public interface IAppDirectory
  {
    IEnumerable<string> EnumerateFiles(string baseDir);
    string GetDocumentsDirectory();
    bool Exists(string path);
    void Create(string path);
    void Delete(string path);
  }

  /// <summary>
  /// The platform's files, for AppFile.
  /// </summary>
  public interface IAppFileInterface
  {
    bool Exists(string path);
    void Create(string path);
    void Delete(string path);
    /// <summary>
    /// Rename is the only change here that reports an outcome; the other file changes return
    /// nothing.
    /// </summary>
    bool Rename(string oldName, string newName);
    string ReadAllText(string path);
    void WriteAllText(string path, string contents);
    void AppendAllText(string path, string contents);
  }
}
