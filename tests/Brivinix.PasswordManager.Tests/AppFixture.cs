/*
 * Starts the server as a child process and one Chromium, shared by every test class in the "app"
 * collection, and reads the e-mails the server writes as files into a temporary folder.
 * InitializeAsync picks a free port, starts the server on it, polls until the server answers and
 * only then launches the browser. DisposeAsync closes the browser, kills the server and deletes
 * the mail folder. CreateUser registers through the API and, unless told not to, confirms the
 * address by following the link in the newest mail to it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using Xunit;

namespace Brivinix.PasswordManager.Tests;

/// <summary>
/// xUnit creates one AppFixture for all test classes marked with this collection name, so the
/// server and the browser start once, not once per class.
/// </summary>
[CollectionDefinition(Name)]
public class AppCollection : ICollectionFixture<AppFixture>
{
    public const string Name = "app";
}

/// <summary>
/// Starts the server stand-in on a free loopback port with a fresh mail folder, and one headless
/// Chromium for all end-to-end tests.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    private Process _server = null!;
    private IPlaywright _playwright = null!;

    public string BaseUrl { get; private set; } = string.Empty;

    public string MailFolder { get; } = Directory.CreateTempSubdirectory("mails").FullName;

    public IBrowser Browser { get; private set; } = null!;

    public HttpClient Api { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 makes the OS pick a free port; the listener is stopped right away so the server
        // can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // The test's own output folder names the configuration the server was built with.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // From the test output bin/<configuration>/<framework>, five parents up is the repository
        // root; the server's output folder is then found under the same configuration and
        // framework names.
        var serverFolder = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "stubs",
            "Brivinix.PasswordManager.Server", "bin", output.Parent.Name, output.Name);
        _server = Process.Start(new ProcessStartInfo("dotnet",
            ["Brivinix.PasswordManager.Server.dll", "--urls", BaseUrl, "--MailFolder", MailFolder])
        {
            WorkingDirectory = serverFolder, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        // Standard output is read and discarded, so the redirected pipe cannot fill up and block
        // the server; error lines are copied to the test's stderr.
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, e) => Console.Error.WriteLine(e.Data);
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        Api = new HttpClient { BaseAddress = new Uri(BaseUrl + "/api/") };
        // Retries every 200 ms while the request throws, either because the connection is refused
        // or because the status is not a success; after 150 retries (about 30 s) the exception
        // escapes. "/" resolves to the site root, which the server answers with index.html.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                (await Api.GetAsync("/")).EnsureSuccessStatusCode();
                break;
            }
            catch (HttpRequestException) when (attempt < 150)
            {
                await Task.Delay(200);
            }
        }

        Assertions.SetDefaultExpectTimeout(15000);
        _playwright = await Playwright.CreateAsync();
        Browser = await _playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
        {
            ExecutablePath = "/usr/bin/chromium",
            Args = ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update",
                "--disable-sync", "--no-first-run"]
        });
    }

    public async Task DisposeAsync()
    {
        await Browser.CloseAsync();
        _playwright.Dispose();
        // true kills the whole process tree, not only the dotnet host.
        _server.Kill(true);
        Directory.Delete(MailFolder, true);
    }

    /// <summary>
    /// The link in the newest e-mail written to the address.
    /// </summary>
    public string LastLink(string email)
    {
        var mail = Directory.GetFiles(MailFolder).Order().Select(File.ReadAllText).Last(m => m.Contains($"To: {email}\n"));
        return Regex.Match(mail, @"http\S+").Value;
    }

    public int MailCount(string email) =>
        Directory.GetFiles(MailFolder).Count(f => File.ReadAllText(f).Contains($"To: {email}\n"));

    /// <summary>
    /// Registers through the API, so the account's first user is an Admin; confirm leaves the
    /// e-mail unconfirmed when false.
    /// </summary>
    public async Task<string> CreateUser(string key = "personal-key", bool confirm = true)
    {
        // "N" writes the Guid as 32 hex digits, so each call gets an address that is not yet
        // registered.
        var email = $"user{Guid.NewGuid():N}@example.com";
        (await Api.PostAsJsonAsync("Account/Register", new
        {
            Email = email, Password = "Secret123!", FirstName = "Ann", LastName = "Lee",
            EncryptionHash = Shared.Services.HashProvider.ComputeSha256(key), ReturnUrl = BaseUrl + "/"
        })).EnsureSuccessStatusCode();
        if (confirm)
        {
            // The userId and code values are taken from the query string as they appear there,
            // without URL-decoding.
            var query = new Uri(LastLink(email)).Query;
            (await Api.PostAsJsonAsync("Account/ConfirmEmail", new
            {
                UserId = Regex.Match(query, "userId=([^&]+)").Groups[1].Value,
                Code = Regex.Match(query, "code=([^&]+)").Groups[1].Value
            })).EnsureSuccessStatusCode();
        }
        return email;
    }
}
