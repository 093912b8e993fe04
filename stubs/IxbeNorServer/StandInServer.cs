// Stand-in for the IxbeNor service (and the Tencent addresses the tool core calls): a small working
// server on 127.0.0.1, written from the client's calls. Not the real service.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxbeNor.StandIn
{
    /// <summary>The service stand-in: start it, read <see cref="BaseUri"/>, dispose it to stop.</summary>
    public sealed partial class StandInServer : IDisposable
    {
        // A fixed secret: tokens are checked from their own parts, so a saved token works after a restart.
        private static readonly byte[] Secret = Encoding.UTF8.GetBytes("ixbenor-stand-in-secret");

        private readonly WebApplication _app;

        /// <summary>The server's root address, e.g. http://127.0.0.1:5123/.</summary>
        public Uri BaseUri { get; }

        /// <summary>When the stand-in started.</summary>
        public DateTime StartedAt { get; } = DateTime.Now;

        /// <summary>Lifetime of a login token (a setting, so the refresh path can be run).</summary>
        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromDays(30);

        /// <summary>Lifetime of the short auth token.</summary>
        public TimeSpan AuthLifetime { get; set; } = TimeSpan.FromHours(1);

        /// <summary>The seed data, changed as the client calls.</summary>
        public Seed Data { get; } = new Seed();

        private StandInServer(string url)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null); // the client reads "Code", "Msg", "Data"
            _app = builder.Build();
            MapApp(_app);
            MapTool(_app);
            MapTencent(_app);
            _app.StartAsync().GetAwaiter().GetResult();
            BaseUri = new Uri(_app.Urls.First().Replace("[::]", "127.0.0.1").TrimEnd('/') + "/");
        }

        /// <summary>Starts the stand-in on a free 127.0.0.1 port (or the given address).</summary>
        public static StandInServer Start(string url = "http://127.0.0.1:0") => new StandInServer(url);

        partial void MapApp(WebApplication app);
        partial void MapTool(WebApplication app);
        partial void MapTencent(WebApplication app);

        public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();

        #region envelope
        /// <summary>{"Code":0,"Msg":"","Data":data}</summary>
        public static IResult Ok(object data) => Results.Json(new { Code = 0, Msg = "", Data = data });

        /// <summary>A refusal: non-zero Code with a Msg.</summary>
        public static IResult Fail(int code, string msg) => Results.Json(new { Code = code, Msg = msg, Data = (object)null });
        #endregion

        #region tokens
        private static string B64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=');

        /// <summary>Makes a token "header.payload.signature"; the payload is standard Base64 of {"exp":..,"sub":..,"kind":..}.</summary>
        public static string IssueToken(string member, string kind, TimeSpan life)
        {
            var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            var exp = DateTimeOffset.Now.Add(life).ToUnixTimeSeconds();
            var body = B64(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { exp, sub = member, kind })));
            var sign = B64(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(head + "." + body)));
            return head + "." + body + "." + sign;
        }

        /// <summary>Checks the token in the Accept header: signature, kind and expiry. Returns the member name or null.</summary>
        public static string ReadToken(HttpRequest request, string kind)
        {
            var parts = request.Headers["Accept"].ToString().Split('.');
            if (parts.Length != 3) return null;
            if (B64(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]))) != parts[2]) return null;
            var body = parts[1].PadRight(parts[1].Length + (4 - parts[1].Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(body));
            var root = doc.RootElement;
            if (root.GetProperty("kind").GetString() != kind) return null;
            if (DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64()) < DateTimeOffset.Now) return null;
            return root.GetProperty("sub").GetString();
        }
        #endregion
    }
}
