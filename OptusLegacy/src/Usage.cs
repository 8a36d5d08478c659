/*
 * Logs in to a broadband account and scrapes the usage meter page, or reads a saved copy of that
 * page in a debug no-network mode. The page text is stripped of layout whitespace, and twelve
 * values are cut out by walking pairs of start and end markers forward through the text. Nine
 * numeric values, the billing period dates and the last-update time are then parsed into
 * UsageData, with the dates converted to UTC from Australian Eastern time. Any failure is stored
 * in the result instead of being thrown, and the cancellation state is recorded just before
 * returning.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.ComponentModel.Composition;
using UsageContract;
using System.Threading;
using System.Text.RegularExpressions;
using System.Globalization;

namespace OptusLegacy
{
    public class Usage
    {
        /// <summary>
        /// The nested class is exported for composition as an IUsageRetriever. Each metadata array
        /// has one entry per entry in Languages, in the same order.
        /// </summary>
        [Export(typeof(IUsageRetriever))]
        [ExportMetadata("Name", new String[] { "Optus Broadband (Legacy)", "Optus Broadband (レガシー)" })]
        [ExportMetadata("Description", new String[] {
            "Retrieves usage from the old usage meter webpage. Includes separated download/upload data. Try the 'Optus Broadband' plugin if this fails to retrieve your data.",
            "オプタスの昔のウェブページからデータ使用量を確認します。いちいちダウンロード・アップロード使用量も確認できます。このプラグインが使えない場合、「Optus Broadband」というプラグインを使ってください。" })]
        [ExportMetadata("Author", new String[] { "Jordan Hale", null })]
        [ExportMetadata("AuthorURL", new String[] { "http://www.plugin-author.example", null })]
        [ExportMetadata("Languages", new String[] { "en-AU", "ja-JP" })]
        public class OptusLegacy : IUsageRetriever
        {
            // Saved page read in place of a network request in debug no-network mode; the
            // Windows-style separator keeps the file inside a subfolder of the temp directory.
            private string DebugTextPath = Path.Combine(Path.GetTempPath(), "Keiki Usage Meter\\legacy.html");

            private const string LoginURL = "https://idp.optusnet.com.au/idp/optus/Authn/Service/ISP";
            private const string UsageURL = "https://memberservices.optuszoo.com.au/ms/usagemeter/currentmonthbroadbandusagemeter.htm";

            // Only when both of these match, and the file at DebugTextPath exists, is the network
            // skipped.
            private const string DebugUsername = "keiki";
            private const string DebugPassword = "test";

            // Returns a result whether scraping succeeds or not: an exception inside the try is
            // stored in UpdateException, and fields set before the failure stay set.
            public UsageData RetrieveUsage(string username, string password, CancellationTokenSource cancellationToken, Boolean debugMode)
            {
                UsageData result = new UsageData();
                result.Cancelled = false;

                try
                {
                    // If the debug file is missing, the debug credentials go to the real login
                    // like any others.
                    bool debugNoNetwork = username == DebugUsername && password == DebugPassword;
                    string responseFromServer = debugNoNetwork && File.Exists(DebugTextPath) ? File.ReadAllText(DebugTextPath) : GetUsagePageTextOptusLegacy(username, password, cancellationToken);

                    // A cancellation here throws OperationCanceledException, which the catch below
                    // stores like any other failure.
                    cancellationToken.Token.ThrowIfCancellationRequested();

                    if (debugMode)
                    {
                        // The dump goes to usagepage.html, not the file DebugTextPath reads, and
                        // write errors are swallowed so a failed dump never stops parsing.
                        try
                        {
                            string basePath = Path.Combine(Path.GetTempPath(), "Keiki Usage Meter");
                            if (!Directory.Exists(basePath)) Directory.CreateDirectory(basePath);
                            File.WriteAllText(Path.Combine(basePath, "usagepage.html"), responseFromServer);
                        }
                        catch
                        {

                        }
                    }

                    // The markers below have no whitespace between tags, so newlines, carriage
                    // returns and tabs are removed, and runs of spaces between tags collapse:
                    // "</td>   <td>" becomes "</td><td>".
                    responseFromServer = responseFromServer.Replace("\n", "");
                    responseFromServer = responseFromServer.Replace("\r", "");
                    responseFromServer = responseFromServer.Replace("\t", "");
                    responseFromServer = Regex.Replace(responseFromServer, "> +<", "><");

                    // Items 0 to 2 are plan name, period and last update; items 3 to 11 are
                    // numeric. The repeated markers only work because each search starts after the
                    // previous match.
                    string[] startSearchStrings = { "Current Plan:</td><td><i>", " Period:</td>", "Last Update:</td>", "<td headers='planDataU'>", "<td headers='planDataU'>",
    "<td headers='planDataU'>", "<td align=\"center\">", "<td align=\"center\">", "<td align=\"center\">", "<td headers='yesDataU'>", "<td headers='planDataAlwd'>", "<td headers='yesdataAl'>" };
                    
                    string[] endSearchStrings = { "</i>", "</strong>", "AET/AEDT</td>", "</td>", "</td>", "</td>", "</td>", "</td>", "</td>", "</td>", "</td>", "</td>" };

                    // True marks an item that becomes "0" when missing; items 1, 2 and 10 are
                    // required and abort parsing if absent.
                    bool[] zeroIfNotFoundFlags = { true, false, false, true, true, true, true, true, true, true, false, true };

                    string[] allFound = new string[startSearchStrings.Length];

                    int previousEndIndex = 0;

                    for (int searchIndex = 0; searchIndex < startSearchStrings.Length; searchIndex++)
                    {
                        // When the start marker is missing, IndexOf gives -1, so startIndex is the
                        // marker length minus one. The checks below detect that as startIndex
                        // minus length equalling -1: a 24-character marker gives 23, and 23 - 24 =
                        // -1.
                        int startIndex = responseFromServer.IndexOf(startSearchStrings[searchIndex], previousEndIndex) + startSearchStrings[searchIndex].Length;
                        int endIndex = responseFromServer.IndexOf(endSearchStrings[searchIndex], startIndex);

                        if (!zeroIfNotFoundFlags[searchIndex] && (startIndex - startSearchStrings[searchIndex].Length == -1 || endIndex == -1))
                        {
                            throw new Exception(String.Format("Usage web page was not in the expected form. Failed to find item {0}. Raw data: {1}", searchIndex, responseFromServer));
                        }

                        if (zeroIfNotFoundFlags[searchIndex] && (startIndex - startSearchStrings[searchIndex].Length == -1 || endIndex == -1))
                        {
                            allFound[searchIndex] = "0";
                            continue;
                        }
                        else
                        {
                            allFound[searchIndex] = responseFromServer.Substring(startIndex, endIndex - startIndex);
                        }

                        // The next search starts just before this item's end. Identical start
                        // markers therefore pick up the following occurrence rather than the same
                        // one again. A missing optional item leaves it unchanged.
                        previousEndIndex = endIndex - 1;
                    }

                    // Nine values, taken from items 3 to 11, so processedData[j] holds item j + 3.
                    // Defaulted items parse as 0, and thousands separators are accepted, so
                    // "1,234.5" becomes 1234.5.
                    double[] processedData = new double[allFound.Length - 3];

                    for (int j = 0; j < processedData.Length; j++)
                    {
                        if (!double.TryParse(allFound[j + 3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out processedData[j]))
                        {
                            throw new Exception(String.Format("Usage data was not in the expected form. Item {0} failed to be parsed as an integer or double. Input was {1}. Raw data: {2}", j+3, allFound[j+3], responseFromServer));
                        }
                    }

                    // Item 1 still holds markup before the dates, so only the text after
                    // "<strong>" is kept.
                    string rawDateString = allFound[1].Trim().Substring(allFound[1].Trim().IndexOf("<strong>") + "<strong>".Length);

                    // The period must be exactly two dates separated by a single hyphen, as "dd
                    // MMM yyyy - dd MMM yyyy"; any other hyphen count raises an error.
                    string[] dateStrings = rawDateString.Split('-');
                    if (dateStrings.Length != 2)
                    {
                        throw new Exception(String.Format("Usage data was not in the expected form. Failed to parse usage period dates. Input was {0}. Raw data: {1}", rawDateString, responseFromServer));
                    }

                    string periodStartDateRaw = dateStrings[0].Trim();
                    // Dates may come with either four or two digit years, so both are supported
                    DateTime periodStartDate;
                    if (!DateTime.TryParseExact(periodStartDateRaw, "dd MMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out periodStartDate) &&
                        !DateTime.TryParseExact(periodStartDateRaw, "dd MMM yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out periodStartDate))
                    {
                        throw new Exception(String.Format("Usage data was not in the expected form. Failed to parse period start date. Input was {0}. Raw data: {1}", periodStartDateRaw, responseFromServer));
                    }

                    // The end date accepts the same two formats as the start date.
                    string periodEndDateRaw = dateStrings[1].Trim();
                    DateTime periodEndDate;
                    if (!DateTime.TryParseExact(periodEndDateRaw, "dd MMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out periodEndDate) &&
                        !DateTime.TryParseExact(periodEndDateRaw, "dd MMM yy", CultureInfo.InvariantCulture, DateTimeStyles.None, out periodEndDate))
                    {
                        throw new Exception(String.Format("Usage data was not in the expected form. Failed to parse period end date. Input was {0}. Raw data: {1}", periodEndDateRaw, responseFromServer));
                    }

                    // Item 2 keeps only the text after "<td >". The time is accepted either as a
                    // 12-hour clock with AM/PM and a two-digit year, or as a 24-hour clock with
                    // seconds and a four-digit year.
                    string currentDateRaw = allFound[2].Trim().Substring(allFound[2].Trim().IndexOf("<td >") + "<td >".Length);
                    DateTime currDate;
                    if (!DateTime.TryParseExact(currentDateRaw, "dd MMM yy hh\\:mmtt", CultureInfo.InvariantCulture, DateTimeStyles.None, out currDate) &&
                        !DateTime.TryParseExact(currentDateRaw, "dd MMM yyyy HH\\:mm\\:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out currDate))
                    {
                        throw new Exception(String.Format("Usage data was not in the expected form. Failed to parse current date and time. Input was {0}. Raw data: {1}", currentDateRaw, responseFromServer));
                    }

                    TimeZoneInfo timeZone;

                    try
                    {
                        // The lookup throws when the system has no zone with this id. The fallback
                        // to UTC then treats every parsed time as already UTC.
                        timeZone = TimeZoneInfo.FindSystemTimeZoneById("AUS Eastern Standard Time"); // Obtains Australian time zone from Windows
                    }
                    catch
                    {
                        timeZone = TimeZoneInfo.Utc;
                    }

                    // "0" is the value given to a missing plan name, so it is shown as "?".
                    result.PlanName = allFound[0] == "0" ? "?" : allFound[0];
                    result.TimeZone = timeZone;
                    // The parsed dates have no Kind, so ConvertTimeToUtc reads them as times in
                    // timeZone; SpecifyKind makes the returned Kind explicitly Utc.
                    result.PeriodStartDate = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(periodStartDate, timeZone), DateTimeKind.Utc);
                    result.PeriodEndDate = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(periodEndDate, timeZone), DateTimeKind.Utc);
                    result.CurrentDate = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(currDate, timeZone), DateTimeKind.Utc);
                    // Index mapping: download takes items 4 and 6, upload items 3 and 7, peak data
                    // items 5 and 8, off-peak data item 9, and the two totals items 10 and 11.
                    result.PeakDownload = Math.Max(processedData[1], processedData[3]); //Max needed for when user is on capped plan (e.g. 1.5 Mbps plan)
                    result.PeakUpload = Math.Max(processedData[0], processedData[4]); //Max needed for when user is on capped plan (e.g. 1.5 Mbps plan)
                    result.PeakData = Math.Max(processedData[2], processedData[5]); //Max needed for when user is on capped plan (e.g. 1.5 Mbps plan)
                    result.OffPeakData = processedData[6];
                    result.PeakDataTotal = processedData[7];
                    result.OffPeakDataTotal = processedData[8];
                }
                catch (Exception ex)
                {
                    // This also receives OperationCanceledException from the cancellation checks,
                    // so a cancelled run reports both an exception and Cancelled.
                    result.UpdateException = ex;
                }

                // Read from the token rather than from the exception type, so a cancel requested
                // after parsing finished still marks the result as cancelled.
                result.Cancelled = cancellationToken.Token.IsCancellationRequested;
                return result;
            }

            // Two requests share one cookie container: a form POST to the login address, whose
            // body is discarded, then a GET of the usage page. Network and HTTP errors propagate
            // to RetrieveUsage. Cancellation is only checked between steps, so a blocked request
            // runs until its 60-second timeout.
            private static String GetUsagePageTextOptusLegacy(String username, String password, CancellationTokenSource token)
            {
                string PostData = "spEntityID=https%3A%2F%2Fwww.optus.com.au%2Fshibboleth&j_security_check=true&spRelayState=https%3A%2F%2Fwww.optus.com.au%2Fsso%2Fshib%2Fstm-login.jsp%3FSTM_TARGET=https%3A%2F%2Fwww.optus.com.au%2Fcustomercentre%2Fmyaccount%2Fmyservices&errorReturn=http%3A%2F%2Fwww.optus.com.au%2Fcustomercentre%2Fmyaccount%3Ferror%3Dtrue%26errorReason%3D&j_username={0}&j_password={1}";
                // Credentials are percent-escaped, and null becomes empty, so the bytes are pure
                // ASCII. The template has no other braces, so String.Format only fills the two
                // placeholders.
                byte[] stringBuffer = Encoding.ASCII.GetBytes(String.Format(PostData, Uri.EscapeDataString(username ?? ""), Uri.EscapeDataString(password ?? "")));
                CookieContainer accountCookies = new CookieContainer();

                HttpWebRequest headerGrabber = (HttpWebRequest)HttpWebRequest.Create(LoginURL);
                headerGrabber.Timeout = 60000;
                headerGrabber.CookieContainer = accountCookies;
                headerGrabber.Method = "POST";
                headerGrabber.ContentType = "application/x-www-form-urlencoded";
                headerGrabber.AllowAutoRedirect = true;
                // The length must be set before GetRequestStream and match the bytes written.
                headerGrabber.ContentLength = stringBuffer.Length;
                using (Stream requestStream = headerGrabber.GetRequestStream())
                {
                    requestStream.Write(stringBuffer, 0, stringBuffer.Length);
                }

                // Only the cookies collected through the login and its followed redirects are
                // needed. Closing the response frees the connection for the next request.
                HttpWebResponse redirectResponse = (HttpWebResponse)headerGrabber.GetResponse();
                redirectResponse.Close();

                token.Token.ThrowIfCancellationRequested();

                HttpWebRequest usageRequest = (HttpWebRequest)HttpWebRequest.Create(UsageURL);
                usageRequest.CookieContainer = accountCookies;
                usageRequest.Method = "GET";
                usageRequest.Timeout = 60000;

                string pageText;
                // GetResponse throws WebException for error status codes, so a failed login or an
                // expired page surfaces here.
                using (HttpWebResponse webResponse = (HttpWebResponse)usageRequest.GetResponse())
                {
                    token.Token.ThrowIfCancellationRequested();

                    // Now read the response into a StreamReader
                    using (StreamReader sRead = new StreamReader(webResponse.GetResponseStream()))
                    {
                        pageText = sRead.ReadToEnd();
                    }  // Closed so another request can be made
                }

                token.Token.ThrowIfCancellationRequested();

                return pageText;
            }
        }
    }
}
