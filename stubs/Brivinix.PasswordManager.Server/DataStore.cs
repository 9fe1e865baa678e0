// Part of the stand-in API server: all data lives in memory and is lost when the server stops.
// E-mails are not sent: each one is written as a file into the folder the MailFolder setting names,
// which stands in for the mail server.
using System.Security.Cryptography;
using Brivinix.PasswordManager.Shared.Models;

namespace Brivinix.PasswordManager.Server;

public record LoginRequest(string Email, string Password);

public record EmailRequest(string Email, string ReturnUrl);

public record ConfirmEmailRequest(string UserId, string Code);

public class UserEntry(AppUser user)
{
    public AppUser User { get; } = user;

    public string PasswordHash { get; set; } = string.Empty;

    public bool EmailConfirmed { get; set; }

    public string ConfirmationCode { get; } = DataStore.NewCode();

    public string ResetCode { get; set; } = string.Empty;
}

public class DataStore(string mailFolder)
{
    public const string AdminRole = "Admin";

    public static readonly AppRole[] Roles =
    [
        new() { Id = Guid.NewGuid(), Name = AdminRole },
        new() { Id = Guid.NewGuid(), Name = "User" }
    ];

    private readonly Dictionary<string, Guid> _sessions = new();
    private readonly SemaphoreSlim _lock = new(1, 1);

    public List<UserEntry> Users { get; } = new();

    public List<AppGroup> Groups { get; } = new();

    public List<AppUserGroup> Members { get; } = new();

    public List<AppItem> Items { get; } = new();

    public static string NewCode() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToHexString(salt) + ":" + Convert.ToHexString(Pbkdf2(password, salt));
    }

    public static bool VerifyPassword(UserEntry entry, string? password)
    {
        var parts = entry.PasswordHash.Split(':');
        return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(parts[1]),
            Pbkdf2(password ?? string.Empty, Convert.FromHexString(parts[0])));
    }

    private static byte[] Pbkdf2(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);

    public static bool IsAdmin(AppUser user) => user.Roles.Contains(AdminRole);

    public UserEntry? FindByEmail(string? email) =>
        Users.Find(u => u.User.Email.Equals(email, StringComparison.OrdinalIgnoreCase));

    public UserEntry AddUser(AppUser user, string password)
    {
        var entry = new UserEntry(user) { PasswordHash = HashPassword(password) };
        Users.Add(entry);
        return entry;
    }

    public string StartSession(Guid userId)
    {
        var token = NewCode();
        _sessions[token] = userId;
        return token;
    }

    public void EndSessions(Guid userId)
    {
        foreach (var token in _sessions.Where(s => s.Value == userId).Select(s => s.Key).ToList())
        {
            _sessions.Remove(token);
        }
    }

    public static UserEntry MyEntry(HttpContext context) => (UserEntry)context.Items[typeof(UserEntry)]!;

    public static AppUser Me(HttpContext context) => MyEntry(context).User;

    /// <summary>
    /// A user of the signed-in user's account.
    /// </summary>
    public UserEntry? AccountUser(HttpContext context, Guid id) =>
        Users.Find(u => u.User.Id == id && u.User.AccountId == Me(context).AccountId);

    public bool IsMember(AppUser user, Guid groupId) => Members.Any(m => m.UserId == user.Id && m.GroupId == groupId);

    /// <summary>
    /// A group of the user's account that the user belongs to; an Admin reaches every group of the
    /// account.
    /// </summary>
    public AppGroup? VisibleGroup(AppUser user, Guid id) =>
        Groups.Find(g => g.Id == id && g.AccountId == user.AccountId && (IsAdmin(user) || IsMember(user, id)));

    /// <summary>
    /// Personal items belong to their user alone; group items to the group's members.
    /// </summary>
    public bool CanSee(AppUser user, AppItem item) =>
        item.AccountId == user.AccountId && (item.GroupId == null ? item.UserId == user.Id : IsMember(user, item.GroupId.Value));

    public AppItem WithGroup(AppItem item)
    {
        item.Group = Groups.Find(g => g.Id == item.GroupId);
        return item;
    }

    /// <summary>
    /// Adds or replaces the item when the user may see both the stored and the new version. The
    /// client's hash is kept, so both copies compare equal in the next sync.
    /// </summary>
    public bool SaveItem(AppUser user, AppItem item)
    {
        var stored = Items.FindIndex(i => i.Id == item.Id);
        if (!CanSee(user, item) || (stored >= 0 && !CanSee(user, Items[stored])))
        {
            return false;
        }
        item.Group = null;
        item.IsSynchronized = true;
        if (stored >= 0)
        {
            Items[stored] = item;
        }
        else
        {
            Items.Add(item);
        }
        return true;
    }

    /// <summary>
    /// Takes the new cipher text of each sent item that matches; the server's newer timestamp makes
    /// the clients take these copies in their next sync.
    /// </summary>
    public void ReEncrypt(IEnumerable<AppItem> sentItems, Func<AppItem, bool> owned)
    {
        foreach (var sent in sentItems)
        {
            var item = Items.Find(i => i.Id == sent.Id && owned(i));
            if (item == null)
            {
                continue;
            }
            item.Password = sent.Password;
            item.EncryptionHash = sent.EncryptionHash;
            item.LastModified = DateTime.UtcNow;
            item.UpdateHash();
        }
    }

    public void SendConfirmation(UserEntry entry, string returnUrl) =>
        Mail(entry.User.Email, "Confirm your email",
            $"{returnUrl}confirm-email?userId={entry.User.Id}&code={entry.ConfirmationCode}");

    public void Mail(string to, string subject, string link)
    {
        Directory.CreateDirectory(mailFolder);
        File.WriteAllText(Path.Combine(mailFolder, $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{Guid.NewGuid():N}.eml"),
            $"To: {to}\nSubject: {subject}\n\n{link}\n");
    }

    /// <summary>
    /// Runs one API request at a time, so the lists need no other locking.
    /// </summary>
    public async ValueTask<object?> Serialize(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        await _lock.WaitAsync();
        try
        {
            return await next(context);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async ValueTask<object?> RequireUser(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var header = context.HttpContext.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ") || !_sessions.TryGetValue(header[7..], out var userId)
            || Users.Find(u => u.User.Id == userId) is not { } entry)
        {
            return Results.Unauthorized();
        }
        context.HttpContext.Items[typeof(UserEntry)] = entry;
        return await next(context);
    }

    public async ValueTask<object?> RequireAdmin(EndpointFilterInvocationContext context, EndpointFilterDelegate next) =>
        IsAdmin(Me(context.HttpContext)) ? await next(context) : Results.StatusCode(StatusCodes.Status403Forbidden);
}
