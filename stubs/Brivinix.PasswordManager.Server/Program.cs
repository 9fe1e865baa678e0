// Stand-in for the product's API server, which is not available: a minimal API with the routes the
// client calls and the rules it expects, keeping its data in memory (DataStore). It also serves the
// client, so one command starts both on one origin.
using Brivinix.PasswordManager.Server;
using Brivinix.PasswordManager.Shared.Models;
using static Brivinix.PasswordManager.Server.DataStore;

var builder = WebApplication.CreateBuilder(args);
// The client's files are served from the build output too, not only when published.
builder.WebHost.UseStaticWebAssets();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var store = new DataStore(builder.Configuration["MailFolder"] ?? "mails");

var api = app.MapGroup("/api").AddEndpointFilter(store.Serialize);
var signedIn = api.MapGroup("").AddEndpointFilter(store.RequireUser);
var admin = signedIn.MapGroup("").AddEndpointFilter(store.RequireAdmin);

// Account: registration makes a new account whose first user is its Admin; sign-in waits for the
// confirmed e-mail.
api.MapPost("/Account/Register", (RegisterRequest request) =>
{
    if (NewUserError(request.Email, request.Password) is { } error)
    {
        return error;
    }
    var entry = store.AddUser(new AppUser
    {
        Id = Guid.NewGuid(), AccountId = Guid.NewGuid(), Email = request.Email, FirstName = request.FirstName,
        LastName = request.LastName, EncryptionHash = request.EncryptionHash, CreatedAt = DateTime.UtcNow,
        LastModified = DateTime.UtcNow, Roles = [AdminRole, "User"]
    }, request.Password);
    store.SendConfirmation(entry, request.ReturnUrl);
    return Results.Ok();
});
api.MapPost("/Account/Login", (LoginRequest request) =>
{
    var entry = store.FindByEmail(request.Email);
    if (entry == null || !VerifyPassword(entry, request.Password))
    {
        return UserError("Invalid email or password!");
    }
    return entry.EmailConfirmed
        ? Results.Ok(store.StartSession(entry.User.Id))
        : Results.StatusCode(StatusCodes.Status412PreconditionFailed);
});
api.MapPost("/Account/ConfirmEmail", (ConfirmEmailRequest request) =>
{
    var entry = store.Users.Find(u => u.User.Id.ToString() == request.UserId);
    if (entry?.EmailConfirmed == true)
    {
        return Ignored("Email already confirmed.");
    }
    if (entry == null || entry.ConfirmationCode != request.Code)
    {
        return UserError("Invalid email confirmation link!");
    }
    entry.EmailConfirmed = true;
    return Results.Ok();
});
api.MapPost("/Account/ResendEmailConfirmation", (EmailRequest request) =>
{
    var entry = store.FindByEmail(request.Email);
    if (entry == null || entry.EmailConfirmed)
    {
        return Ignored("No confirmation to send.");
    }
    store.SendConfirmation(entry, request.ReturnUrl);
    return Results.Ok();
});
api.MapPost("/Account/ForgotPassword", (EmailRequest request) =>
{
    var entry = store.FindByEmail(request.Email);
    if (entry == null)
    {
        return Ignored("No account with this email.");
    }
    entry.ResetCode = NewCode();
    store.Mail(entry.User.Email, "Reset your password",
        $"{request.ReturnUrl}Identity/Account/ResetPassword?userId={entry.User.Id}&code={entry.ResetCode}");
    return Results.Ok();
});
signedIn.MapGet("/Account/GetCurrentUser", (HttpContext context) => Me(context));
admin.MapGet("/Account/GetRoles", () => Roles);

// Users: an Admin manages the users of the own account; anyone changes the own password and key.
admin.MapGet("/Users/Get", (HttpContext context) =>
    store.Users.Where(u => u.User.AccountId == Me(context).AccountId).Select(u => u.User));
admin.MapGet("/Users/GetById", (HttpContext context, Guid id) =>
    store.AccountUser(context, id) is { } entry ? Results.Ok(entry.User) : Results.NotFound());
admin.MapPost("/Users/Insert", (HttpContext context, UserRequest request) =>
{
    if (NewUserError(request.Email, request.Password) is { } error)
    {
        return error;
    }
    store.AddUser(new AppUser
    {
        Id = request.Id, AccountId = Me(context).AccountId, Email = request.Email, FirstName = request.FirstName,
        LastName = request.LastName, EncryptionHash = request.EncryptionHash, CultureInfo = request.CultureInfo,
        State = request.State, DebugMode = request.DebugMode, CreatedAt = DateTime.UtcNow,
        LastModified = request.LastModified, Roles = ["User"]
    }, request.Password).EmailConfirmed = true;
    return Results.Ok();
});
admin.MapPost("/Users/Update", (HttpContext context, UserRequest request) =>
{
    if (store.AccountUser(context, request.Id) is not { } entry)
    {
        return Results.NotFound();
    }
    if (store.FindByEmail(request.Email) is { } other && other != entry)
    {
        return UserError("Email already registered!");
    }
    entry.User.Email = request.Email;
    entry.User.FirstName = request.FirstName;
    entry.User.LastName = request.LastName;
    entry.User.CultureInfo = request.CultureInfo;
    entry.User.State = request.State;
    entry.User.DebugMode = request.DebugMode;
    entry.User.LastModified = request.LastModified;
    return Results.Ok();
});
signedIn.MapPost("/Users/ChangePassword", (HttpContext context, ChangePasswordRequest request) =>
{
    UserEntry? entry;
    if (request.Id == null)
    {
        entry = MyEntry(context);
        if (!VerifyPassword(entry, request.CurrentPassword))
        {
            return UserError("Invalid current password!");
        }
    }
    else if (!IsAdmin(Me(context)))
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    else if ((entry = store.AccountUser(context, request.Id.Value)) == null)
    {
        return Results.NotFound();
    }
    if (string.IsNullOrEmpty(request.NewPassword) || request.NewPassword != request.ConfirmPassword)
    {
        return UserError("Passwords do not match!");
    }
    entry.PasswordHash = HashPassword(request.NewPassword);
    return Results.Ok();
});
admin.MapPost("/Users/Delete", (HttpContext context, RecordIdPayload request) =>
{
    if (store.AccountUser(context, request.Id) is not { } entry)
    {
        return Results.NotFound();
    }
    store.Users.Remove(entry);
    store.Members.RemoveAll(m => m.UserId == request.Id);
    store.EndSessions(request.Id);
    return Results.Ok();
});
admin.MapGet("/Users/GetRoles", (HttpContext context, Guid id) =>
    store.AccountUser(context, id) is { } entry
        ? Results.Ok(Roles.Where(r => entry.User.Roles.Contains(r.Name))
            .Select(r => new AppUserRole { UserId = id, RoleId = r.Id, RoleName = r.Name }))
        : Results.NotFound());
admin.MapPost("/Users/AddRole", (HttpContext context, AppUserRole request) =>
    ChangeRole(context, request, (roles, name) => { if (!roles.Contains(name)) roles.Add(name); }));
admin.MapPost("/Users/RemoveRole", (HttpContext context, AppUserRole request) =>
    ChangeRole(context, request, (roles, name) => roles.Remove(name)));
signedIn.MapPost("/Users/ChangeKey", (HttpContext context, ChangeKeyRequest request) =>
{
    var me = Me(context);
    if (request.Id != me.Id || !request.CurrentEncryptionHash.Equals(me.EncryptionHash, StringComparison.OrdinalIgnoreCase))
    {
        return UserError("Invalid current encryption key!");
    }
    var items = store.Items.Where(i => i.GroupId == null && i.UserId == me.Id).ToList();
    // With nothing to re-encrypt the key changes at once; otherwise with the re-encrypted items.
    if (items.Count == 0)
    {
        me.EncryptionHash = request.NewEncryptionHash;
    }
    return Results.Ok(items);
});

// Groups: the members see a group; an Admin sees every group of the account and manages members.
signedIn.MapGet("/Groups/Get", (HttpContext context, bool? a) =>
{
    var me = Me(context);
    return store.Groups.Where(g => g.AccountId == me.AccountId && ((a == true && IsAdmin(me)) || store.IsMember(me, g.Id)))
        .OrderBy(g => g.Name);
});
signedIn.MapGet("/Groups/GetById", (HttpContext context, Guid id) =>
    store.VisibleGroup(Me(context), id) is { } group ? Results.Ok(group) : Results.NotFound());
signedIn.MapPost("/Groups/Insert", (HttpContext context, AppGroup request) =>
{
    var me = Me(context);
    if (string.IsNullOrWhiteSpace(request.Name) || store.Groups.Any(g => g.Id == request.Id))
    {
        return UserError("Invalid group!");
    }
    request.AccountId = me.AccountId;
    store.Groups.Add(request);
    store.Members.Add(new AppUserGroup { UserId = me.Id, GroupId = request.Id });
    return Results.Ok();
});
signedIn.MapPost("/Groups/Update", (HttpContext context, AppGroup request) =>
{
    if (store.VisibleGroup(Me(context), request.Id) is not { } group)
    {
        return Results.NotFound();
    }
    group.Name = request.Name;
    group.IsActive = request.IsActive;
    group.LastModified = request.LastModified;
    return Results.Ok();
});
signedIn.MapPost("/Groups/Delete", (HttpContext context, RecordIdPayload request) =>
{
    if (store.VisibleGroup(Me(context), request.Id) is not { } group)
    {
        return Results.NotFound();
    }
    store.Groups.Remove(group);
    store.Members.RemoveAll(m => m.GroupId == group.Id);
    return Results.Ok();
});
admin.MapPost("/Groups/ChangeKey", (HttpContext context, ChangeKeyRequest request) =>
{
    if (store.VisibleGroup(Me(context), request.Id) is not { } group
        || !request.CurrentEncryptionHash.Equals(group.EncryptionHash, StringComparison.OrdinalIgnoreCase))
    {
        return UserError("Invalid current encryption key!");
    }
    var items = store.Items.Where(i => i.GroupId == group.Id).Select(store.WithGroup).ToList();
    if (items.Count == 0)
    {
        group.EncryptionHash = request.NewEncryptionHash;
        group.LastModified = DateTime.UtcNow;
    }
    return Results.Ok(items);
});
admin.MapGet("/Groups/GetUserGroups", (HttpContext context, Guid id) =>
    store.Members.Where(m => m.UserId == id && store.AccountUser(context, id) != null));
admin.MapGet("/Groups/GetGroupUsers", (HttpContext context, Guid id) =>
    store.Members.Where(m => m.GroupId == id && store.VisibleGroup(Me(context), id) != null));
admin.MapPost("/Groups/AddUser", (HttpContext context, AppUserGroup request) =>
{
    if (store.AccountUser(context, request.UserId) == null || store.VisibleGroup(Me(context), request.GroupId) == null)
    {
        return Results.NotFound();
    }
    if (!store.Members.Any(m => m.UserId == request.UserId && m.GroupId == request.GroupId))
    {
        store.Members.Add(request);
    }
    return Results.Ok();
});
admin.MapPost("/Groups/RemoveUser", (HttpContext context, AppUserGroup request) =>
{
    if (store.VisibleGroup(Me(context), request.GroupId) == null)
    {
        return Results.NotFound();
    }
    store.Members.RemoveAll(m => m.UserId == request.UserId && m.GroupId == request.GroupId);
    return Results.Ok();
});

// Items: deleted items stay, marked, so every client learns of the deletion in its next sync.
signedIn.MapGet("/Items/Get", (HttpContext context) =>
    store.Items.Where(i => store.CanSee(Me(context), i)).Select(store.WithGroup));
signedIn.MapGet("/Items/GetById", (HttpContext context, Guid id) =>
    store.Items.Find(i => i.Id == id) is { } item && store.CanSee(Me(context), item)
        ? Results.Ok(store.WithGroup(item))
        : Results.NotFound());
signedIn.MapPost("/Items/Insert", (HttpContext context, AppItem request) => SaveItems(context, [request]));
signedIn.MapPost("/Items/Update", (HttpContext context, AppItem request) => SaveItems(context, [request]));
signedIn.MapPost("/Items/Import", (HttpContext context, List<AppItem> request) => SaveItems(context, request));
signedIn.MapPost("/Items/MarkAsDeleted", (HttpContext context, RecordIdPayload request) =>
{
    if (store.Items.Find(i => i.Id == request.Id) is not { } item || !store.CanSee(Me(context), item))
    {
        return Results.NotFound();
    }
    item.Deleted = true;
    item.LastModified = DateTime.UtcNow;
    return Results.Ok();
});
signedIn.MapPost("/Items/UpdateUserPasswordsEncryption", (HttpContext context, ChangeKeyRequest request) =>
{
    var me = Me(context);
    if (request.Id != me.Id || !request.CurrentEncryptionHash.Equals(me.EncryptionHash, StringComparison.OrdinalIgnoreCase))
    {
        return UserError("Invalid current encryption key!");
    }
    store.ReEncrypt(request.Items, i => i.GroupId == null && i.UserId == me.Id);
    me.EncryptionHash = request.NewEncryptionHash;
    return Results.Ok();
});
admin.MapPost("/Items/UpdateGroupPasswordsEncryption", (HttpContext context, ChangeKeyRequest request) =>
{
    if (store.VisibleGroup(Me(context), request.Id) is not { } group
        || !request.CurrentEncryptionHash.Equals(group.EncryptionHash, StringComparison.OrdinalIgnoreCase))
    {
        return UserError("Invalid current encryption key!");
    }
    store.ReEncrypt(request.Items, i => i.GroupId == group.Id);
    group.EncryptionHash = request.NewEncryptionHash;
    group.LastModified = DateTime.UtcNow;
    return Results.Ok();
});

// The client: its files, and index.html for every other path so its own router takes over.
app.MapStaticAssets();
app.MapFallbackToFile("index.html");
app.Run();

// The client turns 400 into UserErrorException with this text, and 409 into IgnoredException.
static IResult UserError(string message) => Results.Text(message, statusCode: StatusCodes.Status400BadRequest);

static IResult Ignored(string message) => Results.Text(message, statusCode: StatusCodes.Status409Conflict);

// A new user needs an e-mail and a password, and the e-mail must be free.
IResult? NewUserError(string email, string password) =>
    string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password) ? UserError("Email and password are required!")
    : store.FindByEmail(email) != null ? UserError("Email already registered!")
    : null;

IResult ChangeRole(HttpContext context, AppUserRole request, Action<List<string>, string> change)
{
    if (store.AccountUser(context, request.UserId) is not { } entry || Roles.FirstOrDefault(r => r.Id == request.RoleId) is not { } role)
    {
        return Results.NotFound();
    }
    change(entry.User.Roles, role.Name);
    return Results.Ok();
}

IResult SaveItems(HttpContext context, List<AppItem> items) =>
    items.All(item => store.SaveItem(Me(context), item)) ? Results.Ok() : Results.StatusCode(StatusCodes.Status403Forbidden);
