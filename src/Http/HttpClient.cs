/*
 * Sends form-encoded POST requests and throws when the server does not answer with status 200.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using log4net;

namespace TorviLor.Http
{
    public class HttpClient
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(HttpClient));

        public static void Post(string url, System.Collections.Generic.Dictionary<string, string> postData)
        {
            var httpWReq = (HttpWebRequest) WebRequest.Create(url);
            httpWReq.Method = "POST";
            httpWReq.KeepAlive = false;
            
            // Joins key=value pairs with '&' and URL-encodes only the values, so {"a":"x
            // y","b":"1"} gives "a=x+y&b=1"; an empty dictionary gives an empty body.
            var postDataString =
                postData.Aggregate("", (data, next) => string.Format("{0}{1}={2}&", data, next.Key, HttpUtility.UrlEncode(next.Value)))
                    .TrimEnd('&');

            // The length is counted in UTF-8 because StreamWriter writes UTF-8 by default, so the
            // declared and written byte counts agree.
            httpWReq.ContentLength = Encoding.UTF8.GetByteCount(postDataString);
            using (var dataStream = new StreamWriter(httpWReq.GetRequestStream()))
            {
                dataStream.Write(postDataString);
            }
            
            using (var httpResponse = (HttpWebResponse) httpWReq.GetResponse())
            {
                // GetResponse itself throws WebException for error statuses, so this check catches
                // the other non-200 replies, such as 204.
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    throw new System.Net.Http.HttpRequestException("Did not return OK 200", null, httpResponse.StatusCode);
                }
            }
            
        }
    }
}
