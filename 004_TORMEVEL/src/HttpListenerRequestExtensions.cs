/*
 * Extension methods that compare a WebSocketSharp listener request's method name with
 * System.Net.Http method values, ignoring case, and reject requests whose method is not in an
 * allowed set.
 */
using System;
using System.Linq;
using System.Net.Http;

using WebSocketSharp.Net;

namespace TORMEVEL
{
    internal static class HttpListenerRequestExtensions
    {
        public static bool IsHttpMethod(this HttpListenerRequest request, HttpMethod method)
        {
            return method.ToString().Equals(request.HttpMethod, StringComparison.OrdinalIgnoreCase);
        }

        public static void EnsureHttpMethod(this HttpListenerRequest request, params HttpMethod[] methods)
        {
            // With an empty methods list, Any is false, so every request throws.
            if (!methods.Any(m => request.IsHttpMethod(m)))
            {
                throw new InvalidOperationException($"Http method '{request.HttpMethod}' is not supported.");
            }
        }
    }
}
