/*
 * Runs after the rest of the pipeline and replaces the body of a 401 response that has not started
 * and carries a single 'Bearer' WWW-Authenticate value. The new body is a V3HomeResource whose one
 * link points to the token URI. It is written with MVC's registered Newtonsoft JSON output
 * formatter. The content type is chosen by matching request header entries against that
 * formatter's supported media types.
 */
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using System.Linq;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg
{
    public class RopcgResponseMiddleware
    {
        private readonly RequestDelegate _next;

        public RopcgResponseMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, IUris uris, 
            IOptions<MvcOptions> options, IHttpResponseStreamWriterFactory writerFactory)
        {
            await _next(context);

            // Comparing StringValues to 'Bearer' fails when the header has several values.
            // HasStarted must be false because the status and headers can no longer change once
            // the body has begun.
            if (context.Response.Headers[HeaderNames.WWWAuthenticate] == "Bearer" &&
                context.Response is {StatusCode: 401, HasStarted:false }
                )
            {
                var resource = new V3HomeResource
                {
                    Links = new[] { V3Link.Create("manictime/token", uris.Token()) }
                };
                // First() throws if MvcOptions has no NewtonsoftJsonOutputFormatter registered.
                var formatter = options.Value.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();

                var writerContext = new OutputFormatterWriteContext(
                    context.Response.HttpContext,
                    writerFactory.CreateWriter,
                    typeof(V3HomeResource),
                    resource
                );
                // Only the first Accept value is used, then the first Content-Type if there is no
                // Accept, else an empty string. For example, 'text/html, application/json' splits
                // into two entries.
                var mediaTypeHeader = context.Request.Headers[HeaderNames.Accept].FirstOrDefault() ?? context.Request.Headers[HeaderNames.ContentType].FirstOrDefault() ?? "";
                var acceptHeaderMediaTypes = mediaTypeHeader.Split(',').Select(a => a.Trim());
                var selectedMediaType = formatter.SupportedMediaTypes.FirstOrDefault(a => {
                    return acceptHeaderMediaTypes.Any(c => c.Equals(a, System.StringComparison.OrdinalIgnoreCase));
                });                

                // With no match, the writer context's ContentType is left as created.
                if (selectedMediaType != null)
                {
                    writerContext.ContentType = new StringSegment(selectedMediaType);
                }

                await formatter.WriteAsync(writerContext);
            }
        }
    }
}
