using System.Globalization;
using System.Text.RegularExpressions;

namespace Pelnetix.Windows;

/// <param name="Seconds">How long the dictation was; 0 where that is not known.</param>
internal sealed record Entry(DateTime At, string Text, string App, double Seconds);

/// <summary>
/// Every dictation, one a line in %AppData%/Pelnetix/history.tsv: the time in UTC, the app, the
/// seconds and the text, tab-separated. Backslashes, tabs and line breaks are escaped, so a text
/// comes back as it went in.
/// </summary>
internal static class History
{
    // Add runs on the service's thread while the window may be reading.
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnetix", "history.tsv");

    public static void Add(Entry e)
    {
        string line = string.Join("\t", e.At.ToUniversalTime().ToString("o"), Escape(e.App),
            e.Seconds.ToString(CultureInfo.InvariantCulture), Escape(e.Text));
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, line + "\n");
        }
    }

    /// <summary>The newest n entries, newest first.</summary>
    public static List<Entry> Recent(int n) => Enumerable.Reverse(All()).Take(n).ToList();

    /// <summary>The words of the entries since Monday 00:00, local time.</summary>
    public static int WordsThisWeek()
    {
        DateTime today = DateTime.Today;
        DateTime monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        return All()
            .Where(e => e.At.ToLocalTime() >= monday)
            .Sum(e => e.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);
    }

    private static List<Entry> All()
    {
        lock (Gate)
        {
            if (!File.Exists(FilePath)) return new();
            return File.ReadAllLines(FilePath)
                .Select(l => l.Split('\t'))
                .Where(f => f.Length == 4)
                .Select(f => new Entry(
                    DateTime.Parse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    Unescape(f[3]), Unescape(f[1]), double.Parse(f[2], CultureInfo.InvariantCulture)))
                .ToList();
        }
    }

    private static string Escape(string s) => Regex.Replace(s, @"[\\\t\r\n]", m => m.Value switch
    {
        "\t" => @"\t",
        "\r" => @"\r",
        "\n" => @"\n",
        _ => @"\\",
    });

    private static string Unescape(string s) => Regex.Replace(s, @"\\(.)", m => m.Groups[1].Value switch
    {
        "t" => "\t",
        "r" => "\r",
        "n" => "\n",
        var c => c,
    });
}
