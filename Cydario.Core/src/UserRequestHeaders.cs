/*
 * Adds the signed-in user's credentials to requests the client sends outside the server connection.
 */
using System.Net.Http.Headers;

namespace Cydario.Core;

public static class UserRequestHeaders
{
    /// <summary>
    /// A null or empty token leaves the request anonymous.
    /// </summary>
    public static void ApplyBearer(HttpRequestHeaders headers, string? bearer)
    {
        if (!string.IsNullOrEmpty(bearer)) headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
    }
}
