/*
 * Tests the MNUCreator converter by calling its entry point in-process. Each test writes MEN text
 * into its own temporary folder, converts it to a raw file and checks both that file and the
 * console output. Each raw line reads depth|label, followed by |id for buttons and |message when
 * one is given. A cascade button's menu is expanded beneath it at the next depth, even when that
 * MENU block comes after TOP_MENU.
 */
using System;
using System.IO;
using System.Reflection;
using MENObjects;
using Xunit;

public class MENConverterTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets a fresh folder, which the
    /// constructor creates and Dispose deletes.
    /// </summary>
    private readonly string mDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public MENConverterTests()
    {
        Directory.CreateDirectory(mDir);
    }

    public void Dispose()
    {
        Directory.Delete(mDir, true);
    }

    // Runs MNUCreator.exe's entry point and returns what it printed.
    private static string Convert(params string[] args)
    {
        return EntryPoint.Run(Assembly.Load("MNUCreator"), args);
    }

    // Writes the MEN text, converts it and returns the raw output, or null when none was written.
    private string ConvertMen(string men, out string printed)
    {
        string menFile = Path.Combine(mDir, "in.men");
        string rawFile = Path.Combine(mDir, "out.raw");
        File.WriteAllText(menFile, men);
        printed = Convert(menFile, rawFile);
        return File.Exists(rawFile) ? File.ReadAllText(rawFile) : null;
    }

    [Fact]
    public void ConvertsTheMenuTreeOfAMenFile()
    {
        string printed;
        string raw = ConvertMen(
            "MENU UG_FILE\n  BUTTON\n  BUTTON UG_FILE_NEW\n  LABEL &New...\n  CASCADE_BUTTON UG_RECENT\n  LABEL Recent\n" +
            "  SEPARATOR\n  END_OF_MENU\nTOP_MENU\n  CASCADE_BUTTON UG_FILE\n  LABEL &File\n  BUTTON UG_HELLO\n" +
            "  LABEL Hello\n  MESSAGE Says hello\n  BUTTON UG_BYE\n  LABEL Bye\n  SEPARATOR\n  END_OF_TOP_MENU\n" +
            "MENU UG_RECENT\n  BUTTON UG_FILE_OPEN\n  LABEL &Open...\nEND_OF_MENU\n", out printed);

        // The line endings are normalized to \n, so the check holds whichever ending the converter
        // writes. The bare BUTTON and the SEPARATOR lines leave no entry.
        Assert.Equal("0|&File\n1|&New...|UG_FILE_NEW\n1|Recent\n2|&Open...|UG_FILE_OPEN\n0|Hello|UG_HELLO|Says hello\n0|Bye|UG_BYE\n",
            raw.Replace("\r\n", "\n"));
        // Three top-menu entries (File, Hello and Bye) are counted; the separator is not.
        Assert.Contains("Mainmenu Entries parsed: 3", printed);
    }

    /// <summary>
    /// Matching goes by prefix from the first column: "BUTTONS" still counts as BUTTON, while
    /// leading spaces give UNKNOWN. Blank lines, null lines, comments and SEPARATOR give NONE.
    /// </summary>
    [Theory]
    [InlineData(null, MENKeyWord.NONE)]
    [InlineData("", MENKeyWord.NONE)]
    [InlineData("! comment", MENKeyWord.NONE)]
    [InlineData("SEPARATOR", MENKeyWord.NONE)]
    [InlineData("TOP_MENU", MENKeyWord.TOP_MENU)]
    [InlineData("END_OF_TOP_MENU", MENKeyWord.END_OF_TOP_MENU)]
    [InlineData("MENU UG_FILE", MENKeyWord.MENU)]
    [InlineData("END_OF_MENU", MENKeyWord.END_OF_MENU)]
    [InlineData("CASCADE_BUTTON UG_FILE", MENKeyWord.CASCADE_BUTTON)]
    [InlineData("TOGGLE_BUTTON UG_T", MENKeyWord.TOGGLE_BUTTON)]
    [InlineData("BUTTONS", MENKeyWord.BUTTON)]
    [InlineData("  BUTTON UG_B", MENKeyWord.UNKNOWN)]
    [InlineData("LABEL Open", MENKeyWord.UNKNOWN)]
    public void GetLineInfoTellsTheKeywordOfALine(string line, MENKeyWord keyWord)
    {
        Assert.Equal(keyWord, MENObject.GetLineInfo(line));
    }

    [Fact]
    public void PrimaryIdsAndMenusDefinedTwice()
    {
        string printed;
        string raw = ConvertMen(
            "TOP_MENU\nCASCADE_BUTTON M\nLABEL Menu\nBUTTON b1 PRIMARY=abc,x\nLABEL One\n" +
            "TOGGLE_BUTTON t2 PRIMARY=,x\nLABEL Two\nEND_OF_TOP_MENU\n" +
            "MENU M\nBUTTON m1\nLABEL First\nEND_OF_MENU\nMENU M\nBUTTON m2\nLABEL Second\nEND_OF_MENU\n", out printed);

        // PRIMARY=abc replaces the id b1 with abc, while an empty PRIMARY value keeps t2. Both
        // definitions of M are merged under Menu, in file order.
        Assert.Equal("0|Menu\n1|First|m1\n1|Second|m2\n0|One|abc\n0|Two|t2\n", raw.Replace("\r\n", "\n"));
        Assert.Contains("Double defines Menu: M", printed);
    }

    [Fact]
    public void EntriesThatFailToReadAreDroppedAndHeadersWithoutIdPassedOver()
    {
        string printed;
        string raw = ConvertMen(
            "TOP_MENU\nBUTTON\nBUTTON nolabel\nMESSAGE m\nCASCADE_BUTTON\nTOGGLE_BUTTON\nCASCADE_BUTTON c BAD\n" +
            "BUTTON ok\nLABEL Ok\nEND_OF_TOP_MENU\n", out printed);

        // Only the entry that has both an id and a label reaches the output.
        Assert.Equal("0|Ok|ok\n", raw.Replace("\r\n", "\n"));
        // Counting the pieces of the split checks that the message appears exactly once, not
        // merely at least once.
        Assert.Equal(1, printed.Split(new[] { "Invalid Button: BUTTON" }, StringSplitOptions.None).Length - 1);
        Assert.Contains("Invalid CascadeButton: CASCADE_BUTTON", printed);
        Assert.Contains("Invalid ToggleButton: TOGGLE_BUTTON", printed);
        // The cascade line with an extra word is reported against the line that follows it, yet
        // that BUTTON ok line is still converted.
        Assert.Contains("Invalid CascadeButton (c): BUTTON ok", printed);
    }

    [Fact]
    public void NothingIsWrittenWithoutArgumentsMenFileOrTopMenuEntry()
    {
        // With only one argument, the program prints its usage.
        Assert.StartsWith("Usage: MNUCreator.exe ", Convert(Path.Combine(mDir, "in.men")));

        string missing = Path.Combine(mDir, "missing.men");
        Assert.Contains("MEN-file " + missing + " does not exist!", Convert(missing, Path.Combine(mDir, "out.raw")));
        Assert.False(File.Exists(Path.Combine(mDir, "out.raw")));

        File.WriteAllText(Path.Combine(mDir, "out.raw"), "kept");
        string printed;
        // A MEN file with no TOP_MENU parses no entries and leaves the existing output file as it
        // was.
        Assert.Equal("kept", ConvertMen("MENU M\nBUTTON m1\nLABEL First\nEND_OF_MENU\n", out printed));
        Assert.Contains("Mainmenu Entries parsed: 0", printed);
    }
}
