/*
 * Renders a create-or-edit form for a password-manager item. The form is built in code with a
 * render tree builder and MudBlazor components. Initialization loads the group list that fills the
 * group dropdown, and each field reads from and writes straight back to the bound Model through a
 * Value/ValueChanged pair. On a valid submit, SubmitForm checks the encryption key and password,
 * turns the selected group id into a group object, and raises SubmitEventCallback so the parent
 * does the actual save. Any failure message is appended to the shared Errors list shown under the
 * fields, and the base-class LoadingStart/LoadingEnd calls bracket each submit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Brivinix.PasswordManager.Client.Common;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Endpoints;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Brivinix.PasswordManager.Client.Components.Items
{
    public class ItemForm : LoaderBase
    {
        /// <summary>
        /// The parent's instance is edited in place by the field callbacks, so when
        /// SubmitEventCallback fires, the parent already sees the user's changes; the default
        /// instance keeps bindings from hitting null when no model is passed.
        /// </summary>
        [Parameter]
        public ItemInput Model { get; set; } = new ItemInput();
        /// <summary>
        /// Invoked with no arguments, so the receiver must read the item data from the Model it
        /// supplied.
        /// </summary>
        [Parameter]
        public EventCallback SubmitEventCallback { get; set; }
        /// <summary>
        /// SubmitForm appends to this same list and never clears it, so messages from earlier
        /// submits stay unless the parent resets the list.
        /// </summary>
        [Parameter]
        public List<string> Errors { get; set; } = new List<string>();
        [Inject] private GroupsEndpoint _groupsEndpoint { get; set; }

        /// <summary>
        /// Until OnInitializedAsync finishes, this is empty and the dropdown offers only the
        /// "[Without Group]" option.
        /// </summary>
        private List<AppGroup> _groups = new List<AppGroup>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals that follow source order so Blazor's diff can
            // match frames between renders; gaps in the numbering do no harm.
            builder.OpenComponent<MudGrid>(0);
            builder.AddAttribute(1, "Class", "d-flex align-center justify-center my-1");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                gridBuilder.OpenComponent<MudItem>(3);
                gridBuilder.AddAttribute(4, "xs", 12);
                gridBuilder.AddAttribute(5, "md", 6);
                gridBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(itemBuilder =>
                {
                    itemBuilder.OpenComponent<EditForm>(7);
                    itemBuilder.AddAttribute(8, "Model", Model);
                    // OnValidSubmit runs only after the EditContext validates, so SubmitForm's own
                    // checks add to the model's annotation rules; the EditContext argument is not
                    // used by SubmitForm.
                    itemBuilder.AddAttribute(9, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SubmitForm));
                    itemBuilder.AddAttribute(10, "autocomplete", "off");
                    itemBuilder.AddAttribute(11, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
                    {
                        // Connects the model's data annotation attributes to the EditContext, so
                        // the For expressions on each field can show per-field messages.
                        formBuilder.OpenComponent<DataAnnotationsValidator>(12);
                        formBuilder.CloseComponent();
                        formBuilder.OpenComponent<MudCard>(14);
                        formBuilder.AddAttribute(15, "ChildContent", (RenderFragment)(cardBuilder =>
                        {
                            cardBuilder.OpenComponent<MudCardContent>(16);
                            // BuildFields is passed as a delegate, so the fields render inside the
                            // card content while the submit button stays in the actions area.
                            cardBuilder.AddAttribute(17, "ChildContent", (RenderFragment)BuildFields);
                            cardBuilder.CloseComponent();
                            cardBuilder.OpenComponent<MudCardActions>(105);
                            cardBuilder.AddAttribute(106, "ChildContent", (RenderFragment)(actionsBuilder =>
                            {
                                actionsBuilder.OpenComponent<MudButton>(107);
                                actionsBuilder.AddAttribute(108, "ButtonType", ButtonType.Submit);
                                actionsBuilder.AddAttribute(109, "Variant", Variant.Filled);
                                actionsBuilder.AddAttribute(110, "Color", Color.Primary);
                                // Chooses the Edit icon for an existing item and the Add icon for
                                // a new one.
                                actionsBuilder.AddAttribute(111, "StartIcon", Model.IsEdit ? Icons.Material.Filled.Edit : Icons.Material.Filled.Add);
                                actionsBuilder.AddAttribute(112, "Class", "ms-2 mb-4");
                                actionsBuilder.AddAttribute(113, "ChildContent", (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(114, "Submit")));
                                actionsBuilder.CloseComponent();
                            }));
                            cardBuilder.CloseComponent();
                        }));
                        formBuilder.CloseComponent();
                    }));
                    itemBuilder.CloseComponent();
                }));
                gridBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildFields(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudSelect<Guid>>(18);
            builder.AddAttribute(19, "Label", "Group");
            builder.AddAttribute(20, "For", (Expression<Func<Guid>>)(() => Model.GroupId));
            builder.AddAttribute(21, "Strict", true);
            builder.AddAttribute(22, "Variant", Variant.Outlined);
            builder.AddAttribute(23, "AnchorOrigin", Origin.BottomCenter);
            builder.AddAttribute(24, "Value", Model.GroupId);
            builder.AddAttribute(25, "ValueChanged", EventCallback.Factory.Create<Guid>(this, value => Model.GroupId = value));
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(selectBuilder =>
            {
                selectBuilder.OpenComponent<MudSelectItem<Guid>>(27);
                // Guid.Empty stands for having no group; SubmitForm maps this choice to a null
                // Group.
                selectBuilder.AddAttribute(28, "Value", Guid.Empty);
                selectBuilder.AddAttribute(29, "ChildContent", (RenderFragment)(optionBuilder => optionBuilder.AddContent(30, "[Without Group]")));
                selectBuilder.CloseComponent();
                // Each option reuses sequences 31–34, and without keys the options are matched by
                // position when the group list changes.
                foreach (var group in _groups)
                {
                    selectBuilder.OpenComponent<MudSelectItem<Guid>>(31);
                    selectBuilder.AddAttribute(32, "Value", group.Id);
                    // In C# 5 and later, each foreach pass captures its own copy of group, so
                    // every option shows its own group's name.
                    selectBuilder.AddAttribute(33, "ChildContent", (RenderFragment)(optionBuilder => optionBuilder.AddContent(34, group.Name)));
                    selectBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(36);
            // SubmitForm also rejects a null or empty key itself before raising the parent
            // callback.
            builder.AddAttribute(37, "Required", true);
            builder.AddAttribute(38, "Variant", Variant.Outlined);
            builder.AddAttribute(39, "Label", "Encryption key");
            builder.AddAttribute(40, "For", (Expression<Func<string>>)(() => Model.EncryptionKey));
            builder.AddAttribute(41, "Class", "mt-3");
            builder.AddAttribute(42, "InputType", InputType.Password);
            // The "new-password" hint asks browsers not to fill in a saved password for this
            // field.
            builder.AddAttribute(43, "autocomplete", "new-password");
            builder.AddAttribute(44, "Value", Model.EncryptionKey);
            builder.AddAttribute(45, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.EncryptionKey = value));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(47);
            builder.AddAttribute(48, "Variant", Variant.Outlined);
            builder.AddAttribute(49, "Label", "URL/Address");
            builder.AddAttribute(50, "For", (Expression<Func<string>>)(() => Model.Address));
            builder.AddAttribute(51, "autocomplete", "off");
            builder.AddAttribute(52, "Class", "mt-3");
            builder.AddAttribute(53, "Value", Model.Address);
            builder.AddAttribute(54, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.Address = value));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(56);
            builder.AddAttribute(57, "Variant", Variant.Outlined);
            builder.AddAttribute(58, "Label", "UserName");
            builder.AddAttribute(59, "For", (Expression<Func<string>>)(() => Model.UserName));
            builder.AddAttribute(60, "autocomplete", "off");
            builder.AddAttribute(61, "Class", "mt-3");
            builder.AddAttribute(62, "Value", Model.UserName);
            builder.AddAttribute(63, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.UserName = value));
            builder.CloseComponent();

            builder.OpenComponent<MudSwitch<bool>>(65);
            builder.AddAttribute(66, "Color", Color.Info);
            builder.AddAttribute(67, "Label", "Long Password");
            builder.AddAttribute(68, "Class", "mt-3 ms-2");
            // Flipping this switch re-renders the form and changes the password field from 1 line
            // to 4.
            builder.AddAttribute(69, "Value", Model.IsLongPassword);
            builder.AddAttribute(70, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Model.IsLongPassword = value));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(72);
            builder.AddAttribute(73, "Variant", Variant.Outlined);
            builder.AddAttribute(74, "Label", "Password");
            builder.AddAttribute(75, "Lines", Model.IsLongPassword ? 4 : 1);
            builder.AddAttribute(76, "For", (Expression<Func<string>>)(() => Model.Password));
            builder.AddAttribute(77, "Class", "mt-3");
            builder.AddAttribute(78, "InputType", InputType.Password);
            builder.AddAttribute(79, "autocomplete", "new-password");
            builder.AddAttribute(80, "Value", Model.Password);
            builder.AddAttribute(81, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.Password = value));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(83);
            builder.AddAttribute(84, "Variant", Variant.Outlined);
            builder.AddAttribute(85, "Label", "Label");
            builder.AddAttribute(86, "For", (Expression<Func<string>>)(() => Model.Label));
            builder.AddAttribute(87, "Class", "mt-3");
            builder.AddAttribute(88, "spellcheck", "false");
            builder.AddAttribute(89, "Value", Model.Label);
            builder.AddAttribute(90, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.Label = value));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(92);
            builder.AddAttribute(93, "Lines", 4);
            builder.AddAttribute(94, "Variant", Variant.Outlined);
            builder.AddAttribute(95, "Label", "Description");
            builder.AddAttribute(96, "For", (Expression<Func<string>>)(() => Model.Description));
            builder.AddAttribute(97, "Class", "mt-3");
            builder.AddAttribute(98, "spellcheck", "false");
            builder.AddAttribute(99, "Value", Model.Description);
            builder.AddAttribute(100, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Model.Description = value));
            builder.CloseComponent();

            // This is the same list instance that SubmitForm appends to, so new messages show on
            // the next render.
            builder.OpenComponent<ErrorsList>(102);
            builder.AddAttribute(103, "Errors", Errors);
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            // The groups are fetched once per component instance; an exception from Get is not
            // caught here and leaves _groups empty.
            _groups = (await _groupsEndpoint.Get()).ToList();
        }

        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync();
            // Requests a render once the base work finishes, so changed Model or Errors parameters
            // appear in the fields.
            StateHasChanged();
        }

        private async Task SubmitForm()
        {
            // This return sits before the try block, so an early exit skips the finally and
            // LoadingEnd is not called for it.
            if (LoadingStart(false))
            {
                return;
            }
            try
            {
                // IsNullOrEmpty lets a whitespace-only key through; only null or "" is rejected.
                if (string.IsNullOrEmpty(Model.EncryptionKey))
                {
                    throw new UserErrorException("Encryption key not provided!");
                }
                // A password is needed only for new items. For example, IsEdit true with an empty
                // password passes, while IsEdit false with an empty password throws.
                if (Model.IsPasswordEmpty() && !Model.IsEdit)
                {
                    throw new UserErrorException("Password/Secret should not be empty!");
                }
                // If GroupId is Guid.Empty, Group becomes null. If it names an id not in _groups,
                // FirstOrDefault also gives null, so an unknown group is saved as having no group.
                Model.Group = Model.GroupId == Guid.Empty ? null : _groups.FirstOrDefault(g => g.Id == Model.GroupId);
                // The parent's handler is awaited inside the try, so its exceptions are caught
                // below and shown as error messages instead of escaping.
                await SubmitEventCallback.InvokeAsync(); 
            }
            catch (UserErrorException e)
            {
                // Validation failures raised above land here; this catch must come before the
                // general one, since Exception would also match it.
                Errors.Add(e.Message);
            }
            catch (Exception e)
            {
                // Any other failure, including one from the parent's save, shows its raw message
                // in the same list.
                Errors.Add(e.Message);
            }
            finally
            {
                // Runs after success or failure alike, so the loading state set by LoadingStart is
                // always closed once the try is entered.
                LoadingEnd();
            }
        }
    }
}
