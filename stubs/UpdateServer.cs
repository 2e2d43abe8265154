//A stand-in for the update server, which can't be had here: it serves the files under a folder
//to the updater, with their list for ?ListFiles, and asks for Basic credentials when given a user.
namespace ALBELOR.Updater;

using System.Net;

using Newtonsoft.Json;

public static class UpdateServer
{
    //http://127.0.0.1:PORT/ FOLDER [USER PWD]
    public static void Main(string[] args)
    {
        Serve(args[0], args[1], args.ElementAtOrDefault(2), args.ElementAtOrDefault(3));
        Thread.Sleep(Timeout.Infinite);
    }

    //starts listening on prefix and answers on a background thread until the process ends
    public static void Serve(string prefix, string folder, string? user = null, string? pwd = null)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();

        var basePath = new Uri(prefix).AbsolutePath;
        new Thread(() =>
        {
            while (true)
                Answer(listener.GetContext(), basePath, folder, user, pwd);
        }) { IsBackground = true }.Start();
    }

    static void Answer(HttpListenerContext context, string basePath, string folder, string? user, string? pwd)
    {
        var response = context.Response;
        //HttpListener's own Basic scheme stalls HttpClient's retries on a kept-alive connection: check the header here
        if (user != null && context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{user}:{pwd}")))
        {
            response.StatusCode = 401;
            response.AddHeader("WWW-Authenticate", "Basic");
            response.Close();
        }
        else if (context.Request.Url!.Query == "?ListFiles")
        {
            var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => new FileDescriptor(Path.GetRelativePath(folder, f).Replace('\\', '/'), MD5Tools.GetMD5Hash(f), new FileInfo(f).Length));
            response.Close(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(files)), false);
        }
        else
        {
            var filePath = Path.Combine(folder, WebUtility.UrlDecode(context.Request.Url.AbsolutePath.Substring(basePath.Length)));
            if (File.Exists(filePath))
                response.Close(File.ReadAllBytes(filePath), false);
            else
            {
                response.StatusCode = 404;
                response.Close();
            }
        }
    }
}
