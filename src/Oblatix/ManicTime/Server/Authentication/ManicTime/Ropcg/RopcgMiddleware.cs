/*
 * Serves a password-grant token endpoint. Requests to the configured path are answered here, and
 * all others go to the next middleware. A POST form with grant_type=password and a non-empty
 * username and password is checked against the user database. On success the response holds the
 * user's stored token after TripleDesCipher.Decrypt. Each failure returns 400 with an OAuth 2.0
 * error code in a JSON body.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg
{
    public class RopcgMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly RopcgOptions _options;

        public RopcgMiddleware(RequestDelegate next, IOptions<RopcgOptions> options)
        {
            _next = next;
            _options = options.Value;
        }

        public async Task Invoke(HttpContext context, IUserDatabase userDatabase, PasswordHasher passwordHasher)
        {
            // This is an exact, case-sensitive match, so '/Token' does not reach this endpoint
            // when TokenPath is '/token'.
            if (!context.Request.Path.Equals(_options.TokenPath, StringComparison.Ordinal))
            {
                await _next(context);
                return;
            }

            // The method comparison is ordinal, so only upper-case 'POST' passes. Reading Form
            // below needs a form content type, and this check ensures one.
            if (!context.Request.Method.Equals("POST") || !context.Request.HasFormContentType)
            {
                await WriteResponseAsync(context, 400, new RopcgResponse { Error = "invalid_request" }, CancellationToken.None);
                return;
            }

            // A missing grant_type is an empty StringValues, which is not equal to 'password', so
            // it is rejected as unsupported rather than invalid.
            if (context.Request.Form["grant_type"] != "password")
            {
                await WriteResponseAsync(context, 400, new RopcgResponse { Error = "unsupported_grant_type" }, CancellationToken.None);
                return;
            }

            // A missing field casts to null and is caught below. A field sent twice becomes one
            // comma-joined string, for example 'a,b'.
            var username = (string)context.Request.Form["username"];
            var password = (string)context.Request.Form["password"];
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                await WriteResponseAsync(context, 400, new RopcgResponse { Error = "invalid_request" }, CancellationToken.None);
                return;
            }

            // Item1 is success and Item2 is the token, null on failure. An unknown user, a locked
            // user, a wrong password and a missing token all map to the same invalid_grant.
            var result = await TryAuthenticateAsync(username, password, userDatabase, passwordHasher, CancellationToken.None);
            if (!result.Item1)
            {
                await WriteResponseAsync(context, 400, new RopcgResponse { Error = "invalid_grant" }, CancellationToken.None);
                return;
            }

            await WriteResponseAsync(context, 200, new RopcgResponse {
                Token = result.Item2
            }, CancellationToken.None);
        }

        /// <summary>
        /// Headers are appended before WriteAsync starts the body. The Bearer challenge header is
        /// added even to the 200 success response.
        /// </summary>
        private async Task WriteResponseAsync(HttpContext context, int statusCode, object response, CancellationToken cancellationToken) {
            using var _ = Profiler.Task("RopcgMiddleware.WriteResponse");
            context.Response.Headers.Append(HeaderNames.WWWAuthenticate, "Bearer");
            context.Response.Headers.Append(HeaderNames.ContentType, MediaTypes.ApplicationJson);
            context.Response.StatusCode = statusCode;
            await context.Response.WriteAsync(JsonConvert.SerializeObject(response, new JsonSerializerSettings {
                Formatting = Formatting.Indented
            }), cancellationToken);
        }

        private async Task<Tuple<bool, string>> TryAuthenticateAsync(string username, string password, IUserDatabase userDatabase, PasswordHasher passwordHasher, CancellationToken cancellationToken) {
            // The username is lower-cased with the current culture before the key lookup. The
            // password is used as sent.
            var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", username.ToLower()), cancellationToken);
            // SingleOrDefault throws if more than one user shares the key, so duplicate keys
            // surface as an exception, not a rejected login.
            var user = users.SingleOrDefault();
            if (user == null) {
                return Tuple.Create(false, (string)null);
            }

            // Any non-null LockSecret, even an empty one, blocks login before the password is
            // checked.
            if (user.LockSecret != null) {
                return Tuple.Create(false, (string)null);
            }

            if (!passwordHasher.VerifyHashedPassword(user.Password, password)) {
                return Tuple.Create(false, (string)null);
            }

            // A user whose password matches still fails if no token is stored.
            if (string.IsNullOrEmpty(user.Token)) {
                return Tuple.Create(false, (string)null);
            }

            var token = TripleDesCipher.Decrypt(user.Token);
            return Tuple.Create(true, token);
        }
    }
}
