/*
 * Choices for a same-name upload: overwrite or skip, once or for all.
 */
namespace TeldeTec.DownloadClient;

internal enum UploadConflictDecision { OverwriteThis, OverwriteAll, SkipThis, SkipAll }
