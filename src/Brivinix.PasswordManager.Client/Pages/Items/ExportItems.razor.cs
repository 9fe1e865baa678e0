/*
 * Export page that writes the chosen items to a CSV file the browser downloads. On load it fetches
 * the groups so one can be picked. The export handler first checks the typed key: against the
 * user's encryption hash when no group is picked (Guid.Empty), or against the chosen group's hash
 * otherwise. Only then does it fetch the items, decrypt each password with that key and hand the
 * CSV bytes to a JavaScript download function. Any failure becomes a message on the page.
 */
#pragma warning disable CS1591
#nullable enable
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Models;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Globalization;

namespace Brivinix.PasswordManager.Client.Pages.Items;

[Route("/export")]
public partial class ExportItems : PageBase
{
    private const string ParentRoute = "/";

    [Inject] private IAppSession _appSession { get; set; } = default!;
    [Inject] private ItemsEndpoint _itemsEndpoint { get; set; } = default!;
    [Inject] private GroupsEndpoint _groupsEndpoint { get; set; } = default!;
    [Inject] private EncryptionService _encryptionService { get; set; } = default!;
    [Inject] private IJSRuntime _jsRuntime { get; set; } = default!;

    private string _errorMessage = string.Empty;
    private List<AppGroup> _groups = new();
    private readonly ExportInput _exportModel = new();

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        if (!_isAuthenticated)
        {
            return;
        }

        LoadingStart(false, true);
        _groups = (await _groupsEndpoint.Get()).ToList();
        LoadingEnd();
    }

    private async Task GenerateExportData()
    {
        // If LoadingStart returns true the handler exits here, before the try block, so the
        // finally block's LoadingEnd does not run for this call.
        if (LoadingStart())
        {
            return;
        }
        _errorMessage = string.Empty;
        try
        {
            if (string.IsNullOrEmpty(_exportModel.EncryptionKey))
            {
                throw new UserErrorException("Please provide encryption key!");
            }
            var fileName = "WithoutGroup";
            if (_exportModel.GroupId == Guid.Empty)
            {
                if (string.IsNullOrEmpty(_appSession.CurrentUserEncryptionHash))
                {
                    throw new UserErrorException("Invalid encryption hash!");
                }
                // An empty or null result from CheckEncryptionKey counts as a wrong key.
                if (string.IsNullOrEmpty(await _encryptionService.CheckEncryptionKey(_exportModel.EncryptionKey)))
                {
                    throw new UserErrorException("Invalid encryption key!");
                }
            }
            else
            {
                // When no group matches, FirstOrDefault yields a default tuple (Guid.Empty, null,
                // null), so the check below rejects a missing group as well as a group with no
                // hash.
                var group = _groups.Where(g => g.Id == _exportModel.GroupId)
                    .Select(g => new ValueTuple<Guid, string, string>(g.Id, g.EncryptionHash, g.Name)).FirstOrDefault();
                if (group.Item1 == Guid.Empty || string.IsNullOrEmpty(group.Item2))
                {
                    throw new UserErrorException("Invalid group selection!");
                }
                fileName = group.Item3;
                if (string.IsNullOrEmpty(await _encryptionService.CheckEncryptionKey(_exportModel.EncryptionKey, group.Item1, group.Item2)))
                {
                    throw new UserErrorException("Invalid encryption key!");
                }
            }

            var records = (await _itemsEndpoint.Get(groupId: _exportModel.GroupId)).ToList();
            // Returning here still passes through finally, so the loading state is ended.
            if (!records.Any())
            {
                _errorMessage = "No items found!";
                return;
            }

            var fileContents = await GenerateCsv(records, _exportModel.EncryptionKey);
            // Spaces in the group name become underscores. For example, a group named "My Sites"
            // gives a file name starting with "My_Sites_Passwords_", followed by the local time in
            // yyyy-MM-dd_HH:mm form.
            await _jsRuntime.InvokeVoidAsync("downloadFileFromByteArray", $"{fileName.Replace(" ", "_")}_Passwords_{DateTime.Now:yyyy-MM-dd_HH:mm}.CSV", fileContents);
        }
        catch (UserErrorException uee)
        {
            _errorMessage = uee.Message;
        }
        catch (OfflineException)
        {
            _errorMessage = "This operation cannot be performed while offline!";
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e);
            _errorMessage = "Unable to export data!";
        }
        finally
        {
            LoadingEnd();
        }
    }

    private async Task<byte[]> GenerateCsv(List<AppItem> records, string encryptionKey)
    {
        await using var writer = new StringWriter();
        // Passing false as the last argument means the CsvWriter does not leave the StringWriter
        // open. Rows are ended with CRLF, and values are formatted with the invariant culture.
        await using var csv = new CsvWriter(writer, new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            NewLine = "\r\n"
        }, false);
        csv.WriteHeader<ImportItem>();
        // Ends the header row; each record below is likewise followed by NextRecordAsync to close
        // its row.
        await csv.NextRecordAsync();
        foreach (var record in records)
        {
            // Passwords are decrypted with the key the user typed and written to the CSV as plain
            // text.
            var password = await _encryptionService.DecryptPassword(record.Password, encryptionKey);
            csv.WriteRecord(new ImportItem
            {
                Id = record.Id.ToString(), Address = record.Address,
                UserName = record.UserName, Password = password, Label = record.Label,
                Description = record.Description, CreatedAt = record.CreatedAt,
                LastModified = record.LastModified
            });
            await csv.NextRecordAsync();
        }
        // Encoding.UTF8.GetBytes does not add a byte-order mark.
        return System.Text.Encoding.UTF8.GetBytes(writer.ToString());
    }
}
