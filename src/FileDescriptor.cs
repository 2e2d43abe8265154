/*
 * Describes one served file by relative path, lowercase hex MD5 and byte length.
 */
namespace ALBELOR.Updater;

public record FileDescriptor
(
    string Path,
    string MD5Hash,
    long Length
);
