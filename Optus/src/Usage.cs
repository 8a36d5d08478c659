/*
 * Logs in to a broadband provider's web portal, downloads the account's usage page and scrapes the
 * plan name, billing period and peak/off-peak totals and remaining amounts into a UsageData for
 * the host application, which finds the class through MEF export. RetrieveUsage drives the work
 * and calls GetUsagePageTextOptus for the two HTTP requests, unless the debug credentials select a
 * local HTML file instead. The scraping finds each value by a fixed prefix and suffix pair,
 * searching forward through the page in order. Every failure, including cancellation, is stored in
 * UsageData.UpdateException rather than thrown.
 */
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UsageContract;

namespace Optus
{
    public class Usage
    {
        /// <summary>
        /// The Export attribute lets a MEF container supply this class wherever an IUsageRetriever
        /// is imported, and each metadata array holds an English entry then a Japanese one, with
        /// null where the Japanese text is the same.
        /// </summary>
        [ExportMetadata("Description", new string[] { "Retrieves usage from the new usage meter webpage. Doesn't include separated download/upload data. Use this plugin if the 'Optus Broadband (Legacy)' plugin doesn't work.", "オプタスの新しいウェブページからデータ使用量を確認します。いちいちダウンロード・アップロード使用量が確認できません。「Optus Broadband (レガシー)」というプラグインが使えない場合、このプラグインを使ってください。" })]
        [ExportMetadata("Name", new string[] { "Optus Broadband", null })]
        [ExportMetadata("Author", new string[] { "Sam Carter", null })]
        [ExportMetadata("AuthorURL", new string[] { "http://www.plugin-author.example", null })]
        [ExportMetadata("Languages", new string[] { "en-AU", "ja-JP" })]
        [Export(typeof(IUsageRetriever))]
        public class Optus : IUsageRetriever
        {
            private const string LoginURL = "https://idp.optusnet.com.au/idp/optus/Authn/AccountOrService";
            private const string UsageURL = "https://www.optus.com.au/customercentre/myaccount/myservices";

            //Allow for some testing of the parsing logic
            private const string DebugUsername = "keiki";
            private const string DebugPassword = "test";
            // When RetrieveUsage is called with DebugUsername and DebugPassword and this file
            // exists, the page is read from it instead of the network; if the file is absent, the
            // network path is used even with those credentials.
            private string DebugTextPath = Path.Combine(Path.GetTempPath(), "Keiki Usage Meter\\current.html");

            //The contract. Downloads the page from the website and parses it.
            public UsageData RetrieveUsage(string username, string password, CancellationTokenSource cancellationToken, bool debugMode)
            {
                //We will always return something, even if it says there's an error.
                UsageData data = new UsageData();
                // Set false here and overwritten from the token just before returning, so it
                // reflects cancellation at the end of the call.
                data.Cancelled = false;

                try
                {
                    //A strange little hack to make it possible to test. If the username and password are overriden to something known, don't download the page. Read the page from a local file.
                    //The page text can be placed in this file for testing without privacy concerns.
                    bool debugModeActivated = username == DebugUsername && password == DebugPassword;
                    string usagePageText;
                    // Both conditions must hold to skip the network: debug credentials and an
                    // existing file.
                    if (!debugModeActivated || !System.IO.File.Exists(this.DebugTextPath))
                    {
                        usagePageText = GetUsagePageTextOptus(username, password, cancellationToken);
                    }
                    else
                    {
                        usagePageText = File.ReadAllText(this.DebugTextPath);
                    }

                    //A checkpoint for cancellation
                    cancellationToken.Token.ThrowIfCancellationRequested();

                    //Write out the html, maybe for debugging later
                    if (debugMode)
                    {
                        // Failure to save the debug copy is swallowed so that it cannot stop the
                        // usage from being returned.
                        try
                        {
                            string folderPath = Path.Combine(Path.GetTempPath(), "Keiki Usage Meter");
                            if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);
                            File.WriteAllText(Path.Combine(folderPath, "usagepage.html"), usagePageText);
                        }
                        catch { };
                    }

                    //Removing excess whitespace and linebreaks.
                    //Assumed that the text can have a mixture of \n and \r\n line breaks, so get rid of all
                    usagePageText = usagePageText.Replace("\n", "");
                    usagePageText = usagePageText.Replace("\r", "");
                    usagePageText = usagePageText.Replace("\t", "");
                    // After line breaks and tabs are removed, runs of spaces between tags are
                    // collapsed, e.g. "</span>   <span" becomes "</span><span", so the multi-tag
                    // prefixes below can match exactly.
                    usagePageText = Regex.Replace(usagePageText, @"> +<", "><");

                    //This is the really brittle part, the usage page doesn't like well designes, the tags are disconnected from their values
                    //So, we extract the strings prior to, and after the values of interest. This allows us to get the text values out.
                    string[] usageIntros = new string[] { 
                        @"Plan</span><span class=""sumContent""><strong>", 
                        @"<span class=""sumLabel"">Usage period</span><span class=""sumContent""><span>",
                        @"<p class=""usageItemName"">peakUsage</p><div class=""usageItemContent""><div class=""meters""><div class=""total"">",
                        @"<div class=""remaining"">",
                        @"<p class=""usageItemName"">offPeakUsage</p><div class=""usageItemContent""><div class=""meters""><div class=""total"">",
                        @"<div class=""remaining"">"};
                    // Each tail ends the value begun by the prefix at the same index; the six
                    // pairs give plan name, usage period, peak total, peak remaining, off-peak
                    // total and off-peak remaining.
                    string[] usageTails = new string[] { 
                        "</strong>", 
                        "</span>", 
                        "</div>", 
                        "</div>",
                        "</div>",
                        "</div>" };
                    // Only the two off-peak items may be missing; a missing required item aborts
                    // the parse.
                    bool[] optional = new bool[] { false, false, false, false, true, true };
                    string[] components = new string[usageIntros.Length];
                    int start = 0;
                    for (int i = 0; i < usageIntros.Length; i++)
                    {
                        // If IndexOf returns -1, substringStart becomes the prefix length minus
                        // one, which is why the checks below subtract the length again and compare
                        // with -1.
                        int substringStart = usagePageText.IndexOf(usageIntros[i], start) + usageIntros[i].Length;
                        int substringEnd = usagePageText.IndexOf(usageTails[i], substringStart);
                        if (!optional[i])
                        {
                            if ((substringStart - usageIntros[i].Length == -1) || (substringEnd == -1))
                            {
                                throw new Exception(string.Format("Usage web page was not in the expected form. Failed to find item {0}. Raw data: {1}", i, usagePageText));
                            }
                        }
                        // A missing optional item becomes "0", which later parses to zero usage,
                        // and start is left unchanged so the next search begins from the same
                        // place.
                        if (optional[i])
                        {
                            if ((substringStart - usageIntros[i].Length == -1) || (substringEnd == -1))
                            {
                                components[i] = "0";
                                continue;
                            }
                        }
                        components[i] = usagePageText.Substring(substringStart, substringEnd - substringStart);
                        // Searching continues from just before the tail, so the generic
                        // "remaining" prefix is matched after its own total rather than earlier in
                        // the page.
                        start = substringEnd - 1; //The last little bit gets carried over, because the data items are often nested and overlap.
                    }

                    //Parse the above into actual values
                    double[] usageAmounts = new double[components.Length - 2];
                    // Components 2 to 5 become usageAmounts 0 to 3: peak total, peak remaining,
                    // off-peak total, off-peak remaining; e.g. "1,000" parses to 1000 because
                    // thousands separators are allowed.
                    for (int i = 0; i < usageAmounts.Length; i++)
                    {
                        if (!double.TryParse(components[i + 2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out usageAmounts[i]))
                        {
                            throw new Exception(string.Format("Usage data was not in the expected form. Item {0} failed to be parsed as an integer or double. Input was {1}. Raw data: {2}", i + 2, components[i + 2], usagePageText));
                        }
                    }

                    //Parse the date range string into a from/to set of dates
                    string dateRange = components[1];
                    // A period such as "01 Mar 2015 to 31 Mar 2015" splits into two parts; any
                    // other count of parts is rejected.
                    string[] dateRangeComponents = dateRange.Split(new string[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                    if (dateRangeComponents.Length != 2)
                    {
                        throw new Exception(string.Format("Usage data was not in the expected form. Failed to parse usage period dates. Input was {0}. Raw data: {1}", dateRange, usagePageText));
                    }
                    string periodStartString = dateRangeComponents[0].Trim();
                    DateTime periodStartDate;
                    // The four-digit year form is tried first, then the two-digit form, so "01 Mar
                    // 15" is also accepted.
                    if ((!DateTime.TryParseExact(periodStartString, "dd MMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out periodStartDate)) &&
                        (!DateTime.TryParseExact(periodStartString, "dd MMM yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out periodStartDate)))
                    {
                        throw new Exception(string.Format("Usage data was not in the expected form. Failed to parse period start date. Input was {0}. Raw data: {1}", periodStartString, usagePageText));
                    }
                    DateTime periodEndDate;
                    string periodEndString = dateRangeComponents[1].Trim();
                    if ((!DateTime.TryParseExact(periodEndString, "dd MMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out periodEndDate)) &&
                        (!DateTime.TryParseExact(periodEndString, "dd MMM yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out periodEndDate)))
                    {
                        throw new Exception(string.Format("Usage data was not in the expected form. Failed to parse period end date. Input was {0}. Raw data: {1}", periodEndString, usagePageText));
                    }
                    TimeZoneInfo tz;
                #region Find the timezone the usage page dates are in

                    try
                    {
                        // If this zone id is not found on the system, UTC is used, and the page
                        // dates are then taken as already UTC.
                        tz = TimeZoneInfo.FindSystemTimeZoneById("AUS Eastern Standard Time");
                    }
                    catch
                    {
                        tz = TimeZoneInfo.Utc;
                    }
                #endregion

                    DateTime currentDate = DateTime.UtcNow;

                    // A plan name of exactly "0" is shown as "?".
                    data.PlanName = components[0] != "0" ? components[0] : "?";
                    data.TimeZone = tz;
                    // The parsed dates are midnight in the page's zone; e.g. 01 Mar 2015 in a
                    // UTC+11 zone becomes 28 Feb 2015 13:00 UTC.
                    data.PeriodStartDate = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(periodStartDate, tz), DateTimeKind.Utc);
                    data.PeriodEndDate = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(periodEndDate, tz), DateTimeKind.Utc);
                    data.CurrentDate = DateTime.SpecifyKind(currentDate, DateTimeKind.Utc);
                    // Used amounts are total minus remaining, rounded to whole units; e.g. total
                    // 200 and remaining 150.4 give 49.6, stored as 50.
                    data.PeakData = (int)Math.Round(usageAmounts[0] - usageAmounts[1]);
                    data.OffPeakData = (int)Math.Round(usageAmounts[2] - usageAmounts[3]);
                    data.PeakDataTotal = (int)Math.Round(usageAmounts[0]);
                    data.OffPeakDataTotal = (int)Math.Round(usageAmounts[2]);
                }
                catch (Exception exception)
                {
                    // A cancellation thrown by ThrowIfCancellationRequested also ends up here as
                    // the exception.
                    data.UpdateException = exception;
                }

                data.Cancelled = cancellationToken.Token.IsCancellationRequested;

                return data;
            }

            // Performs the login POST and then the usage GET; both share one CookieContainer, so
            // the session cookies set during login are what authorise the second request.
            private static string GetUsagePageTextOptus(string username, string password, CancellationTokenSource token)
            {
                //HTTP POST variables
                string postData = string.Format("spEntityID=https%3A%2F%2Fwww.optus.com.au%2Fshibboleth&j_security_check=true&spRelayState=https%3A%2F%2Fwww.optus.com.au%2Fsso%2Fshib%2Fstm-login.jsp%3FSTM_TARGET=https%3A%2F%2Fwww.optus.com.au%2Fcustomercentre%2Fmyaccount%2Fmyservices&errorReturn=http%3A%2F%2Fwww.optus.com.au%2Fcustomercentre%2Fmyaccount%3Ferror%3Dtrue%26errorReason%3D&j_username={0}&j_password={1}", Uri.EscapeDataString(username ?? ""), Uri.EscapeDataString(password ?? ""));
                // The body is encoded as ASCII; the credentials are percent-escaped first, and
                // null credentials are sent as empty strings.
                byte[] byteArray = Encoding.ASCII.GetBytes(postData);

                //Request page
                CookieContainer cookies = new CookieContainer();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(LoginURL);
                // Timeouts are in milliseconds, so each request waits up to 60 seconds.
                request.Timeout = 60000;
                request.CookieContainer = cookies;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // Redirects after login are followed so that cookies set along the redirect chain
                // are also collected into the container.
                request.AllowAutoRedirect = true;
                // ContentLength must equal the byte count written below or the request stream
                // rejects the write.
                request.ContentLength = byteArray.Length;

                using (Stream dataStream = request.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                }

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // Only the cookies from the login response are needed, so its body is not read and
                // the response is closed to release the connection.
                response.Close();

                //Download the usage page
                token.Token.ThrowIfCancellationRequested();
                request = (HttpWebRequest)WebRequest.Create(UsageURL);
                request.CookieContainer = cookies;
                request.Method = "GET";
                request.Timeout = 60000;

                string responseString;
                using (response = (HttpWebResponse)request.GetResponse())
                {
                    //Save the contents
                    token.Token.ThrowIfCancellationRequested();
                    // The page text is read fully before the response is disposed; cancellation is
                    // checked before and after the read but not during it.
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        responseString = reader.ReadToEnd();
                    }
                }

                token.Token.ThrowIfCancellationRequested();
                return responseString;
            }
        }
    }
}
