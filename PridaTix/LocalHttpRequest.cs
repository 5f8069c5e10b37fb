/*
 * Bundles an HTTP request's headers, method, URL, content type, body length and body stream into
 * one positional record.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace PridaTix;

internal sealed record LocalHttpRequest(
    NameValueCollection Headers,
    string HttpMethod,
    Uri Url,
    string ContentType,
    long ContentLength64,
    Stream InputStream
);
