/*
 * Entry point that forwards the positional arguments and the wait flag to Client.Run.
 */
namespace ALBELOR.Updater;

public static class Program
{
    //<updateUrl> <programDir> [user [pwd]] [--wait]
    public static void Main(string[] args)
    {
        // The --wait flag is removed first, so it may stand anywhere among the positional
        // arguments.
        var values = args.Where(a => a != "--wait").ToArray();
        Client.Run(values[0], values[1], values.ElementAtOrDefault(2), values.ElementAtOrDefault(3), args.Contains("--wait"));
    }
}
