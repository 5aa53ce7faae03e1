/*
 * Thin wrappers over WebRequest for GET and POST calls and file downloads. CreateParamsString
 * builds both query strings and form bodies from an object's public properties: name=value per
 * property and name[]=value per array element, each value URL-escaped. Synchronous calls block and
 * return the trimmed response text. Async calls deliver success or error through
 * Execute.OnUIThread and return a Disposer that aborts the work. Every request has its proxy
 * cleared and Timeout set to 30 seconds.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace ObnoTec {

    public static class WebHelper {

        const int defaultTimeout = 30 * 1000;

        public static string HttpGet(string uri, object parameters=null)
        {
            var request = CreateGetRequest(uri, parameters);
            return GetResponse(request);
        }

        public static string HttpPost(string uri, object parameters)
        {
            // The POST body is already written when CreatePostRequest returns, so the connection
            // opens there, before GetResponse reads the reply.
            var request = CreatePostRequest(uri, parameters);
            return GetResponse(request);
        }

        public static IDisposable HttpGetAsync(string uri, Action<string> success=null, Action<Exception> error=null)
        {
            return HttpGetAsync(uri, null, success, error);
        }

        public static IDisposable HttpGetAsync(string uri, object parameters, Action<string> success=null, Action<Exception> error=null)
        {
            var request = CreateGetRequest(uri, parameters);
            return GetResponseAsync(request, success, error);
        }

        public static IDisposable HttpPostAsync(string uri, object parameters, Action<string> success=null, Action<Exception> error=null)
        {
            var request = CreatePostRequest(uri, parameters);
            return GetResponseAsync(request, success, error);
        }

        /// <summary>
        /// Downloads each key URL to its value path, one after another, on a background thread.
        /// Each chunk adds its share of the current file, scaled so every file counts equally
        /// toward 100: with two files, 2048 bytes of a 4096-byte file adds 25. The second progress
        /// argument is the running byte total across all files.
        /// </summary>
        public static IDisposable HttpDownloadFilesAsync(Dictionary<string, string> files, Action success=null, Action<Exception> error=null, Action<double, int> progress=null)
        {
            // locker guards cancelled and req, which the worker thread and the returned Disposer
            // access from different threads.
            object locker = new object();
            bool cancelled = false;
            WebRequest req = null;
            ThreadHelper.Start(() => {
                byte[] buffer = new byte[4096];
                int done = 0;
                double prog = 0;
                int totalBytes = 0;
                foreach (var pair in files) {
                    try {
                        lock (locker) {
                            // Checked before each file, so a cancel between files stops the loop
                            // before another request starts; returning here also skips success.
                            if (cancelled) return;
                            req = CreateGetRequest(pair.Key, null);
                        }
                        // Begin followed at once by End blocks this worker thread, while req stays
                        // assigned so the Disposer's Abort can interrupt the call.
                        var result = req.BeginGetResponse(null, null);
                        using (var response = req.EndGetResponse(result))
                        using (var resStream = response.GetResponseStream())
                        using (var fileStream = File.Create(pair.Value)) {
                            int read;
                            while ((read = resStream.Read(buffer, 0, buffer.Length)) > 0) {
                                lock (locker) {
                                    if (cancelled) return;
                                }
                                fileStream.Write(buffer, 0, read);
                                totalBytes += read;
                                if (response.ContentLength > 0)
                                    prog += read / (double)response.ContentLength * (100.0 / files.Count);
                                if (progress != null) {
                                    // Copies into locals so each queued callback reports the
                                    // values of its own chunk rather than those of later chunks.
                                    int progBytes = totalBytes;
                                    double progValue = prog;
                                    Execute.OnUIThread(() => progress(progValue, progBytes));
                                }
                            }
                        }
                        done++;
                    } catch (Exception e) {
                        // Wraps any failure with the URL appended to the message. The throw leaves
                        // the worker and reaches the error callback given to ThreadHelper.Start,
                        // so later files are not attempted.
                        throw new Exception(e.Message + " (" + pair.Key + ")", e);
                    }
                }
                if (success != null)
                    Execute.OnUIThread(success);
            }, (e) => {
                // After a cancel, the exception raised by the aborted request is swallowed here,
                // so the caller receives neither error nor success.
                lock (locker) {
                    if (cancelled) return;
                }
                if (error != null)
                    Execute.OnUIThread(() => error(e));
            });
            // Disposing sets cancelled and aborts the current request under the lock; it may be
            // called before, during or after the downloads.
            return new Disposer(() => {
                lock (locker) {
                    cancelled = true;
                    if (req != null) req.Abort();
                }
            });
        }

        public static Dictionary<string, string> ParseKeyValue(string text)
        {
            // Splits on CRLF only, and only the first colon of a line separates key from value, so
            // "a:b:c" gives key "a" and value "b:c". A line with no colon throws
            // IndexOutOfRangeException, and a repeated key makes ToDictionary throw
            // ArgumentException.
            string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Select(l => l.Split(new char[]{':'}, 2)).ToDictionary(l => l[0], l => l[1]);
        }

        private static WebRequest CreateGetRequest(string uri, object parameters)
        {
            var paramStr = CreateParamsString(parameters);
            if (!string.IsNullOrWhiteSpace(paramStr))
                uri = uri + "?" + paramStr;
            var request = WebRequest.Create(uri);
            // A null Proxy sends the request directly, bypassing system proxy settings.
            request.Proxy = null;
            request.Timeout = defaultTimeout;
            return request;
        }

        private static WebRequest CreatePostRequest(string uri, object parameters)
        {
            // Starts from a request without a query so the parameters go only into the body.
            var request = CreateGetRequest(uri, null);
            string data = CreateParamsString(parameters);
            byte[] dataArray = Encoding.UTF8.GetBytes(data);
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";
            request.ContentLength = dataArray.Length;
            request.Headers[HttpRequestHeader.ContentEncoding] = "utf-8";
            // Opening the request stream starts sending, so Method, ContentLength and headers must
            // all be set before this point.
            using (Stream stream = request.GetRequestStream()) {
                stream.Write(dataArray, 0, dataArray.Length);
            }
            return request;
        }

        private static string CreateParamsString(object parameters)
        {
            if (parameters == null) return null;
            // Properties are joined in the order reflection returns them. A null property
            // contributes an empty string that is still joined, so { a = 1, b = null, c = 2 }
            // gives "a=1&&c=2".
            return string.Join("&", 
                parameters.GetType().GetProperties().Select(p => CreateParam(p, parameters))
            );
        }

        private static string CreateParam(PropertyInfo p, object obj)
        {
            var val = p.GetValue(obj, null);
            if (val != null) {
                // Each non-null element repeats the name with [], so ids = { "1", "2" } gives
                // "ids[]=1&ids[]=2"; elements of value-type arrays such as int[] are boxed.
                if (p.PropertyType.IsArray) {
                    var arr = ((System.Collections.IEnumerable)val).Cast<object>();
                    return string.Join("&", arr
                        .Where(x => x != null)
                        .Select(x => p.Name + "[]=" + Uri.EscapeDataString(x.ToString()))
                    );
                } else {
                    // The value is converted with ToString under the current culture and then
                    // percent-escaped.
                    return p.Name + "=" + Uri.EscapeDataString(val.ToString());
                }
            } else return "";
        }

        private static string GetResponse(WebRequest request)
        {
            using (var response = request.GetResponse()) {
                return ReadResponse(response);
            }
        }

        private static string ReadResponse(WebResponse response)
        {
            if (response == null) return null;
            using (var sr = new StreamReader(response.GetResponseStream())) {
                // StreamReader reads with its default UTF-8 decoding and byte-order-mark
                // detection, and surrounding whitespace is trimmed.
                return sr.ReadToEnd().Trim();
            }
        }

        private static IDisposable GetResponseAsync(WebRequest request, Action<string> success, Action<Exception> error)
        {
            // The completion callback runs off the calling thread; the response is read there, and
            // only the delivery of the string or exception moves to the dispatcher.
            request.BeginGetResponse((ar) => {
                try {
                    using (var response = request.EndGetResponse(ar)) {
                        // Without a success callback, the response is closed without being read.
                        if (success != null) {
                            var responseString = ReadResponse(response);
                            Execute.OnUIThread(() => success(responseString));
                        }
                    }
                } catch (WebException e) {
                    // RequestCanceled is the status after Abort, so a disposed request ends
                    // silently; other web failures, including HTTP error status codes, reach the
                    // error callback.
                    if (error != null && e.Status != WebExceptionStatus.RequestCanceled)
                        Execute.OnUIThread(() => error(e));
                } catch (Exception e) {
                    if (error != null)
                        Execute.OnUIThread(() => error(e));
                }
            }, null);
            // Every exception from Abort is swallowed, so disposing never throws.
            return new Disposer(() => {
                try {
                    request.Abort();
                } catch {}
            });
        }
    }
}
