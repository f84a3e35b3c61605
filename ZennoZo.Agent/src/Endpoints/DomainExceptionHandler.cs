/*
 * Converts licensing, domain, concurrency and argument exceptions into problem-details responses
 * that carry a machine-readable "code" extension. Returning false hands any other exception to
 * later handlers or the default error response.
 */
using Microsoft.AspNetCore.Diagnostics;
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Common;
using ZennoZo.Licensing;

namespace ZennoZo.Agent.Endpoints;

public sealed class DomainExceptionHandler : IExceptionHandler
{
    public async ValueTask<bool> TryHandleAsync(HttpContext http, Exception exception, CancellationToken ct)
    {
        // License failures are checked first and always answer 403, adding both the license code
        // and the license state's display name.
        if (exception is LicenseRequiredException license)
        {
            await Results.Problem(statusCode: 403, detail: exception.Message, extensions: new Dictionary<string, object?>
            {
                ["code"] = license.Code,
                ["licenseState"] = LicensePolicy.Name(license.State)
            }).ExecuteAsync(http);
            return true;
        }

        (int Status, string Code)? mapped = exception switch
        {
            DomainException d => (d.Code.EndsWith(".not_found", StringComparison.Ordinal) ? StatusCodes.Status404NotFound : StatusCodes.Status422UnprocessableEntity, d.Code),
            ConcurrencyException => (StatusCodes.Status409Conflict, "concurrency"),
            ArgumentException x when x is not ArgumentNullException => (StatusCodes.Status400BadRequest, "invalid_request"),
            _ => null
        };
        // A null mapping means the exception type is unrecognised, and this includes
        // ArgumentNullException, which is excluded from the 400 case.
        if (mapped is not { } m) return false;
        // The exception message becomes the detail. For example, a DomainException with code
        // "item.not_found" is written as 404 with code "item.not_found", and any other domain code
        // gives 422.
        await Results.Problem(statusCode: m.Status, detail: exception.Message, extensions: new Dictionary<string, object?> { ["code"] = m.Code }).ExecuteAsync(http);
        return true;
    }
}
