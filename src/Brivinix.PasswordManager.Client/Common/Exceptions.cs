namespace Brivinix.PasswordManager.Client.Common;

/// <summary>
/// A problem the user can fix; pages show its message as it is.
/// </summary>
public class UserErrorException(string message) : Exception(message);

/// <summary>
/// The server could not be reached.
/// </summary>
public class OfflineException() : Exception("The server is unreachable.");

/// <summary>
/// The server had nothing to do, for example an e-mail already confirmed; pages treat it as done.
/// </summary>
public class IgnoredException(string message) : Exception(message);

/// <summary>
/// The server refused the session token.
/// </summary>
public class UnauthorizedException() : Exception("The session is not authorized.");

public class EmailNotConfirmedException() : Exception("Email not confirmed");
