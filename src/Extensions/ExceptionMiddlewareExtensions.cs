/*
 * Installs ASP.NET Core's exception-handling middleware so an unhandled exception thrown further
 * down the pipeline reaches a terminal handler. The handler logs the exception through the
 * injected ILoggerManager and answers with status 500 and a fixed generic message, so no exception
 * detail reaches the client.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using recapweb.Interfaces;
using recapweb.Models;
using System.Net;

namespace recapweb.Extensions
{
    public static class ExceptionMiddlewareExtensions
    {
        public static void ConfigureExceptionHandler(this IApplicationBuilder app, ILoggerManager logger)
        {
            app.UseExceptionHandler(appError =>
            {
                appError.Run(async context =>
                {
                    // Status and content type are set before the feature check, so a request with
                    // no exception feature still gets a 500, but with an empty body.
                    context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    context.Response.ContentType = "application/json";

                    var contextFeature = context.Features.Get<IExceptionHandlerFeature>();
                    if (contextFeature != null)
                    {
                        logger.Error($"Something went wrong: {contextFeature.Error}");

                        await context.Response.WriteAsync(new ErrorDetails()
                        {
                            StatusCode = context.Response.StatusCode,
                            Message = "Internal Server Error."
                        }.ToString());
                    }
                });
            });
        }
    }
}
