// Stand-in for the EmbedIO web server library, which the NuGet registry here does not serve: only the members
// PrilaNor calls — the HTTP context, its request and response, HttpVerbs and the send extensions — handing on to
// System.Net.HttpListener.
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EmbedIO
{
    public enum HttpVerbs
    {
        Delete,
        Get,
        Patch,
        Post,
    }

    public interface IHttpContext
    {
        IHttpRequest Request { get; }
        IHttpResponse Response { get; }
    }

    public interface IHttpRequest
    {
        string HttpMethod { get; }
        NameValueCollection QueryString { get; }
        NameValueCollection Headers { get; }
        Stream InputStream { get; }
    }

    public interface IHttpResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
        long ContentLength64 { get; set; }
        Stream OutputStream { get; }
    }

    /// <summary>An IHttpContext over an HttpListenerContext.</summary>
    public class HttpListenerHttpContext : IHttpContext, IHttpRequest, IHttpResponse
    {
        private readonly HttpListenerContext _context;

        public HttpListenerHttpContext(HttpListenerContext context)
        {
            _context = context;
        }

        public IHttpRequest Request => this;
        public IHttpResponse Response => this;

        public string HttpMethod => _context.Request.HttpMethod;
        public NameValueCollection QueryString => _context.Request.QueryString;
        public NameValueCollection Headers => _context.Request.Headers;
        public Stream InputStream => _context.Request.InputStream;

        public int StatusCode
        {
            get => _context.Response.StatusCode;
            set => _context.Response.StatusCode = value;
        }

        public string ContentType
        {
            get => _context.Response.ContentType;
            set => _context.Response.ContentType = value;
        }

        public long ContentLength64
        {
            get => _context.Response.ContentLength64;
            set => _context.Response.ContentLength64 = value;
        }

        public Stream OutputStream => _context.Response.OutputStream;
    }
}

/// <summary>The send extensions, in the global namespace: their callers reach them with or without "using EmbedIO".</summary>
public static class HttpContextExtensions
{
    public static async Task SendStringAsync(this EmbedIO.IHttpContext context, string content, string contentType, Encoding encoding)
    {
        context.Response.ContentType = $"{contentType}; charset={encoding.WebName}";
        var bytes = encoding.GetBytes(content ?? string.Empty);
        // With its length known, the answer is complete once written, whatever the handler does next.
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    /// <summary>Sends the data serialized as JSON.</summary>
    public static Task SendDataAsync(this EmbedIO.IHttpContext context, object data) =>
        context.SendStringAsync(JsonConvert.SerializeObject(data), "application/json", Encoding.UTF8);
}
