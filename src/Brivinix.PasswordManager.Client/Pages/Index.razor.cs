/*
 * Serves as the home page and, once the inherited authentication flag is set, shows the ItemsList
 * component titled Passwords.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.JSInterop;
using MudBlazor;
using TG.Blazor.IndexedDB;
using Blazored.LocalStorage;

using Brivinix.PasswordManager.Client;
using Brivinix.PasswordManager.Client.Models;
using Brivinix.PasswordManager.Client.Components;
using Brivinix.PasswordManager.Client.Components.Abstract;
using Brivinix.PasswordManager.Client.Components.Global;
using Brivinix.PasswordManager.Client.Components.Items;
using Brivinix.PasswordManager.Client.Components.Layout;
using Brivinix.PasswordManager.Shared.Models;
using Brivinix.PasswordManager.Shared;
using System;
using System.Net.Http;
using System.Net.Http.Json;

namespace Brivinix.PasswordManager.Client.Pages;

/// <summary>
/// The second route binds a boolean path segment to AutoLoad, so /true sets it to true while /
/// leaves it false.
/// </summary>
[Route("/")]
[Route("/{AutoLoad:bool}")]
public class Index: PageBase
{
    /// <summary>
    /// Passed straight through to ItemsList; nothing on this page reads it otherwise.
    /// </summary>
    [Parameter] public bool AutoLoad { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the flag is false this page renders nothing at all.
        if (_isAuthenticated)
        {
            builder.OpenComponent<ItemsList>(0);
            builder.AddAttribute(1, "Title", "Passwords");
            builder.AddAttribute(2, "AutoLoad", AutoLoad);
            builder.CloseComponent();
        }
    }
}
