// Stand-in for the two remote services the program talks to; it is not either real service.
// One small HTTP server on 127.0.0.1 with only the routes the program calls:
//  - the customer API (setting InterfaceAddress, api/app/customer/...): sign-in answers success;
//    billing and licence never complete: every order stays unpaid, and no licence is ever issued;
//  - the conversion station (setting StationAddress, api/model/... and gistools/outputzip/...): it
//    joins the uploaded chunks into one file and reports the model done; it converts nothing, and
//    the zip it serves for a model holds only convertInfo.json.
// Start: dotnet run --project stubs/server -- [port, default 5180] [folder for uploads] [newest version]
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModularEngineer;

namespace StandIns;

public class StandInServer
{
    public const int DefaultPort = 5180;

    /// <summary>The station's success code: the value the program's APIStatusCode.Success stands for.</summary>
    public const int StationSuccess = 200;

    private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions();

    // Plans (type 0) and modules (type 1) in the shape Purchase reads; -1 capacity = unlimited.
    private static readonly Membership[] Catalogue =
    {
        new Membership("plan-month", 0, 2, 99, 10, 10, 10, "", "zh:月度会员|en:Monthly plan|tw:月度會員|ja:月間プラン|ar:خطة شهرية|fr:Forfait mensuel|pt:Plano mensal|es:Plan mensual|ru:Месячный план|de:Monatsplan"),
        new Membership("plan-year", 0, 0, 899, -1, -1, -1, "", "zh:年度会员|en:Yearly plan|tw:年度會員|ja:年間プラン|ar:خطة سنوية|fr:Forfait annuel|pt:Plano anual|es:Plan anual|ru:Годовой план|de:Jahresplan"),
        new Membership("module-viewer", 1, 0, 199, 0, 0, 0, "MXCK", ""),
    };

    private readonly string _folder;
    private readonly string _newestVersion;
    private readonly Guid _versionId = Guid.NewGuid();
    private readonly DateTime _started = DateTime.Now;
    private readonly ConcurrentDictionary<string, Order> _orders = new ConcurrentDictionary<string, Order>();
    private readonly ConcurrentDictionary<string, Upload> _uploads = new ConcurrentDictionary<string, Upload>();
    private WebApplication _app;
    private int _port;
    private int _orderCount;

    private record Membership(string id, int type, int timeType, long price, double modelCapacity, double gisCapacity, double cadCapacity, string modules, string name)
    {
        public bool isBuy => false;
        public string currencyCode => "USD";
        public string currencySymbol => "$";
    }

    private class Order
    {
        public string Number;
        public long Payment;
        public bool Paid;
    }

    private class Upload
    {
        public string Name;
        public string FileName;
        public int Chunks;
        public HashSet<int> Received = new HashSet<int>();
        public string FilePath;
    }

    /// <param name="folder">Where uploads are joined; a new temporary folder when null.</param>
    /// <param name="newestVersion">The version that version-by-number answers.</param>
    public StandInServer(string folder = null, string newestVersion = "1.0.0")
    {
        _folder = Path.GetFullPath(folder ?? Directory.CreateTempSubdirectory("station").FullName);
        Directory.CreateDirectory(_folder);
        _newestVersion = newestVersion;
    }

    public void Start(int port)
    {
        _port = port;
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();

        const string customer = "/api/app/customer/";
        _app.MapGet(customer + "verifycode", () => Answer(200, "ok", null));
        _app.MapPost(customer + "register", (JsonObject body) => Envelope(body, _ => Answer(200, "ok", null)));
        _app.MapPost(customer + "price", (JsonObject body) => Envelope(body, _ => Answer(200, "ok", Catalogue)));
        _app.MapPost(customer + "order", (JsonObject body) => Envelope(body, PlaceOrder));
        _app.MapPost(customer + "cloud-order", (JsonObject body) => Envelope(body, PlaceOrder));
        _app.MapPost(customer + "order-info", (JsonObject body) => Envelope(body, OrderInfo));
        _app.MapPost(customer + "cloud-order-info", (JsonObject body) => Envelope(body, OrderInfo));
        _app.MapPost(customer + "trial-modules", (JsonObject body) => Envelope(body, _ => Answer(200, "ok", Array.Empty<string>())));
        _app.MapGet(customer + "version-by-number", () => Answer(200, "ok", new
        {
            Id = _versionId,
            Title = _newestVersion,
            Number = _newestVersion,
            DownloadUrl = "",
            FullDownloadUrl = "",
            CreationTime = _started,
            Contents = new[] { new { LanguageCode = "en", Content = "" } },
            Content = ""
        }));
        _app.MapGet(customer + "country-code", () => Results.Json(CountryCode()));
        // The payment URL an order points the browser at.
        _app.MapGet("/pay/{number}", (string number) => Results.Text(_orders.TryGetValue(number, out Order order)
            ? $"Order {order.Number}: {order.Payment}, {(order.Paid ? "paid" : "unpaid")}. This stand-in takes no payment."
            : "Unknown order."));

        _app.MapPost("/api/model/SplitUploadFile", SplitUploadFile);
        _app.MapGet("/api/model/query-model-info", QueryModelInfo);
        _app.MapGet("/gistools/outputzip/{type}/{file}", OutputZip);

        _app.StartAsync().GetAwaiter().GetResult();
    }

    public void Stop()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>Marks an order paid, as only a test's own call may; it still gets no licence.</summary>
    public void MarkPaid(string orderNumber) => _orders[orderNumber].Paid = true;

    private static IResult Answer(int code, string msg, object data, int status = 200) =>
        Results.Json(new { code, msg, data }, Plain, statusCode: status);

    /// <summary>Opens the request envelope {p, p2}: p is the encrypted payload, p2 its MD5.</summary>
    private static IResult Envelope(JsonObject body, Func<JsonNode, IResult> answer)
    {
        try
        {
            string payload = DES.LisenceDecrypt_P((string)body["p"]);
            if (DES.MD5Encrypt(payload, "UTF-8") == (string)body["p2"])
                return answer(JsonNode.Parse(payload));
        }
        catch (Exception)
        {
        }
        return Answer(400, "bad envelope", null, 400);
    }

    private IResult PlaceOrder(JsonNode request)
    {
        List<string> ids = request["itemId"]?.AsArray().Select(i => (string)i).ToList() ?? new List<string>();
        long quantity = (long?)request["quantity"] ?? 1;
        Order order = new Order
        {
            Number = DateTime.Now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref _orderCount).ToString("D4"),
            Payment = Catalogue.Where(m => ids.Contains(m.id)).Sum(m => m.price) * quantity
        };
        _orders[order.Number] = order;
        return Answer(200, "ok", new { orderNumber = order.Number, url = $"http://127.0.0.1:{_port}/pay/{order.Number}", payment = order.Payment });
    }

    private IResult OrderInfo(JsonNode request)
    {
        if (!_orders.TryGetValue((string)request["orderNumber"] ?? "", out Order order))
            return Answer(404, "unknown order", null);
        // Unpaid, or paid by a test's own call: either way no licence ("lincese") is issued.
        return Answer(200, order.Paid ? "paid" : "unpaid", new { orderNumber = order.Number, paid = order.Paid });
    }

    private static string CountryCode()
    {
        string region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
        // The invariant region "IV" names no country.
        return region == "IV" ? "US" : region;
    }

    private async Task<IResult> SplitUploadFile(HttpRequest request)
    {
        IFormCollection form = await request.ReadFormAsync();
        IFormFile file = form.Files["file"];
        JsonNode input = JsonNode.Parse(form["input"].ToString());
        if (file == null || !int.TryParse(form["chunk"], out int chunk) || !int.TryParse(form["chunks"], out int chunks) || chunk < 0 || chunk >= chunks)
            return Results.BadRequest();

        // Chunk 0 comes without a name; the later chunks carry the name answered to it.
        string name = (string)input?["LightweightName"];
        Upload upload;
        if (string.IsNullOrEmpty(name))
        {
            upload = new Upload { Name = Guid.NewGuid().ToString("N"), FileName = Path.GetFileName((string)input?["LocalPath"] ?? file.FileName), Chunks = chunks };
            _uploads[upload.Name] = upload;
        }
        else if (!_uploads.TryGetValue(name, out upload))
        {
            return Results.NotFound();
        }

        string dir = Path.Combine(_folder, upload.Name);
        Directory.CreateDirectory(dir);
        using (FileStream part = File.Create(Path.Combine(dir, chunk + ".part")))
            await file.CopyToAsync(part);
        lock (upload)
        {
            upload.Received.Add(chunk);
            if (upload.Received.Count == upload.Chunks)
            {
                string path = Path.Combine(dir, upload.FileName);
                using (FileStream whole = File.Create(path))
                    for (int i = 0; i < upload.Chunks; i++)
                    {
                        using (FileStream part = File.OpenRead(Path.Combine(dir, i + ".part")))
                            part.CopyTo(whole);
                        File.Delete(Path.Combine(dir, i + ".part"));
                    }
                upload.FilePath = path;
            }
        }
        return Results.Json(new { code = StationSuccess, codeMsg = "ok", datas = new { LightweightName = upload.Name } }, Plain);
    }

    private IResult QueryModelInfo(HttpRequest request)
    {
        if (!_uploads.TryGetValue(request.Query["LightweightName"].ToString(), out Upload upload))
            return Results.Json(new { code = 404, codeMsg = "unknown LightweightName", datas = Array.Empty<object>() }, Plain);
        lock (upload)
        {
            var info = new
            {
                status = upload.FilePath != null ? 100 : 0,
                progress = 100.0 * upload.Received.Count / upload.Chunks
            };
            return Results.Json(new { code = StationSuccess, codeMsg = "ok", datas = new[] { info } }, Plain);
        }
    }

    /// <summary>The zip for a joined upload, made once per output type and served with Range support.</summary>
    private IResult OutputZip(string type, string file)
    {
        if (!file.EndsWith(".zip") || !_uploads.TryGetValue(file[..^4], out Upload upload) || upload.FilePath == null)
            return Results.NotFound();
        string zip = Path.Combine(_folder, upload.Name, "out", Path.GetFileName(type) + ".zip");
        lock (upload)
        {
            if (!File.Exists(zip))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(zip));
                using ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create);
                using StreamWriter writer = new StreamWriter(archive.CreateEntry(upload.Name + "/convertInfo.json").Open());
                writer.Write(JsonSerializer.Serialize(new { size = new FileInfo(upload.FilePath).Length / 1024.0 }));
            }
        }
        return Results.File(zip, "application/zip", enableRangeProcessing: true);
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
        StandInServer server = new StandInServer(args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : "1.0.0");
        server.Start(port);
        Console.WriteLine($"Stand-in server on http://127.0.0.1:{port}/ (uploads in {server._folder}); Ctrl+C stops it.");
        server._app.WaitForShutdown();
    }
}
