/*
 * Builds calls to the customer API on top of an HttpHelper with a 10-second timeout. Endpoints
 * that take a string p post it as JSON with keys "p" and "p2", where p comes from
 * DES.LisenceEncrypt_P and p2 from DES.MD5Encrypt on the same input. The other endpoints send
 * plain GET queries. Each method returns the HttpResponse unchanged, so callers check Success and
 * Json themselves.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace ModularEngineer.Common;

public class RequestHelper
{
    private string _interfaceAddress;
    private HttpHelper _http;

    public RequestHelper(string interfaceAddress)
    {
        // Adds a slash only when it is missing, so appending the relative "api/app/..." paths
        // below never runs the base and the path together.
        _interfaceAddress = interfaceAddress.EndsWith('/') ? interfaceAddress : interfaceAddress + "/";
        _http = new HttpHelper(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// 发送邮箱验证码
    /// </summary>
    public async Task<HttpResponse> SendEmailVerificationCode(string email, string language)
    {
        string url = _interfaceAddress + "api/app/customer/verifycode";
        // The anonymous object's property names become the query keys "email" and "language", with
        // escaped values; a null value is sent as an empty parameter.
        HttpResponse resp = await _http.Get(url, new {email, language});
        return resp;
    }

    //同步授权数据到服务器
    public async Task<HttpResponse> SyncAuth(string p)
    {
        // Both values come from the same plain p, and only these two are sent, never p itself.
        string p2 = DES.MD5Encrypt(p, "UTF-8");
        string p1 = DES.LisenceEncrypt_P(p);
        string url = _interfaceAddress + "api/app/customer/register";


        // Serialized with default System.Text.Json options, so the body keys are exactly "p" and
        // "p2".
        HttpResponse resp = await _http.Post(url, new{ p=p1,p2=p2});

        return resp;
    }

    //获取产品价格
    public async Task<HttpResponse> GetPriceList(string p)
    {
        string p2 = DES.MD5Encrypt(p, "UTF-8");
        string p1 = DES.LisenceEncrypt_P(p);
        string url = _interfaceAddress + "api/app/customer/price";
        HttpResponse resp = await _http.Post(url, new { p = p1, p2 = p2 });

        return resp;
    }

    //下单
    public async Task<HttpResponse> PlaceOrder(string p)
    {
        string p2 = DES.MD5Encrypt(p, "UTF-8");
        string p1 = DES.LisenceEncrypt_P(p);
        string url = _interfaceAddress + "api/app/customer/order";


        HttpResponse resp = await _http.Post(url,new { p = p1, p2 = p2 });
        return resp;
    }

    //提交云服务器信息
    public async Task<HttpResponse> CloudOrder(string p)
    {
        string p2 = DES.MD5Encrypt(p, "UTF-8");
        string p1 = DES.LisenceEncrypt_P(p);
        string url = _interfaceAddress + "api/app/customer/cloud-order";

        HttpResponse resp = await _http.Post(url, new { p = p1, p2 = p2 });
        return resp;
    }

    //查询订单信息
    public async Task<HttpResponse> GetOrderInfo(string p)
    {
        string p2 = DES.MD5Encrypt(p, "UTF-8");
        string p1 = DES.LisenceEncrypt_P(p);
        string url = _interfaceAddress + "api/app/customer/order-info";
        HttpResponse resp = await _http.Post(url, new { p = p1, p2 = p2 });
        return resp;
    }

    //查询云服务器信息
    public async Task<HttpResponse> GetCloudOrderInfo(string p)
    {
        string p2 = DES.MD5Encrypt(p, "UTF-8");
        string p1 = DES.LisenceEncrypt_P(p);
        string url = _interfaceAddress + "api/app/customer/cloud-order-info";
        HttpResponse resp = await _http.Post(url, new { p = p1, p2 = p2 });
        return resp;
    }

    /// <summary>
    /// 根据版本号获取版本更新信息接口
    /// </summary>
    /// <param name="number">版本号</param>
    public async Task<HttpResponse> GetVersion(string number)
    {
        string url = _interfaceAddress + "api/app/customer/version-by-number";
        // The version number goes out as the "number" query parameter.
        HttpResponse resp = await _http.Get(url, new { number = number });
        return resp;
    }

    /// <summary>
    /// 获取产品可试算列表
    /// </summary>
    /// <param name="p">加密后的用户授权信息</param>
    /// <returns>产品ID列表JSON文本</returns>
    public async Task<HttpResponse> TrialModules(string p)
    {
        string p2 = DES.MD5Encrypt(p, "UTF-8");
        string p1 = DES.LisenceEncrypt_P(p);
        string url = _interfaceAddress + "api/app/customer/trial-modules";


        HttpResponse resp = await _http.Post(url, new { p = p1, p2 = p2 });

        return resp;
    }

    /// <summary>
    /// 国外自动判断
    /// </summary>
    /// <returns>国家代码, 未知为空</returns>
    public async Task<HttpResponse> NationalJudgment()
    {
        string url = _interfaceAddress + "api/app/customer/country-code";
        // Plain GET with no query and no headers.
        HttpResponse resp = await _http.Get(url);
        return resp;
    }
}
