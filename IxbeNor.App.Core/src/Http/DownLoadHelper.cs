/*
 * Downloads the body of a GET response either into a byte array or into a file, reading it in
 * chunks and reporting progress. Both public methods build a request and pass it to Copy. Copy
 * gets the response from HttpHelper.GetResponse, so the Accept and Timeout entries in dic apply,
 * and then copies the body stream into the target. The Timeout limit covers only the wait for
 * response headers; while the body is read, only cts can stop the download.
 */
using IxbeNor.Http.Definition;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace IxbeNor.Http
{
    ///<summary>
    /// 下载帮助类
    ///</summary>
    public static class DownLoadHelper
    {
        ///<summary>
        /// 下载地址的内容到内存
        ///</summary>
        ///<param name="cts">取消下载</param>
        ///<param name="progress">进度（已下载字节，总字节）</param>
        ///<param name="uri">下载地址</param>
        ///<param name="data">附加在地址后的查询数据</param>
        ///<param name="dic">请求附加信息</param>
        ///<param name="cookie">请求带上的 Cookie</param>
        ///<param name="referer">请求来源地址</param>
        public static byte[] GetBytes(CancellationTokenSource cts, Action<long, long> progress, Uri uri, string data,
            Dictionary<HttpEnum, string> dic = null, string cookie = null, string referer = null)
        {
            if (!string.IsNullOrEmpty(data))
            {
                // Appends data as query text. For example, "a?x=1" with data "?y=2" becomes
                // "a?x=1&y=2", and "a" with "y=2" becomes "a?y=2"; a leading '?' on data is
                // dropped.
                uri = new Uri(uri.AbsoluteUri + (string.IsNullOrEmpty(uri.Query) ? "?" : "&") + data.TrimStart('?'));
            }
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (!string.IsNullOrEmpty(cookie)) request.Headers.TryAddWithoutValidation("Cookie", cookie);
            if (!string.IsNullOrEmpty(referer)) request.Headers.TryAddWithoutValidation("Referer", referer);
            using (var ms = new MemoryStream())
            {
                Copy(request, dic, cts, progress, ms);
                return ms.ToArray();
            }
        }

        ///<summary>
        /// 下载文件到指定路径，取消时抛出 OperationCanceledException
        ///</summary>
        public static void GetFile(string path, CancellationTokenSource cts, Action<long, long> progress, Uri uri)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                // No dic is passed, so this download has no Accept header and no time limit.
                Copy(new HttpRequestMessage(HttpMethod.Get, uri), null, cts, progress, fs);
            }
        }

        private static void Copy(HttpRequestMessage request, Dictionary<HttpEnum, string> dic, CancellationTokenSource cts,
            Action<long, long> progress, Stream target)
        {
            // A null cts gives a token that can never be cancelled.
            var token = cts?.Token ?? CancellationToken.None;
            try
            {
                using (var response = HttpHelper.GetResponse(request, dic, token))
                using (var source = response.Content.ReadAsStream(token))
                {
                    long total = response.Content.Headers.ContentLength ?? -1, done = 0;
                    var buffer = new byte[81920];
                    int n;
                    while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The token is checked after each read and before the write, so the chunk
                        // read when cancellation is seen is discarded.
                        token.ThrowIfCancellationRequested();
                        target.Write(buffer, 0, n);
                        done += n;
                        // With no Content-Length header, total is -1 and the bytes so far are
                        // reported as the total. For example, after one full read the callback
                        // gets (81920, 81920).
                        progress?.Invoke(done, total < 0 ? done : total);
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // The filter matches only when the caller's token was cancelled. A time-limit
                // cancellation from GetResponse passes through as it was thrown.
                throw new OperationCanceledException(token);
            }
        }
    }
}
