/*
 * Updates a program folder from an HTTP server. Run normalizes the update URL and builds the
 * shared static HttpClient, with credentials taken from the arguments or the URL's user info. It
 * then fetches a JSON list of file descriptors from "?ListFiles". Optionally it waits until no
 * other process whose executable lies under the folder is running, then downloads each listed file
 * whose local MD5 differs. Every download is hash-checked before it overwrites the local file, and
 * a mismatch aborts the run. Run must come first, since the other methods use the HttpClient it
 * sets.
 */
namespace ALBELOR.Updater;

using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json;

public class Client
{
    static HttpClient HttpClient;

    private record DownloadItem
    (
        string FilePath,
        string MD5Hash,
        string Url,
        long Length
    );

    public static void Run(string updateUrl, string programDir, string? user, string? pwd, bool waitForProcess)
    {
        //check url
        var uri = new Uri(updateUrl);
        updateUrl = $"{uri.Scheme}://{uri.Host}:{uri.Port}{uri.PathAndQuery}";

        if (!updateUrl.EndsWith("/"))
            updateUrl += '/';

        if (user == null)
        {
            var userInfo = uri.UserInfo;
            if (!string.IsNullOrEmpty(userInfo))
            {
                // User info "u:p" gives user u and password p. Without a colon the password stays
                // null.
                var v = userInfo.Split(':');
                user = v[0];
                pwd = v.Length > 1 ? v[1] : null;
            }
        }

        var handler = new HttpClientHandler()
        {
            AutomaticDecompression = DecompressionMethods.GZip,
            ServerCertificateCustomValidationCallback = CertCallBack,
            Credentials = (user != null) ? new NetworkCredential(user, pwd) : null
        };
        HttpClient = new HttpClient(handler);
        HttpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
        HttpClient.Timeout = TimeSpan.FromSeconds(300);

        string downloadUrl = updateUrl + "?ListFiles";

        //get server file descriptors
        var updateFiles = DownloadFromUrl<FileDescriptor[]>(downloadUrl) ?? throw new Exception("cannot get files for " + downloadUrl);

        if (waitForProcess)
        {
            WaitForProcessesInFolder(programDir);
        }

        // ToArray forces the lazy local iterator, so every local hash is computed after the wait
        // and before any download starts.
        var itemsToDownload = GetItemsToDownload().ToArray();

        foreach (var file in itemsToDownload)
        {
            DownloadFile(file);
        }

        return;

        IEnumerable<DownloadItem> GetItemsToDownload()
        {
            foreach (var file in updateFiles)
            {
                //escape path
                var remotePath = file.Path;
                // Both separators are accepted and each segment is URL-encoded on its own. For
                // example, "sub\a b.dll" becomes "sub/a+b.dll", because WebUtility.UrlEncode turns
                // a space into '+'.
                var escapedRemotePath = string.Join('/', remotePath.Split(['\\', '/']).Select(WebUtility.UrlEncode));
                var localPath = Path.Combine(programDir, remotePath);

                //check localFile
                if (MD5Tools.GetMD5Hash(localPath) != file.MD5Hash)
                    yield return new(localPath, file.MD5Hash, updateUrl + escapedRemotePath, file.Length);
            }
        }
    }    

    static T? DownloadFromUrl<T>(string downloadUrl)
    {
        var str = System.Text.Encoding.UTF8.GetString(DownloadFileFromUrl(downloadUrl));
        try
        {
            return JsonConvert.DeserializeObject<T>(str);
        }
        catch (Exception e)
        {
            // Parse errors are rethrown with the URL and at most the first 80 characters of the
            // response.
            throw new Exception($"{e.Message} parsing response from {downloadUrl}: {str.Substring(0, Math.Min(str.Length, 80))}");
        }
    }

    static byte[] DownloadFileFromUrl(string downloadUrl, string? info = null)
    {
        // Blocks until the whole body arrives or the 300 second timeout set in Run expires. A
        // non-success status throws.
        return HttpClient.GetByteArrayAsync(downloadUrl).GetAwaiter().GetResult();
    }


    static void DownloadFile(DownloadItem file)
    {
        var fileData = DownloadFileFromUrl(file.Url, $"[{file.Length:N0}] ...");
        var fileMD5 = MD5Tools.GetMD5Hash(fileData);
        if (file.MD5Hash != fileMD5)
        {
            // The rejected bytes are kept in the temp folder under the file's name before
            // aborting. Files already written earlier in the loop stay replaced.
            File.WriteAllBytes(Path.Combine(Path.GetTempPath(), Path.GetFileName(file.FilePath)), fileData);
            throw new Exception($"md5 hash error on downloaded file {file.Url} {fileMD5} != {file.MD5Hash}");
        }
        EnsureDirectoryForFilePath(file.FilePath);
        File.WriteAllBytes(file.FilePath, fileData);
    }

    static IEnumerable<Process> GetProcessRunningInFolder(string folder)
    {
        var baseDir = Path.GetFullPath(folder);
        if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            baseDir += Path.DirectorySeparatorChar;

        var processes = Process.GetProcesses();
        try
        {
            foreach (var p in processes)
            {
                string? processPath = null;
                try
                {
                    // Reading MainModule can throw for processes the caller may not inspect; those
                    // processes are treated as outside the folder.
                    processPath = p.MainModule?.FileName;
                }
                catch
                {
                }
                // The trailing separator added above stops "C:\App" from matching
                // "C:\AppOld\x.exe". The updater's own process is excluded so it can run from
                // inside the folder.
                if (processPath != null && p.Id != Environment.ProcessId && processPath.StartsWith(baseDir, StringComparison.InvariantCultureIgnoreCase))
                    yield return p;
            }
        }
        finally
        {
            // This runs when enumeration ends or is disposed, as after FirstOrDefault, so every
            // Process object is disposed, including a returned one. The caller checks it only for
            // null.
            foreach (var p in processes)
                p.Dispose();
        }
    }

    static void WaitForProcessesInFolder(string programDir)
    {
        while (true)
        {
            var firstProcess = GetProcessRunningInFolder(programDir).FirstOrDefault();
            if (firstProcess == null)
                break;
            // Polls every three seconds with no overall time limit.
            Thread.Sleep(3000);
        }
    }

    static bool CertCallBack(object sender, X509Certificate? certificate, X509Chain? chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        // Accepts only certificates that pass the default chain and name validation.
        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
    }

    static void EnsureDirectoryForFilePath(string filePath)
    {
        var dirPath = Path.GetDirectoryName(filePath) ?? throw new Exception("cannot get dir for " + filePath);
        if (!Directory.Exists(dirPath))
        {
            Directory.CreateDirectory(dirPath);
        }
    }
}
