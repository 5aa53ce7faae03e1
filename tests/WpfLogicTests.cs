/*
 * Checks the logic under the WPF layer. It covers ScreenConductor navigation, using screens that
 * log their Activate, Deactivate and CanClose calls; TranslationManager with dictionary and resx
 * providers; a Csv write and read round trip; and DocumentHelper.ParseChangelog.
 * TranslationManager.Instance and the thread UI culture are shared, so the translation test
 * restores both in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ObnoTec;
using ObnoTec.Framework;
using ObnoTec.Localization;
using Xunit;

// The plain logic beneath the WPF part; WPF itself cannot run here
public class WpfLogicTests
{
    class Shell : ScreenConductor { }

    /// <summary>
    /// Logs "+name" on Activate, "-name" on Deactivate and "?name" on CanClose into a shared list;
    /// Closable sets CanClose's answer.
    /// </summary>
    class Screen : StackableScreenViewModel
    {
        public readonly List<string> Log;
        public readonly string Name;
        public bool Closable = true;
        public Screen(string name, List<string> log) { Name = name; Log = log; }
        public override void Activate() => Log.Add("+" + Name);
        public override void Deactivate() => Log.Add("-" + Name);
        public override bool CanClose() { Log.Add("?" + Name); return Closable; }
    }

    class Plain : ScreenViewModel
    {
        public override bool CanClose() => true;
    }

    [Fact]
    public void ConductorOpensStacksGoesBackAndAsksBeforeClosing()
    {
        var log = new List<string>();
        var shell = new Shell();
        // Show.Screen later opens screens through this shell.
        Show.Shell = shell;
        var a = new Screen("A", log);
        var b = new Screen("B", log);
        var c = new Screen("C", log);
        var changes = new List<string>();
        shell.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

        // A separate shell; the log is cleared afterwards so A's activation there does not count.
        var first = new Shell();
        first.OpenScreen(a, false);  // a stackable screen as the shell's first
        Assert.Same(a, first.ActiveScreen);
        log.Clear();

        shell.OpenScreen(new Plain(), false);
        // Clears the parent set by the other shell so the next assignment sets it afresh.
        a.Parent = null;
        shell.ActiveScreen = a;      // a stackable screen over the plain one keeps it as parent
        Assert.IsType<Plain>(a.Parent);
        shell.OpenScreen(b, false);
        shell.OpenScreen(c, false);
        Assert.Same(b, c.Parent);
        Assert.Equal(new[] { "+A", "-A", "+B", "-B", "+C" }, log);

        log.Clear();
        c.Closable = false;
        // C refuses, so it stays active and only "?C" is logged.
        c.Close();                   // back to the parent asks only the stacked screen
        Assert.Same(c, shell.ActiveScreen);
        c.Closable = true;
        // Back asks C again, then deactivates C and reactivates its parent B.
        c.Back();
        Assert.Same(b, shell.ActiveScreen);
        Assert.Equal(new[] { "?C", "?C", "-C", "+B" }, log);

        log.Clear();
        a.Closable = false;          // a plain screen replaces the stack: every screen in the chain must agree
        // B agrees but A refuses, so the plain screen is not opened and B stays active.
        shell.OpenScreen(new Plain(), false);
        Assert.Same(b, shell.ActiveScreen);
        Assert.Equal(new[] { "?B", "?A" }, log);
        // With true as the second argument, the plain screen opens even though A still refuses.
        Show.Screen(new Plain(), true);
        Assert.IsType<Plain>(shell.ActiveScreen);
        shell.OpenScreen(shell.ActiveScreen, false);   // the open screen again: nothing happens
        // Six ActiveScreen changes: the first plain screen, A, B, C, the return to B, and the last
        // plain screen; refused attempts and reopening raise none.
        Assert.Equal(6, changes.Count(n => n == "ActiveScreen"));
    }

    [Fact]
    public void TranslationsLookUpMarkMissingKeysAndFollowTheLanguage()
    {
        var manager = TranslationManager.Instance;
        var old = manager.TranslationProvider;
        var culture = Thread.CurrentThread.CurrentUICulture;
        try
        {
            var dictionary = new DictionaryTranslationProvider();
            dictionary.AddTranslation("Name", "Ann");
            manager.TranslationProvider = dictionary;
            Assert.Equal("Ann", Translate.String("Name"));
            // A bracketed key inside a text is replaced by its translation.
            Assert.Equal("Dear Ann!", Translate.String("Dear [Name]!"));
            Assert.Equal("Value 3", Translate.Format("Value {0}", 3));
            // A key of only whitespace gives an empty string.
            Assert.Equal("", Translate.String(" "));

            manager.TranslationProvider = new ResxTranslationProvider("ObnoTec.Tests.Resources.Texts", typeof(WpfLogicTests).Assembly);
            Assert.Contains(manager.Languages, c => c.Name == "de");
            int changed = 0;
            manager.LanguageChanged += (s, e) => changed++;
            manager.CurrentLanguage = new CultureInfo("en");
            Assert.Equal("Save", Translate.String("Save"));
            manager.CurrentLanguage = new CultureInfo("de");
            Assert.Equal("Speichern", Translate.String("Save"));
            manager.CurrentLanguage = new CultureInfo("de");
            // Switching to "en" counts only if the starting UI culture was not "en", and the
            // repeated "de" adds nothing.
            Assert.Equal(culture.Name == "en" ? 1 : 2, changed);   // the same language again changes nothing
            // A missing key comes back wrapped in exclamation marks unless a fallback is given.
            Assert.Equal("!Missing!", Translate.String("Missing"));
            Assert.Equal("fallback", Translate.String("Missing", "fallback"));
        }
        finally
        {
            manager.TranslationProvider = old;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }

    class Row
    {
        public string Name { get; set; }
        public double Value { get; set; }
        public string Empty { get; set; }
        public Row Child { get; set; }
    }

    [Fact]
    public void CsvRoundTripsQuotesSeparatorsAndEmptyFields()
    {
        var rows = new[]
        {
            new Row { Name = "Smith, \"Jo\"", Value = 1.5, Child = new Row { Name = "line1\nline2" } },
            new Row { Name = "", Value = 2 },
        };
        // Cells[0] is the header row; the Empty column has no value in any row, leaving Name,
        // Value and the nested Child.Name.
        var csv = new Csv(rows, new CsvColumn("Name"), new CsvColumn("Value", format: "0.0", units: "uV"), new CsvColumn("Empty"), new CsvColumn("Child.Name", "Child"));
        Assert.Equal(3, csv.Cells[0].Count);      // the column with no value is dropped
        var file = Path.GetTempFileName();
        try
        {
            csv.Save(file);
            var back = Csv.FromFile(file);
            // Commas, quotes and newlines survive the save and the reload unchanged.
            Assert.Equal(csv.Cells, back.Cells);
            Assert.Equal("", back.Cells[2][0]);
            Assert.Equal("line1\nline2", back.Cells[1][2]);
        }
        finally { File.Delete(file); }

        // A single object can be passed; the column for a property Row lacks is dropped.
        var one = new Csv(new Row { Name = "x" }, new CsvColumn("Name"), new CsvColumn("Missing"));
        Assert.Single(one.Cells[0]);
        // Fields are split on semicolons, and a quoted field keeps its semicolon.
        using var reader = new CsvReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("a;\"b;c\"\n1;2")));
        Assert.Equal(new[] { new[] { "a", "b;c" }, new[] { "1", "2" } }, reader.RowEnumerator.ToArray());
    }

    [Fact]
    public void ChangelogParsesVersionsAndTheirChanges()
    {
        // The line before any version is ignored; "Release 2.4.10 (was 2.4.9)" yields 2.4.10 with
        // two changes, indented or not; "text" is no change; 1.0.99999999999 is not taken as a
        // version, so its change is lost; "-three" counts without a space.
        var versions = DocumentHelper.ParseChangelog("- before any version\r\nRelease 2.4.10 (was 2.4.9)\n- one\n  - two\ntext\n\n1.0.99999999999\n- lost\n1.2.3\n-three");
        Assert.Equal(new[] { new Version(2, 4, 10), new Version(1, 2, 3) }, versions.Select(v => v.Version));
        Assert.Equal(2, versions[0].Changes.Count);
        Assert.Single(versions[1].Changes);
        Assert.Empty(DocumentHelper.ParseChangelog(null));
    }
}
