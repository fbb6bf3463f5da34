/*
 * These tests check that History and Vocabulary persist. xUnit builds a new instance for each
 * test, so the constructor gives every test its own fresh app-data folder.
 */
using Pelnetix.Windows;

namespace Pelnetix.Tests;

public class StoreTests
{
    public StoreTests() => Desktop.FreshAppData();

    [Fact]
    public void Dictations_survive_a_restart_newest_first_with_their_text_intact()
    {
        // The tab, CRLF, literal backslash-t, the backslash in the app name and the nonzero
        // seconds must all survive storage.
        var odd = new Entry(DateTime.UtcNow, "a\ttab, a\r\nbreak and a \\t that stays", "xterm\\2", 2.5);
        History.Add(new Entry(DateTime.UtcNow.AddMinutes(-2), "oldest", "code", 0));
        History.Add(odd);
        History.Add(new Entry(DateTime.UtcNow, "newest", "code", 0));

        var recent = History.Recent(2);

        Assert.Equal(["newest", odd.Text], recent.Select(e => e.Text));
        Assert.Equal(odd, recent[1]);
    }

    [Fact]
    public void This_weeks_words_count_from_monday_midnight_local_time()
    {
        // DayOfWeek makes Sunday 0, so (d+6)%7 counts days since Monday: Wednesday 3 gives 2, and
        // Sunday gives 6.
        DateTime monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
        History.Add(new Entry(monday.AddMinutes(-1).ToUniversalTime(), "last week's words", "code", 0));
        History.Add(new Entry(monday.ToUniversalTime(), "two  words", "code", 0));
        History.Add(new Entry(DateTime.UtcNow, " three\tmore words\n", "code", 0));

        // The entry from one minute before Monday is excluded, leaving 2 + 3 = 5, since runs of
        // whitespace split the words.
        Assert.Equal(5, History.WordsThisWeek());
    }

    [Fact]
    public void Dictionary_terms_survive_a_restart()
    {
        Assert.Empty(Vocabulary.Terms);
        Vocabulary.Terms = ["Pelnetix", "whisper.cpp"];
        Assert.Equal(["Pelnetix", "whisper.cpp"], Vocabulary.Terms);
    }
}
