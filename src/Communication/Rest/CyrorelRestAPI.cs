/*
 * Wraps the Cyrorel REST API as static calls that each build a relative path, often with a site
 * domain and GUID query values, and pass it to CallApi. CallApi prefixes the admin domain held in
 * the shared ApplicationCredentials singleton, signs the request, retries, and deserializes the
 * JSON reply into the requested type. Token is shared state: Authenticate sets it and connects
 * SignalR, CallApi attaches it only when asked, and CheckTokenStatus re-authenticates from the
 * stored credentials when the token is missing or rejected. Several calls rewrite file URLs in the
 * results to absolute addresses on the admin domain. DownloadApi repeats the request and retry
 * logic but streams the body to a file, and every failure is logged to a local SQLite store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ellalix.Cyrorel.Tools.AWI.Communication.SignalR;
using Ellalix.Cyrorel.Tools.AWI.Core;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Entities;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using Ellalix.Cyrorel.Tools.AWI.Util;
using Newtonsoft.Json;
using Error = Ellalix.Cyrorel.Tools.AWI.Entities.Error;
using HttpStatusCode = System.Net.HttpStatusCode;
using Settings = Ellalix.Cyrorel.Tools.AWI.Properties.Settings;

namespace Ellalix.Cyrorel.Tools.AWI.Communication.Rest
{
    public class CyrorelRestAPI
    {
        /// <summary>
        /// Holds the value returned by /api/Token, and stays null until an Authenticate call
        /// succeeds. CallApi, DownloadApi and UploadJDF all send it as "token {Token}" in the
        /// Authorization header.
        /// </summary>
        public static string Token { get; private set; }
        
        public static AwiSubscribers ValidateLogin(string username, string password, string url)
        {
            // The domain is stored first because CallApi builds every URL from AdminDomain. The
            // call is unauthenticated, so no token header is sent.
            ApplicationCredentials.Instance.Credentials.AdminDomain = url;
            return CallApi<AwiSubscribers>("/api/AWI", new SubscriberCredentials()
            {
                ConsumerId = Settings.Default.ConsumerID,
                UserName = username,
                Password = password
            }, false, HttpVerb.Post);
        }

        /// <summary>
        /// Asks /api/token whether the current token is valid, without an Authorization header
        /// since CallApi's authenticate defaults to false. When there is no token, or it is
        /// reported invalid, this logs in again with the credentials saved by the last Authenticate
        /// call. CallApi also calls this on 401 or 403 responses.
        /// </summary>
        public static void CheckTokenStatus()
        {
            if (!string.IsNullOrEmpty(Token))
            {
                TokenStatus result = CallApi<TokenStatus>("/api/token/?token=" + Token);
                if (!result.Valid)
                {
                    Authenticate(ApplicationCredentials.Instance.Credentials.UserName, ApplicationCredentials.Instance.Credentials.Password, ApplicationCredentials.Instance.Credentials.SubscriberId, ApplicationCredentials.Instance.Credentials.AdminDomain);
                }
            }
            else
            {
                Authenticate(ApplicationCredentials.Instance.Credentials.UserName, ApplicationCredentials.Instance.Credentials.Password, ApplicationCredentials.Instance.Credentials.SubscriberId, ApplicationCredentials.Instance.Credentials.AdminDomain);
            }
        }

        public static string GetFileHashData(string fileURL)
        {
            var hashInfo = new FileHashInfo()
            {
                Url = fileURL
            };
            FileHash result = CallApi<FileHash>("/api/V2/Orders/File/Hash", hashInfo, true, HttpVerb.Post);
            if (result == null)
            {
                // A null API result becomes an empty string, so callers never receive null here.
                return "";
            } else
            {
                return result.Hash;
            }
        }

        /// <summary>
        /// All five credential fields are written into the singleton before the call for two
        /// reasons: the whole Credentials object is the POST payload, and CheckTokenStatus later
        /// reuses these values to log in again.
        /// </summary>
        public static string Authenticate(string username, string password, Guid subscriber, string domain)
        {
            ApplicationCredentials.Instance.Credentials.ConsumerId = Settings.Default.ConsumerID;
            ApplicationCredentials.Instance.Credentials.UserName = username;
            ApplicationCredentials.Instance.Credentials.Password = password;
            ApplicationCredentials.Instance.Credentials.SubscriberId = subscriber;
            ApplicationCredentials.Instance.Credentials.AdminDomain = domain;

            AuthenticationResult result = CallApi<AuthenticationResult>("/api/Token", ApplicationCredentials.Instance.Credentials, false, HttpVerb.Post);
            // An empty Message means success. Data becomes the shared Token, and the SignalR
            // client connects with it. The message is returned either way, so callers can treat
            // any non-empty result as a failed login.
            if (string.IsNullOrEmpty(result.Message))
            {
                Token = result.Data;
                CyrorelSignalRClient.Connect(Token);
            }

            return result.Message;
        }

        public static ProductData GetProduct(string domain, Guid productId)
        {
            return CallApi<ProductData>($"/api/site/{domain}/Products/{productId.ToString()}", null, true);
        }

        public static CyrorelXml GetLegacyControl(Guid orderId, Guid orderItemId)
        {
            // A null response is returned unchanged. Otherwise, URLs in each order item are made
            // absolute against AdminDomain.
            CyrorelXml response = CallApi<CyrorelXml>($"/api/AWI/Legacy?orderid={orderId.ToString()}&orderitemid={orderItemId.ToString()}", null, true);
            if (response != null)
            {
                foreach (CyrorelOrderItem item in response.OrderItems)
                {
                    if (item.ProductImageURLs != null)
                    {
                        if (!item.ProductImageURLs.Any(url => url.StartsWith("https://s3")))
                        {
                            item.ProductImageURLs = item.ProductImageURLs.Select(a => ApplicationCredentials.Instance.Credentials.AdminDomain + a).ToArray();
                        }
                    }

                    if (item.OrderItemFiles != null)
                    {
                        foreach (CyrorelOrderFileItems file in item.OrderItemFiles)
                        {
                            if (!file.DownloadURL.StartsWith("https://s3"))
                            {
                                file.DownloadURL = ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(file.DownloadURL).PathAndQuery;
                            }
                        }
                    }
                }
            }
            return response;
        }

        public static Address GetDefaultAddressShipping(Guid userID, string domain)
        {
            var result = CallApi<Address[]>($"/api/site/{domain}/UserDefaultAddress/?userid={userID.ToString()}&AddressOption=DefaultShipping", null, true);

            // Only the first address returned is used; with none on file there is no address.
            return result?.FirstOrDefault();
        }

        public static Address GetDefaultAddressBilling(Guid userID, string domain)
        {
            var result = CallApi<Address[]>($"/api/site/{domain}/UserDefaultAddress/?userid={userID.ToString()}&AddressOption=DefaultBilling", null, true);

            return result?.FirstOrDefault();
        }

        public static Subscriber GetSubscriberInfo(Guid subscriberID)
        {
            // The subscriber endpoint takes no id. subscriberID is used only for the brand lookup.
            var result = CallApi<Subscriber>("/api/Subscribers/", null, true);

            if(result!=null) result.Brand = GetBrandInfo(subscriberID);

            // The permissions request is sent even when no subscriber came back, but its result is
            // attached only to a non-null subscriber.
            var perms = CallApi<ModulePermission>("/api/AWI/Permissions", null, true);
            if(result!=null) result.Permissions = perms;

            return result;
        }

        public static UserInfo GetUserInfo(Guid userID, string domain)
        {
            return CallApi<UserInfo>($"/api/site/{domain}/users/{userID.ToString()}", null, true);
        }

        public static PagedResult<OrderInfo> GetOrderData(DateTime endDate, int pageNumber, int pageSize)
        {
            // Passes no order number, so the filter matches all orders. The start date is filled
            // in by the overload that follows.
            return GetOrderData(endDate, pageNumber, pageSize, null);
        }

        public static void ChangeStatus(Guid orderItemId, Guid stageId, string domain)
        {
            // Sends a PUT whose JSON body is the string "AWI2" and ignores the reply. The target
            // stage is given only in the query string.
            CallApi<object>($"/api/site/{domain}/orders/?orderItemId={orderItemId.ToString()}&workflowStageId={stageId.ToString()}&Notes=AWI2", "AWI2", true, HttpVerb.Put);
        }

        /// <summary>
        /// Main order query: posts a date-range filter and then normalises every file URL in the
        /// returned page so each is absolute.
        /// </summary>
        public static PagedResult<OrderInfo> GetOrderData(DateTime startDate, DateTime endDate, int pageNumber, int pageSize, int? orderNumber)
        {
            var filter = new FilterOrderItem()
            {
                StartDate = startDate,
                EndDate = endDate
            };
            if (orderNumber.HasValue)
            {
                // A given order number becomes a single equality filter on PrinterOrderId. Without
                // one, an empty array is sent rather than null.
                filter.Filters = new[]
                {
                    new FilterExpression()
                    {
                        Column = "PrinterOrderId",
                        Value = orderNumber,
                        Operator = "isequalto",
                        ColumnType = typeof(int)
                    }
                };
            }
            else
            {
                filter.Filters = new FilterExpression[0];
            }

            PagedResult<OrderInfo> result = CallApi<PagedResult<OrderInfo>>($"/api/AWI/Orders/?pageNumber={pageNumber}&pageSize={pageSize}", filter, true, HttpVerb.Post);
            foreach (OrderInfo orderInfo in result.Items)
            {
                foreach (OrderInfoItem orderfileInfo in orderInfo.OrderItems)
                {
                    // Assets is rebuilt from two sources. Local assets have their path and query
                    // re-rooted on AdminDomain, and external assets are kept as they are, with the
                    // local ones listed first.
                    List<string> assetsInUpload = new List<string>();
                    if (orderfileInfo.Files.AssetsLocal != null)
                    {
                        assetsInUpload.AddRange(orderfileInfo.Files.AssetsLocal.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray());
                    }
                    if (orderfileInfo.Files.AssetsExternal != null)
                    {
                        assetsInUpload.AddRange(orderfileInfo.Files.AssetsExternal);
                    }

                    orderfileInfo.Files.Assets = assetsInUpload.ToArray();
                    // If any URL rewrite below throws, for example through new Uri on a relative
                    // string, the catch only calls CleanURL again. Fields already reassigned
                    // before the throw keep their new values.
                    try
                    {
                        orderfileInfo.Files.CleanURL();
                        // When there are no uploads, the Other files stand in for them. Previews
                        // are then merged in with Union, which also drops exact duplicates.
                        if (orderfileInfo.Files.Uploads.Count() == 0)
                        {
                            orderfileInfo.Files.Uploads = orderfileInfo.Files.Other;
                        }

                        if (orderfileInfo.Files.UploadPreviews.Count() != 0)
                        {
                            orderfileInfo.Files.Uploads = orderfileInfo.Files.Uploads.Union(orderfileInfo.Files.UploadPreviews).ToArray();
                        }

                        // Rebasing onto AdminDomain happens only when no URL in AllFiles is an S3
                        // address. In that case, each file list keeps just its path and query on
                        // the admin domain.
                        if (!orderfileInfo.Files.AllFiles.Any(url => url.StartsWith("https://s3")))
                        {
                            orderfileInfo.Files.ProductionFiles = orderfileInfo.Files.ProductionFiles.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray();
                            orderfileInfo.Files.ProductionPreviews = orderfileInfo.Files.ProductionPreviews.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray();
                            orderfileInfo.Files.ProductionProofs = orderfileInfo.Files.ProductionProofs.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray();
                            orderfileInfo.Files.Uploads = orderfileInfo.Files.Uploads.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray();
                            orderfileInfo.Files.UploadPreviews = orderfileInfo.Files.UploadPreviews.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray();
                            // Uploads already holds the previews merged above, so after rebasing,
                            // the Union with the rebased previews removes entries that became
                            // identical.
                            if (orderfileInfo.Files.Uploads.Count() == 0)
                            {
                                orderfileInfo.Files.Uploads = orderfileInfo.Files.Other.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray();
                            }
                            if (orderfileInfo.Files.UploadPreviews.Count() != 0)
                            {
                                orderfileInfo.Files.Uploads = orderfileInfo.Files.Uploads.Union(orderfileInfo.Files.UploadPreviews).ToArray();
                            }

                            // Entries already starting with "http" are skipped. The rest get
                            // AdminDomain plus a slash when one is missing. For example,
                            // "files/a.png" becomes AdminDomain + "/files/a.png", while
                            // "/files/a.png" gets no extra slash. The same rule is applied to
                            // external and local assets below.
                            for (int i = 0; i < orderfileInfo.Files.Assets.Length; i++)
                            {
                                if (orderfileInfo.Files.Assets[i].StartsWith("http"))
                                {
                                    continue;
                                }
                                orderfileInfo.Files.Assets[i] = ApplicationCredentials.Instance.Credentials.AdminDomain + (orderfileInfo.Files.Assets[i].StartsWith("/") ? "" : "/") + orderfileInfo.Files.Assets[i];
                            }

                            for (int i = 0; i < orderfileInfo.Files.AssetsExternal.Length; i++)
                            {
                                if (orderfileInfo.Files.AssetsExternal[i].StartsWith("http"))
                                {
                                    continue;
                                }
                                orderfileInfo.Files.AssetsExternal[i] = ApplicationCredentials.Instance.Credentials.AdminDomain + (orderfileInfo.Files.AssetsExternal[i].StartsWith("/") ? "" : "/") + orderfileInfo.Files.AssetsExternal[i];
                            }

                            for (int i = 0; i < orderfileInfo.Files.AssetsLocal.Length; i++)
                            {
                                if (orderfileInfo.Files.AssetsLocal[i].StartsWith("http"))
                                {
                                    continue;
                                }
                                orderfileInfo.Files.AssetsLocal[i] = ApplicationCredentials.Instance.Credentials.AdminDomain + (orderfileInfo.Files.AssetsLocal[i].StartsWith("/") ? "" : "/") + orderfileInfo.Files.AssetsLocal[i];
                            }
                        }
                    }
                    catch (Exception) { orderfileInfo.Files.CleanURL(); }
                }
            }
            // The page count is computed locally as ceiling(TotalItems / PageSize), with a
            // PageSize of 0 treated as 1. For example, 45 items at 20 per page gives 2.25, which
            // rounds up to 3. The decimal cast keeps the division from truncating.
            result.TotalPages = (int)Math.Ceiling((decimal)result.TotalItems / (result.PageSize == 0 ? 1 : result.PageSize));
            return result;
        }

        public static PagedResult<OrderInfo> GetOrderData(DateTime endDate, int pageNumber, int pageSize, int? orderNumber)
        {
            // The start of the window is now in UTC minus NumberOfDaysToQuery days from settings.
            // For example, a setting of 30 queries the last 30 days up to endDate.
            return GetOrderData(DateTime.UtcNow.AddDays(-Settings.Default.NumberOfDaysToQuery), endDate, pageNumber, pageSize, orderNumber);
        }

        public static ItemFiles GetItemFiles(Guid itemId, Guid orderId, string domain)
        {
            ItemFiles result = CallApi<ItemFiles>($"/api/site/{domain}/Orders/?orderId={orderId.ToString()}&orderItemId={itemId.ToString()}", null, true);
            // Unlike the order query, every list here is rebased onto AdminDomain without checking
            // for S3 addresses, and each entry must parse as an absolute Uri.
            result.Assets = result.Assets.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray();
            result.ProductionFiles = result.ProductionFiles.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray();
            result.ProductionPreviews = result.ProductionPreviews.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray();
            result.ProductionProofs = result.ProductionProofs.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray();
            result.Uploads = result.Uploads.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray();
            // Other replaces Uploads only when no uploads were returned.
            if (result.Uploads.Count() == 0)
            {
                result.Uploads = result.Other.Select(x => ApplicationCredentials.Instance.Credentials.AdminDomain + new Uri(x).PathAndQuery).ToArray();
            }
            return result;
        }

        public static Site GetSiteInfo(Guid siteId)
        {
            return CallApi<Site>($"/api/siteinfo/{siteId.ToString()}", null, true);
        }

        public static Brand GetBrandInfo(Guid subscriberId)
        {
            return CallApi<Brand>($"/api/AWI?subscriberId={subscriberId.ToString()}", null, true);
        }

        public static WorkflowStage[] GetCustomWorkflowStages(Guid subscriberId)
        {
            return CallApi<WorkflowStage[]>($"/api/AWI/{subscriberId.ToString()}/CustomWorkflowStages", null, true);
        }

        public static WorkflowStage GetWorkflowStage(Guid orderItemId, Guid meaningID)
        {
            return CallApi<WorkflowStage>($"/api/AWI/WorkflowStage?orderItemId={orderItemId.ToString()}&meaningID={meaningID.ToString()}", null, true);
        }

        public static void GetReportItem(Guid itemId, ReportTypeExport reportType, string fileName)
        {
            // The report is saved to fileName by DownloadApi rather than returned. The report type
            // is sent by its enum name.
            DownloadApi($"/api/Reports/?itemId={itemId.ToString()}&reportType={reportType.ToString()}", fileName);
        }

        public static void GetReportOrder(int orderNumber, ReportTypeExport reportType, string fileName)
        {
            DownloadApi($"/api/Reports/?orderNumber={orderNumber.ToString()}&reportType={reportType.ToString()}", fileName);
        }
        /// <summary>
        /// Sends one JSON request with up to four attempts. The full URL is AdminDomain plus path,
        /// and the token header is added only when authenticate is true and a token exists. Each
        /// failure is logged, followed by a 7 second wait. A failure on the fourth attempt is
        /// rethrown to the caller. A successful reply is deserialized into T.
        /// </summary>
        private static T CallApi<T>(string path, object payload = null, bool authenticate = false, HttpVerb verb = HttpVerb.Get)
        {
            T result = default(T);

            for (int i = 0; i < 4; i++)
            {
                try
                {
                    HttpWebRequest request = WebRequest.CreateHttp($"{ApplicationCredentials.Instance.Credentials.AdminDomain}{path}");
                    // All API calls share the "APIGROUP" connection group, and DownloadApi uses
                    // the same name.
                    request.ConnectionGroupName = "APIGROUP";
                    // This sets TLS 1.2 for the whole process on every attempt, not just for this
                    // request.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    request.Method = verb.ToString().ToUpper();
                    request.ContentType = "application/json";
                    // Timeout is in milliseconds: 180000 is three minutes per attempt.
                    request.Timeout = 180000;
                    // AWISignature is the lowercase hex SHA-256 of "AWI" + version + " " + OS +
                    // ConsumerId + "AWI". It is sent next to an Application header that carries
                    // the same version and the URL-encoded OS.
                    String signature = SHA256("AWI" + ApplicationContext.GetAppVersion() + " " + ApplicationContext.GetOS() + ApplicationCredentials.Instance.Credentials.ConsumerId + "AWI");
                    String encodedOS = WebUtility.UrlEncode(ApplicationContext.GetOS());
                    request.Headers.Add("Application", $"AWI {ApplicationContext.GetAppVersion()} ({encodedOS})");
                    request.Headers.Add("AWISignature", signature);
                    string resultJson = null;
                    // Headers must all be set before the request stream is opened.
                    if (!string.IsNullOrEmpty(Token) && authenticate)
                    {
                        request.Headers.Add("Authorization", $"token {Token}");
                    }
                    if (payload != null)
                    {
                        using (StreamWriter stream = new StreamWriter(request.GetRequestStream()))
                        {
                            stream.Write(JsonConvert.SerializeObject(payload));
                        }
                    }

                    HttpWebResponse response = null;
                    var message = "";
                    // For HTTP error statuses, the WebException still carries the response, so it
                    // is logged and then handled by the same status switch as a normal reply.
                    // ProtocolError and ServerProtocolViolation swap the message for a user-facing
                    // text that includes the external IP. That text only reaches the caller on a
                    // 429 or when no response came back.
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException ex)
                    {
                        message = $"{ex.Message} ({ex.Status})";
                        response = (HttpWebResponse)ex.Response;
                        var error = new Error(ex, message) {Date = DateTime.UtcNow};
                        SQLiteUtils.GetInstance().Insert(error);
                    
                        if (ex.Status == WebExceptionStatus.ProtocolError || ex.Status == WebExceptionStatus.ServerProtocolViolation)
                        {
                            message = $"[{ex.Status}] The application access to Cyrorel API was blocked. Please try again in a few minutes, but if the error persists please contact the support team and provide your external IP. ({GetExternalIP()})";
                        }
                    }

                    using (response)
                    {
                        if (response != null)
                        {
                            // Only 200, 201, 202 and 204 read the body. Each other status throws,
                            // so the outer catch logs it and retries after 7 seconds. 401 and 403
                            // first refresh the token and wait 15 seconds, so the retry carries
                            // the new token. 503 also waits 15 seconds first.
                            switch (response.StatusCode)
                            {
                                case HttpStatusCode.OK:
                                case HttpStatusCode.Created:
                                case HttpStatusCode.Accepted:
                                case HttpStatusCode.NoContent:
                                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                                    {
                                        resultJson = streamReader.ReadToEnd();
                                    }
                                    break;
                                case HttpStatusCode.Unauthorized:
                                case HttpStatusCode.Forbidden:
                                    CheckTokenStatus();
                                    Thread.Sleep(15000);
                                    throw new Exception($"{response.StatusDescription} {((int)response.StatusCode)}");
                                case HttpStatusCode.ServiceUnavailable:
                                    Thread.Sleep(15000);
                                    throw new Exception($"{response.StatusDescription} {((int)response.StatusCode)}");
                                default:
                                    if ((int)response.StatusCode == 429)
                                    {
                                        throw new Exception(message);
                                    }
                                    else
                                    {
                                        throw new Exception($"{response.StatusDescription} {((int)response.StatusCode)}");
                                    }
                            }
                            // Setting i to 3 ends the loop after this success. It also means a
                            // failure in the deserialization below reaches the catch with i + 1 =
                            // 4, so it is rethrown at once instead of retried.
                            i=3;
                            response.Close();
                            result = JsonConvert.DeserializeObject<T>(resultJson);
                        }
                        else
                        {
                            throw new Exception($"Unable to check the HTTP Response. " + message);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Exception exceptionWithUrl = new System.Exception($"Url: {Settings.Default.AdminDomain}{path} {ex.Message}" , ex);
                    // The payload is logged only for authenticated calls. The unauthenticated
                    // ValidateLogin and Authenticate requests, whose payloads carry the password,
                    // are logged without it.
                    string payLoadString = payload != null && authenticate ? JsonConvert.SerializeObject(payload) : "";
                    var error = new Error(exceptionWithUrl, payLoadString) {Date = DateTime.UtcNow};
                    SQLiteUtils.GetInstance().Insert(error);
                    if (i + 1 >= 4)
                    {
                        // This rethrows the caught exception itself. The URL-prefixed wrapper is
                        // only written to the log.
                        throw;
                    }
                    Thread.Sleep(7000);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the digest as 64 lowercase hex characters, two per byte. The text is encoded as
        /// ASCII, so any non-ASCII character is hashed as '?'.
        /// </summary>
        private static string SHA256(string text)
        {
            SHA256Managed sha256 = new SHA256Managed();
            String hash = String.Empty;
            byte[] hashBytes = sha256.ComputeHash(Encoding.ASCII.GetBytes(text), 0, Encoding.ASCII.GetByteCount(text));
            foreach (byte hashByte in hashBytes)
            {
                hash += hashByte.ToString("x2");
            }

            return hash;
        }

        public static string GetExternalIP()
        {
            try
            {
                // Fetches this machine's public IP as plain text from a public lookup service and
                // trims the trailing newline. Any failure returns an empty string, so the error
                // messages that embed it still build.
                return (new WebClient()).DownloadString("http://icanhazip.com").Trim();
            } catch {
                return "";
            }
            
        }

        /// <summary>
        /// Reads the whole file into memory and posts it as the multipart field "file", under the
        /// file's own name, to the JDF endpoint for the order item. The token header is added even
        /// when Token is null. The call blocks on .Result, has no retry, and returns the response
        /// body text whatever the status code.
        /// </summary>
        public static string UploadJDF(string fileLocation, Guid orderItemID)
        {
            using(HttpClient httpClient = new HttpClient())
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                byte[] fileContent = File.ReadAllBytes(fileLocation);
                var info = new FileInfo(fileLocation);
                form.Add(new ByteArrayContent(fileContent, 0, fileContent.Length), "file", info.Name);

                httpClient.DefaultRequestHeaders.Add("Authorization", $"token {Token}");
                HttpResponseMessage response = httpClient.PostAsync(ApplicationCredentials.Instance.Credentials.AdminDomain + $"/api/AWI/JDF/{orderItemID}", form).Result;
                return response.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>
        /// Downloads a binary reply to filePath with up to three attempts and 11 seconds between
        /// them. The token is sent whenever one exists, and status handling matches CallApi.
        /// </summary>
        private static void DownloadApi(string path, string filePath)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create($"{ApplicationCredentials.Instance.Credentials.AdminDomain}{path}");
                    request.ConnectionGroupName = "APIGROUP";
                    request.KeepAlive = true;
                    request.Timeout = 180000;
                    request.Method = "GET";
                    request.ContentType = "application/octet-stream";

                    if (!string.IsNullOrEmpty(Token))
                    {
                        request.Headers.Add("Authorization", $"token {Token}");
                    }

                    HttpWebResponse response = null;
                    var message = "";
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException ex)
                    {
                        message = $"{ex.Message} ({ex.Status})";
                        response = (HttpWebResponse)ex.Response;
                        var error = new Error(ex, message) {Date = DateTime.UtcNow};
                        SQLiteUtils.GetInstance().Insert(error);
                        if (ex.Status == WebExceptionStatus.ProtocolError || ex.Status == WebExceptionStatus.ServerProtocolViolation)
                        {
                            message = $"[{ex.Status}] The application access to Cyrorel API was blocked. Please try again in a few minutes, but if the error persists please contact the support team and provide your external IP. ({GetExternalIP()})";
                        }
                    }
                    using (response)
                    {
                        if (response != null)
                        {
                            switch (response.StatusCode)
                            {
                                case HttpStatusCode.OK:
                                case HttpStatusCode.Created:
                                case HttpStatusCode.Accepted:
                                case HttpStatusCode.NoContent:
                                    // File.Create overwrites any existing file. The body is copied
                                    // only for success statuses, so a failed attempt leaves no
                                    // file behind.
                                    using (Stream fileStream = File.Create(filePath))
                                    using (Stream responseStream = response.GetResponseStream())
                                        responseStream.CopyTo(fileStream);
                                    break;
                                case HttpStatusCode.Unauthorized:
                                case HttpStatusCode.Forbidden:
                                    CheckTokenStatus();
                                    Thread.Sleep(15000);
                                    throw new Exception($"{response.StatusDescription} {((int)response.StatusCode)}");
                                case HttpStatusCode.ServiceUnavailable:
                                    Thread.Sleep(15000);
                                    throw new Exception($"{response.StatusDescription} {((int)response.StatusCode)}");
                                default:
                                    if ((int)response.StatusCode == 429)
                                    {
                                        throw new Exception(message);
                                    }
                                    else
                                    {
                                        throw new Exception($"{response.StatusDescription} {((int)response.StatusCode)}");
                                    }
                            }
                            // Ends the loop after a successful download, as in CallApi.
                            i=3;
                            response.Close();
                        } 
                        else
                        {
                            throw new Exception($"Unable to check the HTTP Response. " + message);
                        }
                    }
                }
                catch (WebException ex)
                {
                    // WebExceptions from GetResponse are handled inside the loop, so this branch
                    // catches those thrown elsewhere in the attempt. Its log entry has no date,
                    // unlike the general branch below. Both branches rethrow on the third failure.
                    Exception exceptionWithUrl = new Exception($"Url: {Settings.Default.AdminDomain}{path} {ex.Message}" ,ex);
                    var error = new Error(exceptionWithUrl);
                    SQLiteUtils.GetInstance().Insert(error);
                    if (i + 1 >= 3)
                    {
                        throw;
                    }
                    Thread.Sleep(11000);
                }
                catch (Exception ex)
                {
                    // Any other failure, including those thrown by the status switch, is logged as
                    // "Failed to get Report" with a UTC timestamp before the retry.
                    var error = new Error(new System.Exception($"Url: {Settings.Default.AdminDomain}{path} {ex.Message}" ,ex), "Failed to get Report") {Date = DateTime.UtcNow};
                    SQLiteUtils.GetInstance().Insert(error);
                    if (i + 1 >= 3)
                    {
                        throw;
                    }
                    Thread.Sleep(11000);
                }
            }
        }
    }
}
