/*
 * Opens URLs in the default browser through the shell. GET adds URL-encoded query arguments. POST
 * writes a temporary HTML page whose form submits the arguments as hidden fields on load, then
 * opens that page.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ZenteTia.Util
{
    /// <summary>
    /// 기본 브라우저로 페이지를 연다. POST는 값을 담은 폼을 자동 전송하는 임시 페이지로 보낸다.
    /// </summary>
    public class BrowserRequest
    {
        public static void GET(string url, Dictionary<string, string> args)
        {
            if (args != null && args.Count > 0)
            {
                // Adds & when the URL already has a query, otherwise ?. Example: url a?x=1 with
                // {b: "c d"} gives a?x=1&b=c+d.
                url += (url.Contains("?") ? "&" : "?") + string.Join("&", args.Select(a => WebUtility.UrlEncode(a.Key) + "=" + WebUtility.UrlEncode(a.Value)));
            }
            // UseShellExecute lets the shell pick the registered handler for the URL.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public static void POST(string url, Dictionary<string, string> args)
        {
            var html = new StringBuilder();
            html.Append("<html><head><meta charset=\"utf-8\"></head><body onload=\"document.forms[0].submit()\">");
            html.Append("<form method=\"post\" action=\"" + WebUtility.HtmlEncode(url) + "\">");
            // A null args dictionary gives a form with no fields.
            foreach (var a in args ?? new Dictionary<string, string>())
            {
                html.Append("<input type=\"hidden\" name=\"" + WebUtility.HtmlEncode(a.Key) + "\" value=\"" + WebUtility.HtmlEncode(a.Value) + "\">");
            }
            html.Append("</form></body></html>");

            // The same temp file name is used for every POST, and each call overwrites it.
            string file = Path.Combine(Path.GetTempPath(), "ZenteTia_post.html");
            File.WriteAllText(file, html.ToString(), new UTF8Encoding(false));
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
    }
}
