/*
 * Browser tests cover CSV import and export. Upload puts the shared Header and the given rows into
 * an in-memory file on the page's file input, so each test writes only the data rows. The sample
 * download, the import preview and the export file are all checked against that same column list.
 * Items are imported with either the personal key or a group key. A search afterwards checks where
 * they landed and which key decrypts them.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using Xunit;

namespace Brivinix.PasswordManager.Tests;

public class ImportExportTests(AppFixture app) : BrowserTest(app)
{
    private const string Key = "personal-key";
    /// <summary>
    /// These are the eight columns the import expects and the export writes, in this order.
    /// </summary>
    private const string Header = "Id,Address,UserName,Password,Label,Description,CreatedAt,LastModified";

    [Fact]
    public async Task SampleCsvHasTheImportColumns()
    {
        await SignedInUser(Key);
        await Open("/import");

        var download = await Page.RunAndWaitForDownloadAsync(() => Button("Download CSV Sample").ClickAsync());

        Assert.Equal("PasswordsImportSample.CSV", download.SuggestedFilename);
        // The sample must begin with exactly the header followed by CRLF.
        Assert.StartsWith(Header + "\r\n", await File.ReadAllTextAsync((await download.PathAsync())!));
    }

    [Fact]
    public async Task ImportKeepsValidRowsForPersonalAndGroupKeys()
    {
        await SignedInUser(Key);
        await AddGroup("Team", "team-key");
        var id = Guid.NewGuid();
        await Open("/import");
        // A file named .txt is refused by its type.
        await Upload("notes.txt", "whatever");
        await Expect(Page.GetByText("File type not allowed.", new() { Exact = false })).ToBeVisibleAsync();
        // The single row is separated by LF alone and still counts as valid, so the import accepts
        // both line-ending styles.
        await Upload("lines.csv", ",,eve,eve-secret,Line row,,,\n", "\n");
        await Expect(Page.GetByText("1 valid records found in file lines.csv (from 1 total records)")).ToBeVisibleAsync();

        // The file has three rows: an empty Id with no password, a GUID Id, and an Id that is not
        // a GUID. Only the row without a password is dropped, giving 2 of 3, so a non-GUID Id is
        // still accepted.
        await Upload("import.csv", $",https://a.example.com,ann,,No password,,,\r\n{id},https://b.example.com,bob,bob-secret,Guid row,First,,\r\nlegacy-7,,carl,carl-secret,Legacy row,,,\r\n");
        await Expect(Page.GetByText("2 valid records found in file import.csv (from 3 total records)")).ToBeVisibleAsync();
        await Button("Show data preview").ClickAsync();
        await Expect(Page.Locator("table")).ToContainTextAsync("Guid row");
        await Expect(Page.Locator("table")).ToContainTextAsync("Legacy row");
        await Expect(Page.Locator("table")).Not.ToContainTextAsync("No password");
        // With no group chosen, the team key is refused and only the personal key imports.
        await Field("Encryption key").FillAsync("team-key");
        await Button("Import valid records").ClickAsync();
        await Expect(Page.GetByText("Invalid encryption key!")).ToBeVisibleAsync();
        await Field("Encryption key").FillAsync(Key);
        await Button("Import valid records").ClickAsync();
        // The import button disappears once an import has finished.
        await Expect(Button("Import valid records")).ToHaveCountAsync(0);

        await Upload("team.csv", ",,dave,dave-secret,Team row,,,\r\n");
        await Choose("Group", "Team");
        await Field("Encryption key").FillAsync("team-key");
        await Button("Import valid records").ClickAsync();
        await Expect(Button("Import valid records")).ToHaveCountAsync(0);

        await Search();
        // The three items are two from import.csv and one from team.csv, and the GUID row keeps
        // its Id, as its details link shows.
        await Expect(Page.GetByText("3 \u00a0Items")).ToBeVisibleAsync();
        await Expect(Card("Guid row").Locator($"a[href='/details/{id}/']")).ToBeVisibleAsync();
        await Reveal("Legacy row", Key);
        await Expect(Card("Legacy row")).ToContainTextAsync("carl-secret");
        await Reveal("Team row", "team-key");
        await Expect(Card("Team row")).ToContainTextAsync("dave-secret");
    }

    [Fact]
    public async Task ExportWritesPlainPasswordsOfTheChosenGroup()
    {
        await SignedInUser(Key);
        await AddGroup("Empty Team", "team-key");
        await AddItem("Mail", "mail-secret", Key);
        await Open("/export");
        await Field("Encryption key").FillAsync("wrong");
        await Button("Download").ClickAsync();
        await Expect(Page.GetByText("Invalid encryption key!")).ToBeVisibleAsync();

        await Field("Encryption key").FillAsync(Key);
        var download = await Page.RunAndWaitForDownloadAsync(() => Button("Download").ClickAsync());
        // The file name is WithoutGroup_Passwords_ followed by a date and time stamp, with a .CSV
        // extension.
        Assert.Matches(new Regex(@"^WithoutGroup_Passwords_\d{4}-\d{2}-\d{2}_\d{2}.\d{2}\.CSV$"), download.SuggestedFilename);
        var lines = (await File.ReadAllTextAsync((await download.PathAsync())!)).Split("\r\n");
        Assert.Equal(Header, lines[0]);
        // The item's row holds the user name, the plain password and the label in that order,
        // matching Header.
        Assert.Contains(",mail,mail-secret,Mail,", lines[1]);

        await Choose("Group", "Empty Team");
        await Field("Encryption key").FillAsync("team-key");
        await Button("Download").ClickAsync();
        // A group with no items gives a message instead of a download.
        await Expect(Page.GetByText("No items found!")).ToBeVisibleAsync();
    }

    /// <summary>
    /// Builds the file in memory as UTF-8 from Header, the chosen line ending and the rows exactly
    /// as given, so callers must end each row themselves.
    /// </summary>
    private async Task Upload(string name, string rows, string newLine = "\r\n") =>
        await Page.Locator("input[type=file]").SetInputFilesAsync(new FilePayload
        {
            Name = name, MimeType = "text/csv", Buffer = Encoding.UTF8.GetBytes(Header + newLine + rows)
        });
}
