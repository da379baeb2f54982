/*
 * Wraps one HttpClient so that callers send GET, POST, PUT, DELETE, form and multipart requests
 * and get back an HttpResponse instead of an exception. Each public method only shapes its input:
 * query objects go through BuildUrl and ToPairs into an escaped query string, and bodies become
 * JSON, form or multipart content. It then hands off to SendAsync, which applies headers, sends
 * the request, reads the whole body as text and tries to parse it as JSON. HttpResponse can then
 * expose that JSON as ExpandoObjects, lists and primitives through Data.
 */
using System.Collections;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Dynamic;

namespace ModularEngineer.Common;

public class HttpHelper : IDisposable
{
    private readonly HttpClient _client;

    /// <summary>
    /// A null timeout falls back to 30 seconds, and the value applies to every request sent by this
    /// instance.
    /// </summary>
    public HttpHelper(TimeSpan? timeout = null)
    {
        _client = new HttpClient(new HttpClientHandler())
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// GET 请求，支持查询参数
    /// </summary>
    /// <param name="url">请求URL</param>
    /// <param name="query">查询参数，可传 Dictionary&lt;string, string&gt;、匿名对象等</param>
    /// <param name="headers">请求头</param>
    public Task<HttpResponse> Get(string url, object? query = null,
        IDictionary<string, string>? headers = null,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Get, BuildUrl(url, query), null, headers, ct);

    /// <summary>
    /// POST 请求，body 为 JSON
    /// </summary>
    /// <param name="url">请求URL</param>
    /// <param name="body">请求体，序列化为 JSON</param>
    /// <param name="headers">请求头</param>
    public Task<HttpResponse> Post(string url, object? body = null,
        IDictionary<string, string>? headers = null,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, url, ToJsonContent(body), headers, ct);

    /// <summary>
    /// Same shape as Post: a null body sends no content at all rather than a JSON null.
    /// </summary>
    public Task<HttpResponse> Put(string url, object? body = null,
        IDictionary<string, string>? headers = null,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, url, ToJsonContent(body), headers, ct);

    /// <summary>
    /// Like Get, the query object is encoded into the URL and no body is sent.
    /// </summary>
    public Task<HttpResponse> Delete(string url, object? query = null,
        IDictionary<string, string>? headers = null,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, BuildUrl(url, query), null, headers, ct);


    /// <summary>
    /// 表单
    /// </summary>
    public Task<HttpResponse> PostForm(string url, IDictionary<string, string>? form = null,
    IDictionary<string, string>? headers = null,
    CancellationToken ct = default)
    {
        // A null or empty form still sends an empty form-urlencoded body, so the request always
        // carries that content type.
        FormUrlEncodedContent content = form == null||!form.Any()
            ? new FormUrlEncodedContent(Enumerable.Empty<KeyValuePair<string, string>>())
            : new FormUrlEncodedContent(form);
        return SendAsync(HttpMethod.Post, url, content, headers, ct);
    }

    /// <summary>
    /// 文件上传（multipart/form-data）
    /// </summary>
    /// <param name="url">请求URL</param>
    /// <param name="form">表单字段</param>
    /// <param name="files">文件字段，Key 为表单名，Value 为 (文件名, 流, contentType)</param>
    /// <param name="headers">请求头</param>
    public async Task<HttpResponse> Upload(string url, IDictionary<string, string>? form = null, IDictionary<string, (string FileName, Stream Stream, string? ContentType)>? files = null, IDictionary<string, string>? headers = null, CancellationToken ct = default)
    {

        // String fields become parts named by their key, and each file becomes a stream part that
        // carries its file name; SendAsync disposes this content along with the request.
        MultipartFormDataContent content = new MultipartFormDataContent();
        if (form != null)
            foreach (KeyValuePair<string, string> kv in form)
                content.Add(new StringContent(kv.Value), kv.Key);

        if (files != null)
            foreach (KeyValuePair<string, (string FileName, Stream Stream, string? ContentType)> kv in files)
            {
                // The stream is read when the request is sent, not here.
                StreamContent sc = new StreamContent(kv.Value.Stream);
                if (kv.Value.ContentType != null)
                    sc.Headers.ContentType = new MediaTypeHeaderValue(kv.Value.ContentType);
                content.Add(sc, kv.Key, kv.Value.FileName);
            }
       return await SendAsync(HttpMethod.Post, url, content, headers, ct);
    }

    // 核心发送 + 通用解析
    private async Task<HttpResponse> SendAsync(HttpMethod method, string url,
        HttpContent? content,
        IDictionary<string, string>? headers,
        CancellationToken ct)
    {
        // The request, and any content the public methods built for it, is disposed in finally
        // whether the send succeeds, fails or times out.
        HttpRequestMessage req = new HttpRequestMessage(method, url) { Content = content };
        try
        {
            // The bool result is ignored, so a header that the request header collection rejects,
            // such as Content-Type, is dropped silently.
            if (headers != null)
                foreach (KeyValuePair<string, string> h in headers)
                    req.Headers.TryAddWithoutValidation(h.Key, h.Value);

            try
            {
                // A non-2xx status does not throw: the body is still read and returned with
                // Success false and the real status code.
                HttpResponseMessage resp = await _client.SendAsync(req, ct);
                string text = await resp.Content.ReadAsStringAsync(ct);
                return new HttpResponse
                {
                    Success = resp.IsSuccessStatusCode,
                    StatusCode = (int)resp.StatusCode,
                    RawText = text,
                    Json = TryParseJson(text),
                };
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // HttpClient reports its own timeout as TaskCanceledException while the caller's
                // token is not cancelled, and only that case maps to Timeout. Cancellation through
                // ct falls through to the catch below and becomes an Error.
                return HttpResponse.Timeout();
            }
            catch (Exception ex)
            {
                // Every other failure becomes an Error that holds only the exception message, with
                // StatusCode left at 0.
                return HttpResponse.Error(ex);
            }
        }finally { req?.Dispose(); }
    }

    // 尝试把文本解析成 JSON，顺便支持访问
    private static JsonElement? TryParseJson(string json)
    {
        // An empty body, HTML or any text that is not a single valid JSON value makes Deserialize
        // throw, so this yields null and IsJson is false.
        try { return JsonSerializer.Deserialize<JsonElement>(json); }
        catch { return null; }
    }

    // ---------- 工具方法 ----------
    private HttpContent? ToJsonContent(object? obj) =>
        obj is null ? null : new StringContent(JsonSerializer.Serialize(obj),
                                               Encoding.UTF8,
                                               "application/json");

    /// <summary>
    /// Joins with '&amp;' when the URL already has a '?', and with '?' otherwise; e.g.
    /// "api/list?x=1" with new { email = "a b", language = "en" } becomes
    /// "api/list?x=1&amp;email=a%20b&amp;language=en".
    /// </summary>
    private string BuildUrl(string url, object? query)
    {
        if (query == null) return url;

        // 支持 Dictionary<string,string> 或 IEnumerable<KeyValuePair<string,string>> 或 匿名对象
        IEnumerable<KeyValuePair<string, object>> pairs = ToPairs(query);
        StringBuilder sb = new StringBuilder();
        // Pairs whose value is null are left out, while an empty string still produces "key=".
        foreach (KeyValuePair<string, object> kv in pairs.Where(p => p.Value != null))
        {
            if (sb.Length > 0) sb.Append('&');
            sb.Append(Uri.EscapeDataString(kv.Key))
              .Append('=')
              .Append(Uri.EscapeDataString(kv.Value.ToString() ?? ""));
        }
        string joinChar = url.Contains('?') ? "&" : "?";
        return sb.Length > 0 ? $"{url}{joinChar}{sb}" : url;
    }

    /// <summary>
    /// The checks run in order: Dictionary&lt;string, object&gt; matches the first branch,
    /// Dictionary&lt;string, string&gt; the second and a non-generic IDictionary the third.
    /// Anything else is read through its public properties, where a null value becomes "" and so is
    /// still sent.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, object>> ToPairs(object obj)
    {
        if (obj is IEnumerable<KeyValuePair<string, object>> enumerableKv)
            return enumerableKv;
        if (obj is IEnumerable<KeyValuePair<string, string>> enumerableKs)
            return enumerableKs.Select(k => new KeyValuePair<string, object>(k.Key, k.Value));
        if (obj is IDictionary dict)
            return dict.Keys.Cast<object>()
                             .Select(k => new KeyValuePair<string, object>(k.ToString()!, dict[k]!));
        // 匿名对象 / POCO
        return obj.GetType()
                  .GetProperties()
                  .Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(obj) ?? ""));
    }

    public void Dispose() => _client.Dispose();
}

/// <summary>
/// Result of every HttpHelper call; Error and Timeout results keep StatusCode 0, RawText empty and
/// Json null, and put the reason in ErrorMessage.
/// </summary>
public  class HttpResponse
{
    //判断是否成功
    public bool Success { get; set; }

    //响应代码
    public int StatusCode { get; set; }

    public string RawText { get; set; } = string.Empty;

    //存储响应的JSON数据
    public JsonElement? Json { get; set; }

    //判断是否有异常
    public string? ErrorMessage { get; set; }

 
    //判断是否有JSON数据
    public bool IsJson => Json.HasValue;

    //返回动态类型的数据
    public dynamic? Data => IsJson ? JsonToDynamic(Json!.Value) : null;

    //创建错误响应
    public static HttpResponse Error(Exception ex) => new HttpResponse { Success = false, ErrorMessage = ex.Message };
    //创建超时响应
    public static HttpResponse Timeout() => new HttpResponse { Success = false, ErrorMessage = "请求超时" };

    /// <summary>
    /// Recursively maps JSON to .NET values: objects to ExpandoObject, arrays to lists, and strings
    /// and booleans to string and bool; null and any other kind give null. Data calls this on every
    /// access, so each read builds a fresh tree.
    /// </summary>
    private static dynamic? JsonToDynamic(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                return JsonObjectToExpando(el);
            case JsonValueKind.Array:
                return el.EnumerateArray().Select(JsonToDynamic).ToList();
            case JsonValueKind.String:
                return el.GetString();
            case JsonValueKind.Number:
                // A number that fits in a long comes back as long and anything else as double;
                // e.g. 42 gives 42L, while 4.5 or 1e30 gives a double.
                return el.TryGetInt64(out long l) ? (object)l : el.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Null:
            default:
                return null;
        }
    }

    private static ExpandoObject JsonObjectToExpando(JsonElement el)
    {
        ExpandoObject exp = new ExpandoObject();
        // Members are added through the IDictionary view so that names known only at run time can
        // be set; a repeated JSON property name keeps its last value.
        IDictionary<string, object?> dict = exp!;
        foreach (JsonProperty prop in el.EnumerateObject())
            dict[prop.Name] = JsonToDynamic(prop.Value);
        return exp;
    }

}
