/*
 * Lets a signed-in user upload a CSV of passwords, preview the rows that carry a password, and
 * import them encrypted, either ungrouped or into one of their groups. OnInitializedAsync loads
 * the groups once. An upload runs OnFilesUploadedHandleAsync, which calls ProcessUploadedFileAsync
 * to fill _importItems and then sets the result message that BuildRenderTree uses to decide
 * whether to show the form and the preview. Submitting the form runs DoImportData, which verifies
 * the key, encrypts each password and sends all rows in one ImportItems call before clearing the
 * page state. Every handler returns at once when LoadingStart(false) is true, and otherwise calls
 * LoadingEnd in its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Shared.Models;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace Brivinix.PasswordManager.Client.Pages.Items;

[Route("/import")]
public class ImportItems : PageBase
{
    /// <summary>
    /// Supplies the current account and user ids stamped on each imported item, and the ConsoleLog
    /// used for errors that are not shown to the user verbatim.
    /// </summary>
    [Inject] private IAppSession _appSession { get; set; } = null!;
    [Inject] private ItemsEndpoint _itemsEndpoint { get; set; } = null!;
    [Inject] private GroupsEndpoint _groupsEndpoint { get; set; } = null!;
    /// <summary>
    /// Used twice per import: once to check the typed key against the chosen group, then once per
    /// row to encrypt its password.
    /// </summary>
    [Inject] private EncryptionService _encryptionService { get; set; } = null!;
    /// <summary>
    /// Used only to hand the generated sample CSV to the browser for download.
    /// </summary>
    [Inject] private IJSRuntime _jsRuntime { get; set; } = null!;

    private const string ParentRoute = "/";
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes. It is both the limit in the size check and the
    /// maxAllowedSize of the read stream, so the two limits agree; a file of exactly 5,242,880
    /// bytes passes.
    /// </summary>
    private const int MaxFileSize = 5 * 1024 * 1024;

    /// <summary>
    /// A non-empty value renders the alert. Each handler clears it before doing work, so an old
    /// error disappears when the next action starts.
    /// </summary>
    private string _errorMessage = string.Empty;
    /// <summary>
    /// Appended to the drop zone's class list. It holds "drag-enter" while a file is dragged over
    /// the zone and null otherwise; concatenating null adds nothing.
    /// </summary>
    private string _dragEnterStyle = null!;
    /// <summary>
    /// Gates the whole lower part of the page: while empty, BuildRenderTree stops after the alert,
    /// so neither the form nor the preview renders. It is set only after a file parses without
    /// throwing and cleared after a successful import.
    /// </summary>
    private string _importDataMessage = string.Empty;
    /// <summary>
    /// Toggled by the preview button; the table renders only when this is true and rows exist.
    /// </summary>
    private bool _showImportedData;

    /// <summary>
    /// Rows from the latest upload that have a non-empty password. The list is replaced, not
    /// cleared, at the start of each upload and after a successful import.
    /// </summary>
    private List<ImportItem> _importItems { get; set; } = new();
    /// <summary>
    /// Filled once at initialisation; it feeds the group options and the lookup of the selected
    /// group's hash in DoImportData.
    /// </summary>
    private List<AppGroup> _groups = new();
    /// <summary>
    /// Bound to the group select and the key field; the EditForm validates it before OnValidSubmit
    /// runs DoImportData.
    /// </summary>
    private readonly ImportInput _importModel = new();

    /// <summary>
    /// The integers passed to each Open or Add call are Blazor sequence numbers used to diff
    /// renders, so each must stay unique and fixed for its position in this method. The page
    /// renders, in order, the title, the sample button, the drop zone, the alert, and then, only
    /// after an upload message exists, the result row, the import form and the preview.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isAuthenticated)
        {
            return;
        }

        builder.OpenComponent<SectionTitle>(0);
        builder.AddAttribute(1, "ShowConnectionStatus", true);
        builder.AddAttribute(2, "Loader", _loading);
        builder.AddAttribute(3, "BackActionUrl", ParentRoute);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(title => title.AddContent(5, "Import Passwords")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(7);
        builder.AddAttribute(8, "Class", "mb-3");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(10);
            grid.AddAttribute(11, "xs", 12);
            grid.AddAttribute(12, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudButton>(13);
                item.AddAttribute(14, "Variant", Variant.Outlined);
                item.AddAttribute(15, "Color", Color.Tertiary);
                item.AddAttribute(16, "StartIcon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>");
                // Clicking starts DownloadSampleCsv, which shares the loading guard with the other
                // handlers.
                item.AddAttribute(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadSampleCsv));
                item.AddAttribute(18, "ChildContent", (RenderFragment)(button => button.AddContent(19, "Download CSV Sample")));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(21);
        // The drag handlers only switch the highlight class. Even ondrop just clears it; the file
        // itself is picked up by the InputFile's OnChange.
        builder.AddAttribute(22, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragEnterStyle = "drag-enter"; }));
        builder.AddAttribute(23, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragEnterStyle = null!; }));
        builder.AddAttribute(24, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragEnterStyle = null!; }));
        builder.AddAttribute(25, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragEnterStyle = null!; }));
        builder.AddAttribute(26, "Class", "mb-4 mud-button-outlined mud-button-outlined-info drag-drop-zone " + _dragEnterStyle);
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(dropZone =>
        {
            dropZone.OpenComponent<InputFile>(28);
            // Each selection or drop runs the full parse and replaces any earlier result.
            dropZone.AddAttribute(29, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFilesUploadedHandleAsync));
            dropZone.AddAttribute(30, "class", "drag-drop-input");
            dropZone.CloseComponent();
            dropZone.OpenComponent<MudText>(32);
            dropZone.AddAttribute(33, "Typo", Typo.h5);
            dropZone.AddAttribute(34, "Class", "drag-drop-text");
            dropZone.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, "Drag and drop files here or click to browse file")));
            dropZone.CloseComponent();
        }));
        builder.CloseComponent();

        if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenComponent<AlertMessage>(37);
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(alert => alert.AddContent(39, _errorMessage)));
            builder.CloseComponent();
        }

        // After a failed upload this message is still empty, because the handler clears it first,
        // so only the alert shows. This holds even if some rows were added before the failure.
        if (string.IsNullOrEmpty(_importDataMessage))
        {
            return;
        }

        builder.OpenComponent<MudGrid>(40);
        builder.AddAttribute(41, "Class", "mt-3");
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(grid =>
        {
            // With valid rows the message is shown in primary colour beside the preview toggle.
            // With none, say "No valid records found in file a.csv (4 total records)", only the
            // warning-coloured message is shown. The return ends just this fragment.
            if (_importItems.Any())
            {
                grid.OpenComponent<MudItem>(43);
                grid.AddAttribute(44, "xs", 12);
                grid.AddAttribute(45, "md", 9);
                grid.AddAttribute(46, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudText>(47);
                    item.AddAttribute(48, "Typo", Typo.body1);
                    item.AddAttribute(49, "Color", Color.Primary);
                    item.AddAttribute(50, "Class", "py-2");
                    item.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, _importDataMessage)));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
                grid.OpenComponent<MudItem>(54);
                grid.AddAttribute(55, "xs", 12);
                grid.AddAttribute(56, "md", 3);
                grid.AddAttribute(57, "Class", "text-end");
                grid.AddAttribute(58, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudButton>(59);
                    item.AddAttribute(60, "Variant", Variant.Outlined);
                    item.AddAttribute(61, "Color", Color.Secondary);
                    item.AddAttribute(62, "StartIcon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M19,3H5C3.89,3,3,3.9,3,5v14c0,1.1,0.89,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.11,3,19,3z M19,19H5V7h14V19z M13.5,13 c0,0.83-0.67,1.5-1.5,1.5s-1.5-0.67-1.5-1.5c0-0.83,0.67-1.5,1.5-1.5S13.5,12.17,13.5,13z M12,9c-2.73,0-5.06,1.66-6,4 c0.94,2.34,3.27,4,6,4s5.06-1.66,6-4C17.06,10.66,14.73,9,12,9z M12,15.5c-1.38,0-2.5-1.12-2.5-2.5c0-1.38,1.12-2.5,2.5-2.5 c1.38,0,2.5,1.12,2.5,2.5C14.5,14.38,13.38,15.5,12,15.5z\"/></g>");
                    item.AddAttribute(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showImportedData = !_showImportedData; }));
                    // The label follows the flag, so the first click reads "Show data preview" and
                    // sets it true.
                    item.AddAttribute(64, "ChildContent", (RenderFragment)(button => button.AddContent(65, _showImportedData ? "Hide data preview" : "Show data preview")));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
                return;
            }

            grid.OpenComponent<MudItem>(66);
            grid.AddAttribute(67, "xs", 12);
            grid.AddAttribute(68, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudText>(69);
                item.AddAttribute(70, "Typo", Typo.body1);
                item.AddAttribute(71, "Color", Color.Warning);
                item.AddAttribute(72, "Class", "py-2");
                item.AddAttribute(73, "ChildContent", (RenderFragment)(text => text.AddContent(74, _importDataMessage)));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();

        // The form is built only when at least one valid row exists, so DoImportData is reached
        // only with a non-empty _importItems.
        if (_importItems.Any())
        {
            builder.OpenComponent<EditForm>(75);
            builder.AddAttribute(76, "Model", _importModel);
            // DoImportData runs only after the DataAnnotationsValidator below accepts
            // _importModel; it still checks the key itself.
            builder.AddAttribute(77, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, DoImportData));
            builder.AddAttribute(78, "autocomplete", "off");
            builder.AddAttribute(79, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenComponent<DataAnnotationsValidator>(80);
                form.CloseComponent();
                form.OpenComponent<MudCard>(82);
                form.AddAttribute(83, "Class", "mt-4");
                form.AddAttribute(84, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudCardContent>(85);
                    card.AddAttribute(86, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<MudGrid>(87);
                        content.AddAttribute(88, "ChildContent", (RenderFragment)(grid =>
                        {
                            grid.OpenComponent<MudItem>(89);
                            grid.AddAttribute(90, "xs", 12);
                            grid.AddAttribute(91, "md", 6);
                            grid.AddAttribute(92, "Class", "mt-3");
                            grid.AddAttribute(93, "ChildContent", (RenderFragment)(item =>
                            {
                                item.OpenComponent<MudSelect<Guid>>(94);
                                item.AddAttribute(95, "Label", "Group");
                                // Binds validation messages for the select to the GroupId
                                // property.
                                item.AddAttribute(96, "For", (Expression<Func<Guid>>)(() => _importModel.GroupId));
                                item.AddAttribute(97, "Dense", true);
                                item.AddAttribute(98, "Variant", Variant.Outlined);
                                item.AddAttribute(99, "AnchorOrigin", Origin.BottomCenter);
                                item.AddAttribute(100, "Value", _importModel.GroupId);
                                item.AddAttribute(101, "ValueChanged", EventCallback.Factory.Create<Guid>(this, value => { _importModel.GroupId = value; }));
                                item.AddAttribute(102, "ChildContent", (RenderFragment)(options =>
                                {
                                    options.OpenComponent<MudSelectItem<Guid>>(103);
                                    // Guid.Empty stands for no group; DoImportData maps it to a
                                    // null group id and null hash.
                                    options.AddAttribute(104, "Value", Guid.Empty);
                                    options.AddAttribute(105, "ChildContent", (RenderFragment)(option => option.AddContent(106, "[Without Group]")));
                                    options.CloseComponent();
                                    // One option per loaded group, valued by its Id and labelled
                                    // with its Name.
                                    foreach (var group in _groups)
                                    {
                                        options.OpenComponent<MudSelectItem<Guid>>(107);
                                        options.AddAttribute(108, "Value", group.Id);
                                        options.AddAttribute(109, "ChildContent", (RenderFragment)(option => option.AddContent(110, group.Name)));
                                        options.CloseComponent();
                                    }
                                }));
                                item.CloseComponent();
                            }));
                            grid.CloseComponent();
                            grid.OpenComponent<MudItem>(112);
                            grid.AddAttribute(113, "xs", 12);
                            grid.AddAttribute(114, "md", 6);
                            grid.AddAttribute(115, "Class", "mt-3");
                            grid.AddAttribute(116, "ChildContent", (RenderFragment)(item =>
                            {
                                item.OpenComponent<MudTextField<string>>(117);
                                item.AddAttribute(118, "Variant", Variant.Outlined);
                                item.AddAttribute(119, "Label", "Encryption key");
                                item.AddAttribute(120, "For", (Expression<Func<string>>)(() => _importModel.EncryptionKey));
                                // Masks the key as it is typed; "new-password" asks the browser
                                // not to fill in a saved password.
                                item.AddAttribute(121, "InputType", InputType.Password);
                                item.AddAttribute(122, "autocomplete", "new-password");
                                item.AddAttribute(123, "Value", _importModel.EncryptionKey);
                                // The key lives only in the model until a successful import resets
                                // it to empty.
                                item.AddAttribute(124, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _importModel.EncryptionKey = value; }));
                                item.CloseComponent();
                            }));
                            grid.CloseComponent();
                        }));
                        content.CloseComponent();
                    }));
                    card.CloseComponent();
                    card.OpenComponent<MudCardActions>(126);
                    card.AddAttribute(127, "ChildContent", (RenderFragment)(actions =>
                    {
                        actions.OpenComponent<MudButton>(128);
                        // Submitting triggers EditForm validation rather than calling DoImportData
                        // directly.
                        actions.AddAttribute(129, "ButtonType", ButtonType.Submit);
                        actions.AddAttribute(130, "Variant", Variant.Filled);
                        actions.AddAttribute(131, "Color", Color.Primary);
                        actions.AddAttribute(132, "StartIcon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M5,10h4v6h6v-6h4l-7-7L5,10z\"/></g>");
                        actions.AddAttribute(133, "Class", "ms-2 mb-4");
                        actions.AddAttribute(134, "ChildContent", (RenderFragment)(button => button.AddContent(135, "Import valid records")));
                        actions.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                form.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Both conditions are needed: the flag can stay true after a new upload yields no rows.
        if (_showImportedData && _importItems.Any())
        {
            builder.OpenComponent<MudDivider>(136);
            builder.AddAttribute(137, "Class", "mt-3");
            builder.CloseComponent();
            builder.OpenComponent<MudText>(139);
            builder.AddAttribute(140, "Color", Color.Secondary);
            builder.AddAttribute(141, "Typo", Typo.h5);
            builder.AddAttribute(142, "Class", "mt-3 mb-2");
            builder.AddAttribute(143, "ChildContent", (RenderFragment)(text => text.AddContent(144, "Preview import data")));
            builder.CloseComponent();
            builder.OpenComponent<MudTable<ImportItem>>(146);
            // Only address, user name, label and description are displayed. The password, id and
            // timestamps of each row are never rendered.
            builder.AddAttribute(147, "Items", _importItems);
            builder.AddAttribute(148, "Dense", false);
            builder.AddAttribute(149, "Hover", true);
            builder.AddAttribute(150, "Bordered", false);
            builder.AddAttribute(151, "Striped", true);
            builder.AddAttribute(152, "HeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudTh>(153);
                header.AddAttribute(154, "ChildContent", (RenderFragment)(cell => cell.AddContent(155, "URL/Address")));
                header.CloseComponent();
                header.OpenComponent<MudTh>(157);
                header.AddAttribute(158, "ChildContent", (RenderFragment)(cell => cell.AddContent(159, "UserName")));
                header.CloseComponent();
                header.OpenComponent<MudTh>(161);
                header.AddAttribute(162, "ChildContent", (RenderFragment)(cell => cell.AddContent(163, "Label")));
                header.CloseComponent();
                header.OpenComponent<MudTh>(165);
                header.AddAttribute(166, "ChildContent", (RenderFragment)(cell => cell.AddContent(167, "Description")));
                header.CloseComponent();
            }));
            builder.AddAttribute(168, "RowTemplate", (RenderFragment<ImportItem>)(context => row =>
            {
                row.OpenComponent<MudTd>(169);
                row.AddAttribute(170, "DataLabel", "URL/Address");
                row.AddAttribute(171, "ChildContent", (RenderFragment)(cell => cell.AddContent(172, context.Address)));
                row.CloseComponent();
                row.OpenComponent<MudTd>(174);
                row.AddAttribute(175, "DataLabel", "UserName");
                row.AddAttribute(176, "ChildContent", (RenderFragment)(cell => cell.AddContent(177, context.UserName)));
                row.CloseComponent();
                row.OpenComponent<MudTd>(179);
                row.AddAttribute(180, "DataLabel", "Label");
                row.AddAttribute(181, "ChildContent", (RenderFragment)(cell => cell.AddContent(182, context.Label)));
                row.CloseComponent();
                row.OpenComponent<MudTd>(184);
                row.AddAttribute(185, "DataLabel", "Description");
                row.AddAttribute(186, "ChildContent", (RenderFragment)(cell => cell.AddContent(187, context.Description)));
                row.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Unauthenticated visitors get no group request. LoadingStart is called only after the base
    /// initialisation and the authentication check.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        if (!_isAuthenticated)
        {
            return;
        }

        // The initial load redraws the page to show the loader and ends with LoadingEnd.
        LoadingStart(false, true);

        // Materialised to a list, so the select and the lookup in DoImportData read the same
        // snapshot.
        _groups = (await _groupsEndpoint.Get(false)).ToList();

        LoadingEnd();
    }

    #region Main operations

    /// <summary>
    /// The error, message and rows are reset before parsing, so a failed upload never leaves the
    /// previous file's preview or form on screen.
    /// </summary>
    private async Task OnFilesUploadedHandleAsync(InputFileChangeEventArgs e)
    {
        if (LoadingStart(false))
        {
            return;
        }

        _errorMessage = string.Empty;
        _importDataMessage = string.Empty;
        _importItems = new List<ImportItem>();
        try
        {
            var totalRecords = await ProcessUploadedFileAsync(e.File);
            // The total counts every data row, valid or not. For example, 5 rows with 3 valid
            // passwords in x.csv gives "3 valid records found in file x.csv (from 5 total
            // records)".
            _importDataMessage = !_importItems.Any() ? $"No valid records found in file {e.File.Name} ({totalRecords} total records)" : $"{_importItems.Count} valid records found in file {e.File.Name} (from {totalRecords} total records)";
        }
        catch (UserErrorException ex)
        {
            // UserErrorException texts are meant for display and are shown as they are. Any other
            // exception, such as malformed CSV, is logged and replaced by a generic message.
            _errorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            _appSession.ConsoleLog(ex, true);
            _errorMessage = "Invalid file and/or content!";
        }
        finally
        {
            LoadingEnd();
        }
    }

    /// <summary>
    /// Checks run in this order, before any byte is read: file present, extension, size. The method
    /// returns the number of data rows read after the header, including rejected ones, and adds
    /// each accepted row straight to _importItems.
    /// </summary>
    private async Task<int> ProcessUploadedFileAsync(IBrowserFile? file)
    {
        if (file == null)
        {
            throw new UserErrorException("No file uploaded!");
        }

        // The comparison ignores case and looks only at the last extension. "Data.CSV" and
        // "a.tar.csv" pass; "data.txt" and a name with no extension fail.
        if (Path.GetExtension(file.Name).ToLower() != ".csv")
        {
            throw new UserErrorException("File type not allowed. The accepted file type is *.CSV (Comma Separated Values).");
        }

        if (file.Size > MaxFileSize)
        {
            throw new UserErrorException($"\"{file.Name}\" is too big. Max file size is {MaxFileSize} bytes.");
        }

        // The maxAllowedSize here limits what the browser stream will deliver, matching the size
        // check above.
        using var reader = new StreamReader(file.OpenReadStream(maxAllowedSize: MaxFileSize));
        // MissingFieldFound and BadDataFound are set to null so short rows or stray quotes do not
        // throw, and absent columns map as empty or default values. The password check below is
        // what rejects unusable rows. NewLine is left unset, so rows may end in CRLF, CR or LF.
        var config = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null
        };
        // leaveOpen: false means disposing the CsvReader also disposes the StreamReader.
        using var csv = new CsvReader(reader, config, leaveOpen: false);
        // The first ReadAsync loads the header row, and ReadHeader records its column names so
        // that GetRecord maps the following rows by name.
        await csv.ReadAsync();
        csv.ReadHeader();
        var totalRecords = 0;
        while (await csv.ReadAsync())
        {
            // Counted before parsing, so the number in a rejection message is the 1-based position
            // of the data row: the third row after the header is record 3.
            totalRecords++;
            try
            {
                // Maps the row onto ImportItem by header names. A value that cannot be converted,
                // for example a non-date CreatedAt, throws here and only that row is skipped.
                var record = csv.GetRecord<ImportItem>();
                // A null record or a missing or empty password rejects the row; it still counts
                // toward the total.
                if (string.IsNullOrEmpty(record?.Password))
                {
                    throw new Exception($"Invalid password for record {totalRecords}");
                }

                // Rows are appended to the list that each upload starts empty, so a second upload
                // before importing replaces the rows of the first.
                _importItems.Add(record);
            }
            catch (Exception e)
            {
                // Row errors are logged and never shown, and the loop continues with the next row.
                _appSession.ConsoleLog(e, true);
            }
        }

        return totalRecords;
    }

    /// <summary>
    /// Steps run in a fixed order: require a key, resolve the selected group, verify the key, build
    /// and encrypt every item, send them in one call, then reset the page. The key must be verified
    /// before any password is encrypted with it. A failure at any step leaves the rows and the form
    /// as they were, so the user can correct the input and resubmit.
    /// </summary>
    private async Task DoImportData()
    {
        if (LoadingStart(false))
        {
            return;
        }

        _errorMessage = string.Empty;
        try
        {
            if (string.IsNullOrEmpty(_importModel.EncryptionKey))
            {
                throw new UserErrorException("Encryption key not provided!");
            }

            Guid? groupId = null;
            string? groupHash = null;
            if (_importModel.GroupId != Guid.Empty)
            {
                (groupId, groupHash) = _groups.Where(g => g.Id == _importModel.GroupId).Select(g => (g.Id, g.EncryptionHash)).FirstOrDefault();
                // groupId has just been assigned from a non-nullable Guid, so .Value cannot fail
                // here.
                if (groupId!.Value == Guid.Empty || string.IsNullOrEmpty(groupHash))
                {
                    throw new UserErrorException("Invalid group selection!");
                }
            }

            // Without a group, both the id and the hash are passed as null. A null or empty result
            // counts as a wrong key, and the returned hash is stamped on every item.
            var encryptionHash = await _encryptionService.CheckEncryptionKey(_importModel.EncryptionKey, groupId, groupHash);
            if (string.IsNullOrEmpty(encryptionHash))
            {
                throw new UserErrorException("Invalid encryption key!");
            }

            var payload = new List<AppItem>();
            foreach (var item in _importItems)
            {
                // A usable GUID in the Id column is kept as the item's Id. An empty or unparseable
                // value, such as "abc", gets a fresh GUID.
                if (string.IsNullOrEmpty(item.Id) || !Guid.TryParse(item.Id, out Guid id))
                {
                    id = Guid.NewGuid();
                }

                // Passwords are encrypted one at a time with the typed key, awaiting each in turn.
                var encryptedPassword = await _encryptionService.EncryptPassword(item.Password, _importModel.EncryptionKey);
                // Null user names and labels become empty strings, while Address and Description
                // pass through unchanged. Timestamps are converted to UTC; a missing CreatedAt
                // becomes the current UTC time and a missing LastModified stays null. The object
                // returned by UpdateHash, called after all fields are set, is what gets added.
                payload.Add(new AppItem
                {
                    Id = id,
                    AccountId = _appSession.CurrentAccountId,
                    UserId = _appSession.CurrentUserId,
                    GroupId = groupId,
                    Address = item.Address,
                    UserName = item.UserName ?? string.Empty,
                    Password = encryptedPassword,
                    Label = item.Label ?? string.Empty,
                    Description = item.Description,
                    EncryptionHash = encryptionHash,
                    CreatedAt = item.CreatedAt?.ToUniversalTime() ?? DateTime.UtcNow,
                    LastModified = item.LastModified?.ToUniversalTime(),
                }.UpdateHash());
            }

            // All items go in a single request. A false result is turned into a generic error and
            // reported as "Unable to import data!".
            if (!await _itemsEndpoint.ImportItems(payload))
            {
                throw new Exception("Unknown error!");
            }

            // Clearing the message hides the result section, the form and the preview on the next
            // render, and the key is wiped from the model.
            _importDataMessage = string.Empty;
            _showImportedData = false;
            _importItems = new List<ImportItem>();
            _importModel.GroupId = Guid.Empty;
            _importModel.EncryptionKey = string.Empty;
        }
        catch (UserErrorException e)
        {
            _errorMessage = e.Message;
        }
        catch (OfflineException)
        {
            // OfflineException gets its own message, separate from the generic failure.
            _errorMessage = "This operation cannot be performed while offline!";
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            _errorMessage = "Unable to import data!";
        }
        finally
        {
            LoadingEnd();
        }
    }

    /// <summary>
    /// Produces a two-line file: the header and one example row whose text values name each column
    /// and say whether it is required.
    /// </summary>
    private async Task DownloadSampleCsv()
    {
        if (LoadingStart(false))
        {
            return;
        }

        _errorMessage = string.Empty;
        try
        {
            // The sample is built in memory and written with the culture the reader uses and CRLF
            // line endings. The header comes from ImportItem, so its column names match
            // what GetRecord maps on upload.
            await using var writer = new StringWriter();
            var config = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                NewLine = "\r\n"
            };
            await using var csv = new CsvWriter(writer, config, leaveOpen: false);
            csv.WriteHeader<ImportItem>();
            // Each NextRecordAsync ends the current line with the configured CRLF: first after the
            // header, then after the sample row.
            await csv.NextRecordAsync();
            csv.WriteRecord(new ImportItem
            {
                Id = "Record GUID (Optional)",
                Address = "URL/Address (Optional)",
                UserName = "UserName (Optional)",
                Password = "Password/Secret (Required)",
                Label = "Label (Optional)",
                Description = "Description (Optional)",
                CreatedAt = DateTime.Now,
                LastModified = null,
            });
            await csv.NextRecordAsync();
            
            // Encoding.UTF8.GetBytes returns the text bytes without a byte-order mark.
            var bytes = Encoding.UTF8.GetBytes(writer.ToString());
            // The bytes and the file name are passed to the browser-side function
            // "downloadFileFromByteArray", which is invoked without expecting a return value.
            await _jsRuntime.InvokeVoidAsync("downloadFileFromByteArray", "PasswordsImportSample.CSV", bytes);
        }
        catch (UserErrorException e)
        {
            _errorMessage = e.Message;
        }
        catch (OfflineException)
        {
            _errorMessage = "This operation cannot be performed while offline!";
        }
        catch (Exception e)
        {
            _appSession.ConsoleLog(e, true);
            _errorMessage = "Unable to export data!";
        }
        finally
        {
            LoadingEnd();
        }
    }
    #endregion
}
