/*
 * Sends GET and POST requests through one shared HttpClient and returns the response text. Both
 * public methods build a request and call Send, which calls GetResponse and reads the body as a
 * string. GetResponse is also used by DownLoadHelper. Request settings come from dic: Accept adds
 * that header, and Timeout sets a limit in milliseconds.
 */
using IxbeNor.Http.Definition;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace IxbeNor.Http
{
    ///<summary>
    /// HTTP 请求帮助类
    ///</summary>
    public static class HttpHelper
    {
        /// <summary>
        /// The client has no timeout of its own, so the only time limit is the Timeout entry that
        /// GetResponse applies.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        ///<summary>
        /// 以GET方式发送数据，返回应答文本
        ///</summary>
        public static string SendDataByGET(Uri uri, string data, Dictionary<HttpEnum, string> dic = null)
        {
            if (!string.IsNullOrEmpty(data))
            {
                uri = new Uri(uri.AbsoluteUri + (string.IsNullOrEmpty(uri.Query) ? "?" : "&") + data.TrimStart('?'));
            }
            return Send(new HttpRequestMessage(HttpMethod.Get, uri), dic);
        }

        ///<summary>
        /// 以POST方式发送数据，返回应答文本
        ///</summary>
        public static string SendDataByPost(Uri uri, string data, Dictionary<HttpEnum, string> dic)
        {
            string type = null;
            dic?.TryGetValue(HttpEnum.ContentType, out type);
            var request = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(data ?? "", Encoding.UTF8)
            };
            // This replaces the type set by StringContent. Without a ContentType entry, the body
            // is labelled as form data; the charset is utf-8 in either case.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(type) ? "application/x-www-form-urlencoded" : type) { CharSet = "utf-8" };
            return Send(request, dic);
        }

        internal static HttpResponseMessage GetResponse(HttpRequestMessage request, Dictionary<HttpEnum, string> dic, System.Threading.CancellationToken token = default)
        {
            string value;
            // A null Accept value is skipped, for example when no auth token was ever obtained.
            if (dic != null && dic.TryGetValue(HttpEnum.Accept, out value) && value != null)
            {
                request.Headers.TryAddWithoutValidation("Accept", value);
            }
            using (var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // A missing or non-numeric Timeout leaves the request with no limit; "20000"
                // cancels it after 20 seconds.
                if (dic != null && dic.TryGetValue(HttpEnum.Timeout, out value) && int.TryParse(value, out var ms))
                {
                    cts.CancelAfter(ms);
                }
                // With ResponseHeadersRead, the call returns once the headers arrive, and the
                // linked source is disposed right after. The limit therefore does not cover
                // reading the body. The caller owns the returned response and must dispose it.
                var response = Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
                // Non-success status codes throw HttpRequestException here.
                response.EnsureSuccessStatusCode();
                return response;
            }
        }

        private static string Send(HttpRequestMessage request, Dictionary<HttpEnum, string> dic)
        {
            using (var response = GetResponse(request, dic))
            {
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}
