/*
 * Holds an API key, login and password, and keeps the key and password out of the record's text
 * form.
 */
namespace ZennoZo.Adapters.Mercury.VetIs;

/// <summary>
/// Mercury/VetIS-specific operator credentials.
/// </summary>
public sealed record VetIsCredentials(
    string ApiKey,
    string Login,
    string Password
)
{
    /// <summary>
    /// ToString calls this instead of listing every member, so only Login appears in plain text.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("ApiKey = ***, Login = ");
        builder.Append(Login);
        builder.Append(", Password = ***");
        return true;
    }
}
