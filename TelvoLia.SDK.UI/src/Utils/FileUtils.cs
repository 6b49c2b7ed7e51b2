/*
 * Returns a file's bytes as an Option, using a temporary copy found by file name when one exists
 * and otherwise asking the file manager for the file under the given response id.
 */
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using TelvoLia.SDK.Interfaces.DAL;

namespace TelvoLia.SDK.UI.Utils;

public static class FileUtils {
  public static async Task<Option<byte[]>> GetFileAsArray(IFileManager          fileManager,
                                                          ITemporaryFileManager tempFileManager,
                                                          string                responseId,
                                                          string                filename
                                                         ) {
    // The temporary lookup uses only the file name, so responseId matters only when no temporary
    // copy exists.
    if (tempFileManager.FileExists(filename)) {
      return await tempFileManager.GetFileAsByteArray(filename);
    }


    var cts = new CancellationTokenSource();
    return await fileManager.GetFileAsByteArray(responseId, filename, cts.Token);
  }
}
