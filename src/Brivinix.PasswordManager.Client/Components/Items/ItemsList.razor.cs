/*
 * Renders a searchable list of stored password entries, each as a card with group, label, address,
 * user name, password and notes, plus copy, show/hide, details, edit and delete actions. The
 * search form writes into one ItemsSearch model. Submitting it stores the text and group filters
 * in the app session and calls LoadData, which replaces _items with fresh ViewAppItem wrappers
 * that the render methods read. OnParametersSetAsync restores those session filters and, when
 * AutoLoad is set, loads at once. Delete and sync paths call LoadingStart first and finish through
 * LoadData or LoadingEnd.
 */
using System.Linq.Expressions;
using System.Net;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Models;
using Brivinix.PasswordManager.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Brivinix.PasswordManager.Client.Components.Items
{
    public class ItemsList : ItemsViewComponentBase
    {
        /// <summary>
        /// Option value meaning "any group". It is also the session default for the group filter,
        /// and OnParametersSetAsync checks for it when AutoLoad is off.
        /// </summary>
        private const string AllGroupsKey = "*";
        /// <summary>
        /// Applied to the group name, label, link and inline text so they share one line height.
        /// </summary>
        private const string ItemTextStyle = "line-height: 26px;";

        /// <summary>
        /// SVG path markup passed as the search button's start icon. The constants below are passed
        /// the same way to the copy, details, edit and delete buttons.
        /// </summary>
        private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
        private const string CopyIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z\"/>";
        private const string DetailsIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 5v14H5V5h14m1.1-2H3.9c-.5 0-.9.4-.9.9v16.2c0 .4.4.9.9.9h16.2c.4 0 .9-.5.9-.9V3.9c0-.5-.5-.9-.9-.9zM11 7h6v2h-6V7zm0 4h6v2h-6v-2zm0 4h6v2h-6zM7 7h2v2H7zm0 4h2v2H7zm0 4h2v2H7z\"/>";
        private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
        private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";

        /// <summary>
        /// Used only in OnInitializedAsync to fill _groups for the group dropdown.
        /// </summary>
        [Inject]
        private GroupsEndpoint _groupsEndpoint { get; set; } = default!;

        /// <summary>
        /// True until a search runs or AutoLoad loads, and set back to true by a group change. It
        /// gates the list header and the reloads in OnOutOfSyncChanged and SyncData, and it is
        /// passed to NoDataMessage.
        /// </summary>
        private bool _notInitialized = true;
        private string _errorMessage = string.Empty;
        /// <summary>
        /// Bound to the form fields; its Text, group and IsOutOfSync values feed the query in
        /// LoadData.
        /// </summary>
        private ItemsSearch _searchModel = new ItemsSearch();
        /// <summary>
        /// Rebuilt on each load, so per-item UI state lasts only until the next LoadData or group
        /// change.
        /// </summary>
        private List<ViewAppItem> _items = new List<ViewAppItem>();
        /// <summary>
        /// Dropdown options that follow the two fixed entries.
        /// </summary>
        private List<AppGroup> _groups = new List<AppGroup>();

        [Parameter]
        public string Title { get; set; } = string.Empty;

        [Parameter]
        public bool AutoLoad { get; set; }

        /// <summary>
        /// Sequence numbers are fixed per call site so the renderer can match frames between
        /// renders. The foreach reuses 18 for every item, which works because RenderItem wraps each
        /// card in a region. Output order: title with loader, top actions, search form, optional
        /// error alert, optional header, then the cards or an empty-state message.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SectionTitle>(0);
            builder.AddAttribute(1, "ShowConnectionStatus", true);
            builder.AddAttribute(2, "Loader", _loading);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(title => title.AddContent(0, Title)));
            builder.CloseComponent();

            builder.OpenComponent<TopActions>(4);
            builder.AddAttribute(5, "Label", "Password");
            builder.AddAttribute(6, "Uri", "/add");
            // The sync button runs SyncData, which reloads the list only once it has been
            // initialized.
            builder.AddAttribute(7, "SyncDataEventCallback", EventCallback.Factory.Create(this, SyncData));
            builder.CloseComponent();

            builder.OpenComponent<EditForm>(8);
            builder.AddAttribute(9, "Model", _searchModel);
            builder.AddAttribute(10, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SearchData));
            builder.AddAttribute(11, "autocomplete", "off");
            // The EditContext argument is ignored; the form body is the RenderSearchForm method
            // used as a RenderFragment.
            builder.AddAttribute(12, "ChildContent", (RenderFragment<EditContext>)(context => RenderSearchForm));
            builder.CloseComponent();

            // _errorMessage is set by ShowPassword and cleared there when a password decrypts to a
            // non-empty value.
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                builder.OpenComponent<AlertMessage>(13);
                builder.AddAttribute(14, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, _errorMessage)));
                builder.CloseComponent();
            }

            // The header with the out-of-sync switch and the counter appears only after a search
            // has run, or AutoLoad has loaded the list. Changing the group resets this state.
            if (!_notInitialized)
            {
                builder.OpenComponent<MudGrid>(15);
                builder.AddAttribute(16, "Class", "mt-2 mb-1");
                builder.AddAttribute(17, "ChildContent", (RenderFragment)RenderListHeader);
                builder.CloseComponent();
            }

            if (_items.Any())
            {
                foreach (var item in _items)
                {
                    RenderItem(builder, 18, item);
                }
            }
            else
            {
                // An empty list occurs both before any search and after a search that matched
                // nothing, so both flags are passed along.
                builder.OpenComponent<NoDataMessage>(19);
                builder.AddAttribute(20, "Loading", _loading);
                builder.AddAttribute(21, "NotInitialized", _notInitialized);
                builder.CloseComponent();
            }
        }

        private void RenderSearchForm(RenderTreeBuilder builder)
        {
            // Checks the ItemsSearch data annotations on submit, so SearchData runs through
            // OnValidSubmit only when they pass.
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();

            builder.OpenComponent<MudCard>(1);
            builder.AddAttribute(2, "Class", "mt-2");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudCardContent>(0);
                card.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<MudGrid>(0);
                    content.AddAttribute(1, "ChildContent", (RenderFragment)(grid =>
                    {
                        // Each cell is full width on small screens. From medium up the cells take
                        // 5, 5 and 2 of the 12 columns, so all three fit on one row.
                        RenderGridItem(grid, 0, 12, 5, null, RenderGroupSelect);
                        RenderGridItem(grid, 1, 12, 5, null, RenderSearchText);
                        RenderGridItem(grid, 2, 12, 2, null, RenderSearchButton);
                    }));
                    content.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderGroupSelect(RenderTreeBuilder builder)
        {
            // The value is a string so the two fixed entries and the group GUIDs share one type.
            // Choosing an option goes through OnGroupChanged rather than plain binding, and that
            // handler also clears the list.
            builder.OpenComponent<MudSelect<string>>(0);
            builder.AddAttribute(1, "Label", "Group");
            builder.AddAttribute(2, "Value", _searchModel.StringGroupId);
            builder.AddAttribute(3, "ValueChanged", EventCallback.Factory.Create<string>(this, OnGroupChanged));
            // For ties the dropdown to StringGroupId for the form's validation.
            builder.AddAttribute(4, "For", (Expression<Func<string>>)(() => _searchModel.StringGroupId));
            builder.AddAttribute(5, "Strict", true);
            builder.AddAttribute(7, "Margin", Margin.Dense);
            builder.AddAttribute(8, "Variant", Variant.Outlined);
            builder.AddAttribute(9, "AnchorOrigin", Origin.BottomCenter);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(options =>
            {
                RenderSelectItem(options, 0, AllGroupsKey, "[Any Group]");
                // The empty GUID string stands for items without a group, which is a different
                // filter from "*" (any group).
                RenderSelectItem(options, 1, Guid.Empty.ToString(), "[Without Group]");
                foreach (var group in _groups)
                {
                    // Every group uses sequence 2; RenderSelectItem opens a region per call, so
                    // the repeated number stays unambiguous.
                    RenderSelectItem(options, 2, group.Id.ToString(), group.Name);
                }
            }));
            builder.CloseComponent();
        }

        private static void RenderSelectItem(RenderTreeBuilder builder, int sequence, string value, string text)
        {
            // The region gives each option its own sequence space, which lets callers reuse one
            // number inside loops.
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudSelectItem<string>>(0);
            builder.AddAttribute(1, "Value", value);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(option => option.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void RenderSearchText(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTextField<string>>(0);
            builder.AddAttribute(1, "Margin", Margin.Dense);
            builder.AddAttribute(2, "Variant", Variant.Outlined);
            builder.AddAttribute(3, "Label", "Search text");
            builder.AddAttribute(4, "For", (Expression<Func<string>>)(() => _searchModel.Text));
            builder.AddAttribute(5, "autocomplete", "false");
            builder.AddAttribute(6, "Value", _searchModel.Text);
            // Only copies the text into the model. The search runs on submit, not on each
            // keystroke.
            builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _searchModel.Text = value; }));
            builder.CloseComponent();
        }

        private static void RenderSearchButton(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            // Submit type makes the button submit the surrounding EditForm, which validates and
            // then calls SearchData.
            builder.AddAttribute(1, "ButtonType", ButtonType.Submit);
            builder.AddAttribute(2, "Variant", Variant.Outlined);
            builder.AddAttribute(3, "Color", Color.Success);
            builder.AddAttribute(4, "StartIcon", SearchIcon);
            builder.AddAttribute(5, "FullWidth", true);
            builder.AddAttribute(6, "Class", "mt-1");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Search")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Two half-width cells: the switch reloads through OnOutOfSyncChanged, and the counter
        /// shows _items.Count.
        /// </summary>
        private void RenderListHeader(RenderTreeBuilder builder)
        {
            RenderGridItem(builder, 0, 6, 6, null, filter =>
            {
                filter.OpenComponent<MudSwitch<bool>>(0);
                filter.AddAttribute(1, "Label", "Out of sync only");
                filter.AddAttribute(2, "Color", Color.Warning);
                filter.AddAttribute(3, "Value", _searchModel.IsOutOfSync);
                // MudSwitch delivers a bool, which converts to the bool? parameter of
                // OnOutOfSyncChanged.
                filter.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => OnOutOfSyncChanged(value)));
                filter.AddAttribute(5, "For", (Expression<Func<bool>>)(() => _searchModel.IsOutOfSync));
                filter.CloseComponent();
            });
            RenderGridItem(builder, 1, 6, 6, null, counter =>
            {
                counter.OpenComponent<MudText>(0);
                counter.AddAttribute(1, "Color", Color.Default);
                counter.AddAttribute(2, "Typo", Typo.body2);
                counter.AddAttribute(3, "Align", Align.End);
                counter.AddAttribute(4, "Class", "mt-2");
                counter.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
                {
                    // Writes the count, a space and a non-breaking space, then the noun. A count
                    // of 1 gives "1  Item"; 0 or 3 give "0  Items" and "3  Items".
                    text.AddContent(0, _items.Count.ToString());
                    text.AddContent(1, " \u00A0");
                    text.AddContent(2, _items.Count == 1 ? "Item" : "Items");
                }));
                counter.CloseComponent();
            });
        }

        /// <summary>
        /// Wraps the card in a region at the caller's sequence, so BuildRenderTree can pass 18 for
        /// every item. No key is set, so the diff pairs cards by their position in _items.
        /// </summary>
        private void RenderItem(RenderTreeBuilder builder, int sequence, ViewAppItem item)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudCard>(0);
            builder.AddAttribute(1, "Class", "mt-2");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<MudCardContent>(0);
                card.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<MudGrid>(0);
                    content.AddAttribute(1, "ChildContent", (RenderFragment)(grid =>
                    {
                        // From medium up, details take 11 of the 12 columns and actions the last
                        // 1. On small screens both are full width and stack.
                        RenderGridItem(grid, 0, 12, 11, null, details => RenderItemDetails(details, item));
                        RenderGridItem(grid, 1, 12, 1, "text-end pt-0", actions => RenderItemActions(actions, item));
                    }));
                    content.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void RenderItemDetails(RenderTreeBuilder builder, ViewAppItem item)
        {
            builder.OpenComponent<MudGrid>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(fields =>
            {
                RenderFieldItem(fields, 0, 3, "Group", field => RenderGroupName(field, item));
                RenderFieldItem(fields, 1, 3, "Label", field => RenderLabel(field, item));
                RenderFieldItem(fields, 2, 6, "URL/Address", field => RenderAddress(field, item));
                // A long password gets full-width user name and password cells (no md size) and
                // multiline password text. Other items put the two fields side by side at 6
                // columns each. The branches use different sequence numbers, so switching layout
                // replaces the cells rather than updating them.
                if (item.Item.IsLongPassword)
                {
                    RenderFieldItem(fields, 3, null, "UserName", field => RenderUserName(field, item));
                    RenderFieldItem(fields, 4, null, "Password", field => RenderPassword(field, item, true));
                }
                else
                {
                    RenderFieldItem(fields, 5, 6, "UserName", field => RenderUserName(field, item));
                    RenderFieldItem(fields, 6, 6, "Password", field => RenderPassword(field, item, false));
                }
                // The notes row appears when there is a description or the item is out of sync,
                // because RenderNotes shows either one.
                if (!string.IsNullOrEmpty(item.Item.Description) || !item.Item.IsSynchronized)
                {
                    RenderGridItem(fields, 7, 12, null, null, notes => RenderNotes(notes, item));
                }
            }));
            builder.CloseComponent();
        }

        private static void RenderGroupName(RenderTreeBuilder builder, ViewAppItem item)
        {
            // A null group shows the same "[Without Group]" text the dropdown uses. The
            // named-group branch numbers its frames from 5, so the two branches never share
            // sequence numbers.
            if (item.Item.Group == null)
            {
                builder.OpenComponent<MudText>(0);
                builder.AddAttribute(1, "Color", Color.Default);
                builder.AddAttribute(2, "Typo", Typo.body2);
                builder.AddAttribute(3, "Style", ItemTextStyle);
                builder.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, "[Without Group]")));
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<MudText>(5);
            builder.AddAttribute(6, "Color", Color.Primary);
            builder.AddAttribute(7, "Typo", Typo.body2);
            builder.AddAttribute(8, "Style", ItemTextStyle);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenElement(0, "strong");
                text.AddContent(1, item.Item.Group.Name);
                text.CloseElement();
            }));
            builder.CloseComponent();
        }

        private static void RenderLabel(RenderTreeBuilder builder, ViewAppItem item)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddAttribute(1, "Color", Color.Secondary);
            builder.AddAttribute(2, "Typo", Typo.body2);
            builder.AddAttribute(3, "Style", ItemTextStyle);
            // A null or empty label shows "-".
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, string.IsNullOrEmpty(item.Item.Label) ? "-" : item.Item.Label)));
            builder.CloseComponent();
        }

        private void RenderAddress(RenderTreeBuilder builder, ViewAppItem item)
        {
            // Checked in order: a valid URL becomes a link opening in a new tab; an empty address
            // shows "-" with no copy button; any other text is shown plainly and can still be
            // copied. Each branch uses its own sequence numbers.
            if (Helpers.IsStringValidUrl(item.Item.Address))
            {
                builder.OpenComponent<MudLink>(0);
                builder.AddAttribute(1, "Href", item.Item.Address);
                builder.AddAttribute(2, "Target", "_blank");
                builder.AddAttribute(3, "Style", ItemTextStyle);
                builder.AddAttribute(4, "ChildContent", (RenderFragment)(link => link.AddContent(0, item.Item.Address)));
                builder.CloseComponent();
                RenderCopyButton(builder, 5, item, CopyableFields.Address);
                return;
            }

            if (string.IsNullOrEmpty(item.Item.Address))
            {
                RenderInlineText(builder, 6, text => text.AddContent(0, "-"));
                return;
            }

            RenderInlineText(builder, 7, text => text.AddContent(0, item.Item.Address));
            RenderCopyButton(builder, 8, item, CopyableFields.Address);
        }

        private void RenderUserName(RenderTreeBuilder builder, ViewAppItem item)
        {
            if (string.IsNullOrEmpty(item.Item.UserName))
            {
                RenderInlineText(builder, 0, text => text.AddContent(0, "-"));
                return;
            }

            RenderInlineText(builder, 1, text => text.AddContent(0, item.Item.UserName));
            RenderCopyButton(builder, 2, item, CopyableFields.UserName);
        }

        private void RenderPassword(RenderTreeBuilder builder, ViewAppItem item, bool multiline)
        {
            // A single toggle button: IsPasswordShown selects both the icon and colour pair and
            // whether the click calls HidePassword or ShowPassword.
            builder.OpenComponent<MudIconButton>(0);
            builder.AddAttribute(1, "Icon", item.IsPasswordShown ? _hidePasswordIcon : _showPasswordIcon);
            builder.AddAttribute(2, "Color", item.IsPasswordShown ? Color.Secondary : Color.Warning);
            builder.AddAttribute(3, "Variant", Variant.Text);
            builder.AddAttribute(4, "Size", Size.Small);
            builder.AddAttribute(5, "Class", "me-3");
            builder.AddAttribute(6, "OnClick", item.IsPasswordShown
                ? EventCallback.Factory.Create<MouseEventArgs>(this, _ => HidePassword(item))
                : EventCallback.Factory.Create<MouseEventArgs>(this, _ => ShowPassword(item)));
            builder.CloseComponent();

            if (multiline)
            {
                // Encoding runs before the line-break swap, so only the inserted <br/> tags act as
                // markup: "a<b\nc" becomes "a&lt;b<br/>c".
                RenderInlineText(builder, 7, text => text.AddContent(0, new MarkupString(WebUtility.HtmlEncode(item.DisplayPassword).Replace("\n", "<br/>"))));
            }
            else
            {
                RenderInlineText(builder, 8, text => text.AddContent(0, item.DisplayPassword));
            }
            // The copy button is rendered whether or not the password is currently shown.
            RenderCopyButton(builder, 9, item, CopyableFields.Password);
        }

        private static void RenderNotes(RenderTreeBuilder builder, ViewAppItem item)
        {
            // Uses the same encode-then-break handling as multiline passwords; the ?. and ?? cover
            // HtmlEncode returning null.
            if (!string.IsNullOrEmpty(item.Item.Description))
            {
                builder.OpenComponent<MudText>(0);
                builder.AddAttribute(1, "Color", Color.Default);
                builder.AddAttribute(2, "Typo", Typo.body2);
                builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, new MarkupString(WebUtility.HtmlEncode(item.Item.Description)?.Replace("\n", "<br/>") ?? string.Empty))));
                builder.CloseComponent();
            }

            // An out-of-sync item gets a warning strip below any description.
            if (!item.Item.IsSynchronized)
            {
                builder.OpenComponent<MudAlert>(4);
                builder.AddAttribute(5, "Severity", Severity.Warning);
                builder.AddAttribute(6, "Variant", Variant.Text);
                builder.AddAttribute(7, "ContentAlignment", HorizontalAlignment.Center);
                builder.AddAttribute(8, "Dense", true);
                builder.AddAttribute(9, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, "Item out of sync!")));
                builder.CloseComponent();
            }
        }

        private void RenderItemActions(RenderTreeBuilder builder, ViewAppItem item)
        {
            builder.OpenComponent<MudIconButton>(0);
            builder.AddAttribute(1, "Variant", Variant.Outlined);
            builder.AddAttribute(2, "Color", Color.Success);
            builder.AddAttribute(3, "Icon", DetailsIcon);
            builder.AddAttribute(4, "Class", "mt-2");
            // Details and edit are plain links built from the item id with a trailing slash; only
            // delete runs code here.
            builder.AddAttribute(5, "Href", $"/details/{item.Item.Id}/");
            builder.CloseComponent();

            builder.OpenComponent<MudIconButton>(6);
            builder.AddAttribute(7, "Variant", Variant.Outlined);
            builder.AddAttribute(8, "Color", Color.Primary);
            builder.AddAttribute(9, "Icon", EditIcon);
            builder.AddAttribute(10, "Class", "ms-3 mt-2");
            builder.AddAttribute(11, "Href", $"/edit/{item.Item.Id}/");
            builder.CloseComponent();

            builder.OpenComponent<MudIconButton>(12);
            builder.AddAttribute(13, "Variant", Variant.Outlined);
            builder.AddAttribute(14, "Color", Color.Error);
            builder.AddAttribute(15, "Icon", DeleteIcon);
            builder.AddAttribute(16, "Class", "ms-3 mt-2");
            // Only the id is passed; DeleteRecord asks for confirmation before anything is
            // removed.
            builder.AddAttribute(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => DeleteRecord(item.Item.Id)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Emits one MudItem inside a region, so each caller numbers its cells from its own base.
        /// md and cssClass are optional; a null md leaves only xs, which then applies at all sizes.
        /// Sequences 2 and 3 stay fixed whether or not those attributes are added.
        /// </summary>
        private static void RenderGridItem(RenderTreeBuilder builder, int sequence, int xs, int? md, string? cssClass, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "xs", xs);
            if (md.HasValue)
            {
                builder.AddAttribute(2, "md", md.Value);
            }
            if (cssClass != null)
            {
                builder.AddAttribute(3, "Class", cssClass);
            }
            builder.AddAttribute(4, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Every field cell is full width on small screens with "pb-0". Its content is framed in a
        /// text-variant MudField that carries the label, with no inner padding or margin.
        /// </summary>
        private static void RenderFieldItem(RenderTreeBuilder builder, int sequence, int? md, string label, RenderFragment content)
        {
            RenderGridItem(builder, sequence, 12, md, "pb-0", item =>
            {
                item.OpenComponent<MudField>(0);
                item.AddAttribute(1, "Label", label);
                item.AddAttribute(2, "Variant", Variant.Text);
                item.AddAttribute(3, "InnerPadding", false);
                item.AddAttribute(4, "Margin", Margin.None);
                item.AddAttribute(5, "ChildContent", content);
                item.CloseComponent();
            });
        }

        /// <summary>
        /// MudInlineText in its own region with the shared line-height style; the caller's fragment
        /// supplies the text.
        /// </summary>
        private static void RenderInlineText(RenderTreeBuilder builder, int sequence, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudInlineText>(0);
            builder.AddAttribute(1, "Style", ItemTextStyle);
            builder.AddAttribute(2, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The click handler captures both the item and the field, so each button copies its own
        /// value through CopyFieldToClipboard.
        /// </summary>
        private void RenderCopyButton(RenderTreeBuilder builder, int sequence, ViewAppItem item, CopyableFields field)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudIconButton>(0);
            builder.AddAttribute(1, "Icon", CopyIcon);
            builder.AddAttribute(2, "Color", Color.Warning);
            builder.AddAttribute(3, "Variant", Variant.Text);
            builder.AddAttribute(4, "Size", Size.Small);
            builder.AddAttribute(5, "Class", "float-end");
            builder.AddAttribute(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => CopyFieldToClipboard(item, field)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Only the group list loads here. Items wait for OnParametersSetAsync with AutoLoad, or
        /// for a search.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            Console.WriteLine("ItemsList::OnInitializedAsync...");
            await base.OnInitializedAsync();
            LoadingStart(false, true);
            _groups = (await _groupsEndpoint.Get(false)).ToList();
            LoadingEnd(false);
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
            // Filters come back from the session keys that SearchData writes; the defaults are
            // empty text and "*". This runs on every parameter set, so it overwrites the form with
            // the last submitted filters.
            _searchModel.Text = _appSession.GetValue("ItemsTextFilter", string.Empty);
            _searchModel.StringGroupId = _appSession.GetValue("ItemsGroupFilter", AllGroupsKey);
            // With AutoLoad, the list is marked initialized and loaded straight away, passing true
            // to LoadData.
            if (AutoLoad)
            {
                _notInitialized = false;
                await LoadData(true);
            }
            else
            {
                // With AutoLoad off and the "any group" filter, nothing more happens; a specific
                // stored group calls StateHasChanged instead.
                if (_searchModel.StringGroupId == AllGroupsKey)
                {
                    return;
                }
                StateHasChanged();
            }
        }

        /// <summary>
        /// The session values are written before loading, so these filters are restored by the next
        /// OnParametersSetAsync.
        /// </summary>
        private async Task SearchData()
        {
            _notInitialized = false;
            _appSession.SetValue("ItemsTextFilter", _searchModel.Text);
            _appSession.SetValue("ItemsGroupFilter", _searchModel.StringGroupId);
            await LoadData(false);
        }

        /// <summary>
        /// A true result from LoadingStart ends the call without querying. Otherwise text, group
        /// and the out-of-sync flag are sent together, and the result replaces _items entirely.
        /// </summary>
        private async Task LoadData(bool skipLoadingValidation = false)
        {
            if (LoadingStart(skipLoadingValidation, false))
            {
                return;
            }

            var items = await _itemsEndpoint.Get(_searchModel.Text, _searchModel.GroupId, _searchModel.IsOutOfSync);
            // Every result gets a new wrapper, so the previous wrappers and any state they held
            // are dropped.
            _items = items.Select(i => new ViewAppItem() { Item = i }).ToList();
            LoadingEnd(false);
        }

        /// <summary>
        /// Picking a group does not search. It clears the list and resets _notInitialized, which
        /// hides the header until Search is pressed.
        /// </summary>
        private void OnGroupChanged(string value)
        {
            _searchModel.StringGroupId = value;
            _notInitialized = true;
            _items = new List<ViewAppItem>();
        }

        /// <summary>
        /// The flag is stored either way, with null counted as false. A reload runs only for an
        /// initialized list.
        /// </summary>
        private async Task OnOutOfSyncChanged(bool? value)
        {
            _searchModel.IsOutOfSync = value ?? false;
            if (_notInitialized)
            {
                return;
            }

            await LoadData(false);
        }

        /// <summary>
        /// Every exit after the first check ends through LoadData(true) or LoadingEnd, because
        /// LoadingStart has already been called at this point.
        /// </summary>
        private async Task DeleteRecord(Guid itemId)
        {
            if (LoadingStart(false, false))
            {
                return;
            }

            // An empty id deletes nothing; the list just reloads.
            if (itemId == Guid.Empty)
            {
                await LoadData(true);
                return;
            }

            var parameters = new DialogParameters
            {
                { "Message", "Are you sure you want to delete selected item?" },
                { "ConfirmLabel", "Delete" },
                { "Color", Color.Error }
            };
            // Awaiting Result waits for the dialog to close. Cancelling ends loading with no
            // change.
            var dialog = await _dialogService.Show<MudConfirmActionDialog>("Confirm item delete", parameters).Result;
            if (dialog.Canceled)
            {
                LoadingEnd(false);
                return;
            }

            // The item is read again first; if it no longer exists, the list reloads instead of
            // deleting.
            var item = await _itemsEndpoint.GetById(itemId);
            if (item == null)
            {
                await LoadData(true);
                return;
            }
            // Delete failures are only logged. The finally block reloads the list whether or not
            // the delete succeeded.
            try
            {
                await _itemsEndpoint.DeleteItem(itemId);
            }
            catch (Exception e)
            {
                _appSession.ConsoleLog(e, true);
            }
            finally
            {
                await LoadData(true);
            }
        }

        /// <summary>
        /// Only the flag changes; DecryptedPassword stays on the wrapper until the next load
        /// replaces it.
        /// </summary>
        private void HidePassword(ViewAppItem item)
        {
            item.IsPasswordShown = false;
        }

        /// <summary>
        /// Errors go to _errorMessage, shown as an alert above the list. A false result from
        /// GetKeyAndDecryptPassword returns with both the message and the flag unchanged. An empty
        /// decrypted value counts as a failure.
        /// </summary>
        private async Task ShowPassword(ViewAppItem item)
        {
            try
            {
                if (!await GetKeyAndDecryptPassword(item))
                {
                    return;
                }

                if (!string.IsNullOrEmpty(item.DecryptedPassword))
                {
                    item.IsPasswordShown = true;
                    _errorMessage = string.Empty;
                }
                else
                {
                    item.IsPasswordShown = false;
                    _errorMessage = "Unable to decrypt data.";
                }
            }
            catch (UserErrorException e)
            {
                // UserErrorException messages are shown as they are; other exceptions are logged
                // and replaced by a generic message.
                _errorMessage = e.Message;
            }
            catch (Exception e)
            {
                _appSession.ConsoleLog(e, true);
                _errorMessage = "Unable to decrypt data.";
            }
        }

        /// <summary>
        /// Syncs through the items endpoint, then reloads only an initialized list; otherwise it
        /// just ends the loading started above.
        /// </summary>
        private async Task SyncData()
        {
            if (LoadingStart(false, false))
            {
                return;
            }
            await _itemsEndpoint.SyncData();
            if (_notInitialized)
            {
                LoadingEnd(false);
            }
            else
            {
                await LoadData(true);
            }
        }
    }
}
