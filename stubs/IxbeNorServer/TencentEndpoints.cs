// Stand-in for the Tencent addresses the tool core calls: QQ account login, OAuth for an app id, the activity endpoint.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace IxbeNor.StandIn
{
    public sealed partial class StandInServer
    {
        /// <summary>A value derived from the secret, so cookies and tokens are checked from their own parts.</summary>
        private static string Derive(string what, int length) =>
            Convert.ToHexString(HMACSHA256.HashData(Secret, Encoding.UTF8.GetBytes(what))).Substring(0, length);

        private static string Skey(string uin) => "@" + Derive("skey:" + uin, 9);
        private static string PSkey(string uin) => Derive("p_skey:" + uin, 16);

        /// <summary>
        /// The uin of QQ login cookies (uin and skey, or their p_ forms) of a known account, or null. The web login
        /// page that also sets them is Tencent's, not this stand-in's, so their key is taken as it comes.
        /// </summary>
        private string CookieUin(HttpRequest req)
        {
            var uin = (req.Cookies["uin"] ?? req.Cookies["p_uin"])?.TrimStart('o');
            if (string.IsNullOrEmpty(uin) || !Data.QQAccounts.ContainsKey(uin)) return null;
            return !string.IsNullOrEmpty(req.Cookies["skey"]) || !string.IsNullOrEmpty(req.Cookies["p_skey"]) ? uin : null;
        }

        private static IResult QQAnswer(int code, string msg) => Results.Json(new { code, msg });

        partial void MapTencent(WebApplication app)
        {
            app.MapPost("/cgi-bin/login", async (HttpRequest req) =>
            {
                var form = await req.ReadFormAsync();
                string uin = form["u"], md5 = form["p"];
                if (!Data.QQAccounts.TryGetValue(uin ?? "", out var pwd) || !string.Equals(pwd, md5, StringComparison.OrdinalIgnoreCase))
                    return QQAnswer(3, "您输入的帐号或密码不正确，请重新输入。");
                return Results.Json(new { code = 0, msg = "登录成功！", uin, cookie = $"uin=o{uin}; skey={Skey(uin)}; p_uin=o{uin}; p_skey={PSkey(uin)}" });
            });
            app.MapGet("/oauth2.0/authorize", (HttpRequest req, string client_id) =>
            {
                var uin = CookieUin(req);
                if (uin == null) return QQAnswer(501, "未登录QQ");
                return Results.Json(new { code = 0, msg = "", openid = Derive("openid:" + client_id + ":" + uin, 32), access_token = Derive("token:" + client_id + ":" + uin, 32) });
            });
            app.MapGet(ActivityPath, (HttpRequest req, int actid, int flowid) =>
            {
                var uin = CookieUin(req);
                if (uin == null) return QQAnswer(501, "未登录QQ");
                if (!Data.Flows.TryGetValue((actid, flowid), out var flow)) return QQAnswer(404, "活动不存在");
                if (flow.Timed && DateTime.Now < TimedStepOpensAt) return QQAnswer(502, "活动未开始，开放时间：" + TimedStepOpensAt);
                return Results.Json(new { code = 0, msg = flow.Name + "成功", uin, actid, flowid });
            });
        }
    }
}
