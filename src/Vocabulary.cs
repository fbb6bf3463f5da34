namespace Pelnetix.Windows;

/// <summary>
/// The Dictionary tab's names and terms, one a line in %AppData%/Pelnetix/vocabulary.txt. Whisper
/// gets them as its prompt.
/// </summary>
internal static class Vocabulary
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnetix", "vocabulary.txt");

    public static List<string> Terms
    {
        get => File.Exists(FilePath) ? File.ReadAllLines(FilePath).Where(l => l.Length > 0).ToList() : new();
        set
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllLines(FilePath, value);
        }
    }
}
