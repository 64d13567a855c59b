/*
 * Declares an empty sealed exception type with no members of its own.
 */
namespace TeldeTec.DownloadClient;

internal sealed class UploadSkippedException : Exception;
