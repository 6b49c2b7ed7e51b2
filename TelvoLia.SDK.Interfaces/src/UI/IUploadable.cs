/*
 * Exposes an item's upload status, its flags and a settable progress integer.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Interfaces.UI;

#nullable disable
public interface IUploadable
{
  UploadStatus UploadStatus { get; }
  bool Uploaded { get; }
  bool Uploading { get; set; }
  int UploadProgress { get; set; }
  bool IsUploadFailed { get; }
}
