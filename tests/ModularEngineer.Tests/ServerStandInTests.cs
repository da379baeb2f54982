// The stand-in compiles its own copy of DES, so it is referenced under an alias.
extern alias StandIn;

using System.Net;
using System.Net.Sockets;
using ModularEngineer.Common;
using ModularEngineer.Common.Auth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIn::StandIns;
using Xunit;

namespace ModularEngineer.Tests;

/// <summary>
/// The program's customer API calls (RequestHelper over HttpHelper, each POST in the p/p2 envelope)
/// against the stand-in server on a free local port, read as their callers read them. UploadFile's
/// chunked upload and LightweightStatusRefreshService's status poll live in WPF classes and do not
/// run here.
/// </summary>
public class ServerStandInTests : IDisposable
{
    private readonly StandInServer _server = new StandInServer(newestVersion: "2.1.0");
    private readonly RequestHelper _request;

    public ServerStandInTests()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Start(port);
        _request = new RequestHelper($"http://127.0.0.1:{port}");
    }

    public void Dispose() => _server.Stop();

    private static ResultModel Result(HttpResponse response) => JsonConvert.DeserializeObject<ResultModel>(response.RawText);

    [Fact]
    public async Task SignIn_SendsTheCodeAndRegisters()
    {
        Assert.True((await _request.SendEmailVerificationCode("user@mail.example", "en")).Success);

        // Login's payload when no licence is stored: one that holds only the hardware code.
        string authorization = DES.LisenceEncrypt_A(JsonConvert.SerializeObject(new LicenseModel { HardwareCode = "hw" }));
        var model = new { Email = "user@mail.example", VerificationCode = "123456", AuthorizationCode = authorization, Timestamp = Tools.GetTimestamp10() };
        HttpResponse register = await _request.SyncAuth(JsonConvert.SerializeObject(model));

        Assert.True(register.Success);
        Assert.Equal(200, Result(register).code);
    }

    [Fact]
    public async Task Purchase_PricesAndOrders_ButOrderInfoNeverIssuesALicence()
    {
        HttpResponse price = await _request.GetPriceList(JsonConvert.SerializeObject(new { timestamp = Tools.GetTimestamp10(), OemCode = "" }));
        JArray items = (JArray)Result(price).data;
        JToken plan = items.First(i => (int)i["type"] == 0 && !(bool)i["isBuy"]);
        Assert.Contains(items, i => (int)i["type"] == 1);

        var order = new { itemId = new[] { (string)plan["id"] }, timestamp = Tools.GetTimestamp10(), oemCode = "", quantity = 1, languageCode = "en" };
        JObject orderInfo = Tools.ConvertTo<JObject>(Result(await _request.PlaceOrder(JsonConvert.SerializeObject(order))).data);
        Assert.Equal((long)plan["price"], (long)orderInfo["payment"]);
        Assert.StartsWith("http://127.0.0.1:", (string)orderInfo["url"]);

        string orderNumber = orderInfo["orderNumber"].ToString();
        async Task<bool> LicenceIssued()
        {
            var param = new { orderNumber, timestamp = Tools.GetTimestamp10(), oemCode = "", authorizationCode = "" };
            ResultModel info = Result(await _request.GetOrderInfo(JsonConvert.SerializeObject(param)));
            Assert.Equal(200, info.code);
            return Tools.ConvertTo<JObject>(info.data).TryGetValue("lincese", StringComparison.OrdinalIgnoreCase, out _);
        }
        Assert.False(await LicenceIssued());
        _server.MarkPaid(orderNumber);
        Assert.False(await LicenceIssued());
    }

    [Fact]
    public async Task VersionTrialModulesAndCountryCode_AnswerInTheShapesTheCodeReads()
    {
        VersionModel version = ((JToken)Result(await _request.GetVersion("2.0.0")).data).ToObject<VersionModel>();
        Assert.Equal("2.1.0", version.Number);

        HttpResponse trial = await _request.TrialModules(JsonConvert.SerializeObject(new { timestamp = Tools.GetTimestamp10() }));
        Assert.Empty((JArray)Result(trial).data);

        // Read as App.CheckNationalJudgmentAsync reads it.
        HttpResponse country = await _request.NationalJudgment();
        Assert.True(country.Success);
        Assert.Matches("^[A-Z]{2}$", country.RawText.Trim().Trim('"'));
    }
}
