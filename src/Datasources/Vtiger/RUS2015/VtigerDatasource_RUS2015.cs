/*
 * Reads records from a Vtiger webservice in pages and hands them out in portions of the size the
 * caller asks for. InitializeVtiger checks the settings, fetches a challenge token, logs in with
 * the MD5 of the token plus the access key, and builds an endpoint for each supported record type
 * the server lists. For each endpoint the code expects InitializeEndpoint to reset the paging
 * state, then repeated ReadNextDataFromEndpoint calls until FinishedReadingEndpoint is true, and
 * finally FinalizeVtiger to log out. Every API reply passes through getApiResult, which unwraps
 * the success/result envelope or throws with the server's error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.Vtiger.RUS2015.API;
using BravaLor.Datasources.Vtiger.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BravaLor.Datasources.Vtiger.RUS2015
{
    /// <summary>
    /// Adapts DatasourceBase to the Vtiger webservice; a derived class supplies the settings and
    /// drives the session and endpoint calls in the order above.
    /// </summary>
    abstract class VtigerDatasourceBase:DatasourceBase
    {
        /// <summary>
        /// Largest page requested in one query; bigger portions are fetched as several pages of
        /// this size.
        /// </summary>
        const int constApiLimit = 100;
        /// <summary>
        /// Path that replaces whatever path the configured URL has, so every request goes to this
        /// script at the site root.
        /// </summary>
        const string constApiWebservicePath = "webservice.php";

        public VtigerDatasourceBase():base()
        {
            _endpoints = new List<VtigerEndpoint>();
        }

        /// <summary>
        /// Filled only by InitializeVtiger, one entry per recognized record type the server lists.
        /// </summary>
        readonly List<VtigerEndpoint> _endpoints;

        protected IEnumerable<VtigerEndpoint> Endpoints { get { return _endpoints;  } }

        /// <summary>
        /// Address built from Settings.Url and shared by every API call; null until
        /// InitializeVtiger has built it.
        /// </summary>
        Uri _webserviceUri;
        string _userName;
        /// <summary>
        /// Session from login; its sessionName goes with every later call, and FinalizeVtiger sets
        /// this to null after logging out.
        /// </summary>
        LoginResult _loginResult;
        /// <summary>
        /// Endpoint currently being read, set by InitializeEndpoint.
        /// </summary>
        VtigerEndpoint _endpoint;
        /// <summary>
        /// Rows already downloaded but not yet returned, kept between ReadNextDataFromEndpoint
        /// calls when the pages held more than the portion asked for.
        /// </summary>
        List<JToken> _unprocessedData;
        /// <summary>
        /// Set once the server has no more rows for the current endpoint, after a short page or an
        /// unexpected reply; no further queries are sent after that.
        /// </summary>
        bool _finishedDownloading = false;

        /// <summary>
        /// True only when downloading is over and the buffer has been drained, which tells the
        /// caller to stop reading.
        /// </summary>
        bool _finishedReadingEndpoint = false;
        protected bool FinishedReadingEndpoint { get { return _finishedReadingEndpoint; } }

        /// <summary>
        /// Ignores the request text and returns the names of the endpoints found at initialization,
        /// such as {"Leads","Contacts"}; the array is empty before InitializeVtiger.
        /// </summary>
        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            return Endpoints.Select(e => e.Name).ToArray();
        }

        protected void InitializeVtiger(VtigerDatasourceSettingsBase Settings)
        {
            fireLog(DatasourceLogLevel.Info,
                string.Format("Initialize Vtiger Url={0}", Settings.Url));

            
            // Only Url and UserName are serialized, so the access key stays out of the log.
            fireLog(DatasourceLogLevel.Verbose, string.Format("Vtiger Settings={0}",
                JsonConvert.SerializeObject(new { Settings.Url, Settings.UserName })));
            
            // Cleared first, so a settings check that throws leaves no address from an earlier
            // initialization behind.
            _webserviceUri = null;

            if (Settings == null)
                throw new ArgumentNullException("Settings");
            if (string.IsNullOrEmpty(Settings.Url))
                throw new ArgumentException("Invalid Vtiger URL");
            if (string.IsNullOrEmpty(Settings.UserName))
                throw new ArgumentException("Invalid UserName");
            if (string.IsNullOrEmpty(Settings.AccessKey))
                throw new ArgumentException("Invalid AccessKey: Please log in to Vtiger and visit the MyPreferences section to obtain the access key.");

            // Only the scheme, host, port and query of Settings.Url carry over; its path is
            // replaced by the webservice script.
            UriBuilder u = new UriBuilder(Settings.Url);
            u.Path = constApiWebservicePath;

            _webserviceUri = u.Uri;
            _userName = Settings.UserName;

            fireLog(DatasourceLogLevel.Debug, "Get challenge");
            // The handshake needs these two calls in this order: the challenge yields a token, and
            // login proves the access key by sending a hash of that token plus the key.
            var challengeResult = getChallenge(_webserviceUri, Settings.UserName);

            fireLog(DatasourceLogLevel.Debug, "Login with challenge result token");
            _loginResult = login(_webserviceUri,_userName, challengeResult.token, Settings.AccessKey);
            fireLog(DatasourceLogLevel.Debug, string.Format("Logged on to Vtiger with session name {0}"
                , _loginResult.sessionName));

            // Paging state is reset here too, although InitializeEndpoint resets it again before
            // each endpoint is read.
            _unprocessedData = new List<JToken>();
            _finishedReadingEndpoint = false;
            _finishedDownloading = false;

            // Asks the server which record types this user may access; only those also handled by
            // the switch below become endpoints.
            JToken typesResult = listTypes(_webserviceUri, _loginResult.sessionName);

            var types = typesResult["types"];
            // If "types" is missing or is not an array, no endpoints are added and initialization
            // still completes.
            if (types != null && types.Type == JTokenType.Array)
            {
                foreach (var t in types)
                {
                    // Entries that are not strings are skipped.
                    if (t.Type == JTokenType.String)
                    {
                        switch (t.ToString())
                        {
                            case "Leads":
                                // Each Select is a single array element holding one comma-joined
                                // field list, such as "id, salutationtype, firstname, ...".
                                _endpoints.Add(new VtigerEndpoint()
                                {
                                    Name = "Leads",
                                    ElementType = "Leads"
                                    ,
                                    Select = new string[] {
                                        "id, " +
                                        "salutationtype, " +
                                        "firstname, " +
                                        "lastname, " +
                                        "company, " +
                                        "phone, " +
                                        "mobile, " +
                                        "fax"
                                    }
                                });
                                break;
                            case "Accounts":
                                _endpoints.Add(new VtigerEndpoint()
                                {
                                    Name = "Accounts",
                                    ElementType = "Accounts"
                                    ,
                                    Select = new string[] {
                                        "id, " +
                                        "accountname, " +
                                        "phone, " +
                                        "otherphone, " +
                                        "fax"
                                        }
                                });
                                break;
                            case "Contacts":
                                _endpoints.Add(new VtigerEndpoint()
                                {
                                    Name = "Contacts",
                                    ElementType = "Contacts"
                                    ,
                                    Select = new string[] {
                                        "id, " +
                                        "salutationtype, " +
                                        "firstname, " +
                                        "lastname, " +
                                        "phone, " +
                                        "mobile, " +
                                        "homephone, " +
                                        "otherphone, " +
                                        "fax"
                                    }
                                });
                                break;
                            case "Vendors":
                                _endpoints.Add(new VtigerEndpoint()
                                {
                                    Name = "Vendors",
                                    ElementType = "Vendors"
                                    ,
                                    Select = new string[] {
                                        "id, " +
                                        "vendorname, " +
                                        "phone"
                                    }
                                });
                                break;
                            case "Users":
                                _endpoints.Add(new VtigerEndpoint()
                                {
                                    Name = "Users",
                                    ElementType = "Users"
                                    ,
                                    Select = new string[] {
                                        "id, " +
                                        "first_name, " +
                                        "last_name, " +
                                        "phone_work, " +
                                        "phone_mobile, " +
                                        "phone_fax, " +
                                        "phone_home, " +
                                        "phone_other"
                                    }
                                });
                                break;
                            // Listed types not named above get no endpoint; continue moves on to
                            // the next listed type.
                            default:
                                continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs a prior successful InitializeVtiger, since it reads the session name; if logout
        /// throws, the session field keeps its value.
        /// </summary>
        protected void FinalizeVtiger()
        {
            logout(_webserviceUri, _loginResult.sessionName);

            _loginResult = null;
        }

        /// <summary>
        /// Must run before ReadNextDataFromEndpoint for each endpoint, because reading uses this
        /// endpoint's element type and continues from the offset and buffer reset here.
        /// </summary>
        protected void InitializeEndpoint(VtigerEndpoint Endpoint)
        {
            _endpoint = Endpoint;

            fireProgressInfo(string.Format("Initialize endpoint {0}",
                _endpoint.Name));

            _unprocessedData = new List<JToken>();

            // Progress counts rows downloaded for this endpoint only; the offset is the row index
            // of the next page to request.
            _progress = 0;
            _offset = 0;

            _finishedReadingEndpoint = false;
            _finishedDownloading = false;
        }

        int _progress;
        int _offset;

        /// <summary>
        /// Returns up to Portion rows, downloading pages until the buffer holds at least Portion
        /// rows or the server runs out. With Portion 250, pages of 100 are fetched at offsets 0,
        /// 100 and 200, 250 rows are returned and 50 stay buffered; the next call fetches from
        /// offset 300, and if that page has 40 rows, downloading ends and all 90 buffered rows are
        /// returned with FinishedReadingEndpoint set.
        /// </summary>
        protected IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion)
        {
            // The page size is the portion capped at constApiLimit, so a portion of 30 is fetched
            // in pages of 30 and a portion of 250 in pages of 100.
            int limit = Portion;
            if (Portion > constApiLimit)
                limit = constApiLimit;

            while (_unprocessedData.Count < Portion && !_finishedDownloading)
            {
                List<JToken> values = new List<JToken>();

                var dataResult = getData(_webserviceUri, _loginResult.sessionName, 
                    _endpoint.ElementType, _endpoint.Select,
                    _offset, limit);

                // A null result adds no rows, so the short-page check below ends downloading.
                if (dataResult != null)
                {
                    switch (dataResult.Type)
                    {
                        case JTokenType.Array:
                            values.AddRange(dataResult);
                            // Progress counts rows received so far and is reported after every
                            // page.
                            _progress += dataResult.Count();
                            fireDatasourceEndpointProgressInfo(_progress, null);
                            break;
                        default:
                            // Any reply that is not an array stops downloading; rows already
                            // buffered are still handed out.
                            fireLog(DatasourceLogLevel.Warning, "Unexpected results from API");
                            _finishedDownloading = true;
                            break;
                    }
                }

                // A page shorter than the page size means the server has no more rows. When the
                // row count is an exact multiple of the page size, one extra query returns an
                // empty page to detect the end: 200 rows with pages of 100 need queries at offsets
                // 0, 100 and 200.
                if (values.Count() < limit)
                {
                    // No more data from Vtiger
                    _finishedDownloading = true;
                }
                else
                {
                    // The offset moves forward by one page size only after a full page.
                    _offset += limit;
                }

                _unprocessedData.AddRange(values);
            }

            int resultCount = _unprocessedData.Count;
            int requestedResultCount = Portion;

            // When the buffer holds no more than was asked for, all of it is returned, and if
            // downloading is also over the endpoint is marked fully read. So with Portion 100 and
            // exactly 100 rows, the first call returns 100 rows without the flag, and the second
            // gets an empty page and returns an empty list with the flag set.
            if (resultCount <= requestedResultCount)
            {
                requestedResultCount = resultCount;
                if (_finishedDownloading)
                    _finishedReadingEndpoint = true;
            }

            // Rows are handed out in download order and removed from the buffer, so none is
            // returned twice.
            List<JToken> returnValue = _unprocessedData.GetRange(0, requestedResultCount);
            _unprocessedData.RemoveRange(0, requestedResultCount);

            return returnValue;
        }

        #region API calls

        /// <summary>
        /// Sends a GET with operation=getchallenge and the user name; login uses the token from the
        /// reply. API or parse failures surface as AuthenticationFailedException, while network
        /// failures are logged and the WebException is rethrown.
        /// </summary>
        ChallengeResult getChallenge(Uri WebserviceUri, string UserName)
        {
            UriBuilder uri = new UriBuilder(WebserviceUri);
            uri.Path = constApiWebservicePath;

            // ParseQueryString keeps any query already on the address, and ToString URL-encodes
            // the added values.
            var query = HttpUtility.ParseQueryString(uri.Query);
            query["operation"] = "getchallenge";
            query["username"] = UserName;
            uri.Query = query.ToString();

            var webRequest = (HttpWebRequest)WebRequest.Create(uri.Uri);
            try
            {
                // Getting Response
                var httpResponse = webRequest.GetResponse();

                fireLog(DatasourceLogLevel.Verbose, "Response Uri: " + httpResponse.ResponseUri);
                // The whole body is read before parsing, so the verbose log shows the full server
                // reply.
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    fireLog(DatasourceLogLevel.Verbose, string.Format("Response message: {0}", result));

                    try
                    {
                        // ToObject maps the result's fields onto ChallengeResult; any failure
                        // there or in getApiResult is wrapped below.
                        return getApiResult(result).ToObject<ChallengeResult>();
                    }
                    catch (Exception ex)
                    {
                        throw new AuthenticationFailedException(string.Format("Challenge failed, message={0}", ex.Message), ex);
                    }
                }

            }
            catch (WebException ex)
            {
                fireLog(DatasourceLogLevel.Warning, string.Format("WebException: {0}", ex.Message));
                // A bare throw keeps the original WebException and its stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Sends the login as a form-encoded POST body rather than in the address. The access key
        /// itself is never sent, only the MD5 hex of the challenge token followed by the key.
        /// </summary>
        LoginResult login(Uri WebserviceUri, string UserName, string Token, string AccessKey)
        {
            UriBuilder uri = new UriBuilder(WebserviceUri);
            uri.Path = constApiWebservicePath;

            // Token first, key second; swapping them gives a different hash.
            string accessKey = GetMd5Hash(Token + AccessKey);

            var query = HttpUtility.ParseQueryString(uri.Query);
            query["operation"] = "login";
            query["username"] = UserName;
            query["accessKey"] = accessKey;

            var webRequest = (HttpWebRequest)WebRequest.Create(uri.Uri);

            // The string form of the query collection is already URL-encoded, which matches the
            // form content type set below.
            var data = Encoding.UTF8.GetBytes(query.ToString());
            // Prepare web request...
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            // The body must be fully written before GetResponse sends the request.
            using (var stream = webRequest.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
                stream.Close();
            }

            try
            {
                // Getting Response
                var httpResponse = webRequest.GetResponse();

                fireLog(DatasourceLogLevel.Verbose, "Response Uri: " + httpResponse.ResponseUri);
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    fireLog(DatasourceLogLevel.Verbose, string.Format("Response message: {0}", result));

                    try
                    {
                        return getApiResult(result).ToObject<LoginResult>();
                    }
                    catch (Exception ex)
                    {
                        throw new AuthenticationFailedException(string.Format("Login failed, message={0}", ex.Message), ex);
                    }
                }

            }
            catch (WebException ex)
            {
                fireLog(DatasourceLogLevel.Warning, string.Format("WebException: {0}", ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Produces the lowercase hex form of the MD5 of the UTF-8 bytes: 16 bytes become 32
        /// characters, each byte written as two digits, so "x2" writes 10 as "0a".
        /// </summary>
        private static string GetMd5Hash(string input)
        {
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// Ends the session named by SessionName; unlike the other calls, API failures here become
        /// InvalidOperationException rather than AuthenticationFailedException.
        /// </summary>
        JToken logout(Uri WebserviceUri, string SessionName)
        {
            UriBuilder uri = new UriBuilder(WebserviceUri);
            uri.Path = constApiWebservicePath;

            var query = HttpUtility.ParseQueryString(uri.Query);
            query["operation"] = "logout";
            query["sessionName"] = SessionName;
            uri.Query = query.ToString();

            var webRequest = (HttpWebRequest)WebRequest.Create(uri.Uri);
            try
            {
                // Getting Response
                var httpResponse = webRequest.GetResponse();

                fireLog(DatasourceLogLevel.Verbose, "Response Uri: " + httpResponse.ResponseUri);
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    fireLog(DatasourceLogLevel.Verbose, string.Format("Response message: {0}", result));

                    try
                    {
                        return getApiResult(result);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException(string.Format("Logout failed, message={0}", ex.Message), ex);
                    }
                }

            }
            catch (WebException ex)
            {
                fireLog(DatasourceLogLevel.Warning, string.Format("Logout raised a WebException: {0}", ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Returns the raw result token, whose "types" array InitializeVtiger reads.
        /// </summary>
        JToken listTypes(Uri WebserviceUri, string SessionName)
        {
            UriBuilder uri = new UriBuilder(WebserviceUri);
            uri.Path = constApiWebservicePath;

            var query = HttpUtility.ParseQueryString(uri.Query);
            query["operation"] = "listtypes";
            query["sessionName"] = SessionName;
            uri.Query = query.ToString();

            var webRequest = (HttpWebRequest)WebRequest.Create(uri.Uri);
            try
            {
                // Getting Response
                var httpResponse = webRequest.GetResponse();

                fireLog(DatasourceLogLevel.Verbose, "Response Uri: " + httpResponse.ResponseUri);
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    fireLog(DatasourceLogLevel.Verbose, string.Format("Response message: {0}", result));

                    try
                    {
                        return getApiResult(result);
                    }
                    catch (Exception ex)
                    {
                        throw new AuthenticationFailedException(string.Format("Login failed, message={0}", ex.Message), ex);
                    }
                }

            }
            catch (WebException ex)
            {
                fireLog(DatasourceLogLevel.Warning, string.Format("WebException: {0}", ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Fetches the server's description of one record type and maps it onto DescribeResult.
        /// </summary>
        DescribeResult describe(Uri WebserviceUri, string SessionName, string ElementType)
        {
            UriBuilder uri = new UriBuilder(WebserviceUri);
            uri.Path = constApiWebservicePath;

            var query = HttpUtility.ParseQueryString(uri.Query);
            query["operation"] = "describe";
            query["sessionName"] = SessionName;
            query["elementType"] = ElementType;
            uri.Query = query.ToString();

            var webRequest = (HttpWebRequest)WebRequest.Create(uri.Uri);
            try
            {
                // Getting Response
                var httpResponse = webRequest.GetResponse();

                fireLog(DatasourceLogLevel.Verbose, "Response Uri: " + httpResponse.ResponseUri);
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    fireLog(DatasourceLogLevel.Verbose, string.Format("Response message: {0}", result));

                    try
                    {
                        return getApiResult(result).ToObject<DescribeResult>();
                    }
                    catch (Exception ex)
                    {
                        throw new AuthenticationFailedException(string.Format("Login failed, message={0}", ex.Message), ex);
                    }
                }

            }
            catch (WebException ex)
            {
                fireLog(DatasourceLogLevel.Warning, string.Format("WebException: {0}", ex.Message));
                throw;
            }
        }
        /// <summary>
        /// Runs one paged query and returns the raw result, which ReadNextDataFromEndpoint expects
        /// to be an array of records. For ElementType "Leads", Offset 200 and Limit 100 the query
        /// text is "select * from Leads limit 200,100;".
        /// </summary>
        JToken getData(Uri WebserviceUri, string SessionName, string ElementType, string[] Select, int Offset, int Limit)
        {
            UriBuilder uri = new UriBuilder(WebserviceUri);
            uri.Path = constApiWebservicePath;

            var query = HttpUtility.ParseQueryString(uri.Query);
            query["operation"] = "query";
            query["sessionName"] = SessionName;
            query["query"] =
                string.Format("select * from {0} limit {1},{2};",
                ElementType,
                Offset, Limit);
            uri.Query = query.ToString();

            var webRequest = (HttpWebRequest)WebRequest.Create(uri.Uri);
            try
            {
                // Getting Response
                var httpResponse = webRequest.GetResponse();

                fireLog(DatasourceLogLevel.Verbose, "Response Uri: " + httpResponse.ResponseUri);
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    fireLog(DatasourceLogLevel.Verbose, string.Format("Response message: {0}", result));

                    try
                    {
                        return getApiResult(result);
                    }
                    catch (Exception ex)
                    {
                        throw new AuthenticationFailedException(string.Format("Login failed, message={0}", ex.Message), ex);
                    }
                }

            }
            catch (WebException ex)
            {
                fireLog(DatasourceLogLevel.Warning, string.Format("WebException: {0}", ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Unwraps the JSON envelope that every operation returns. Only a boolean success of true
        /// yields the "result" token; a missing result, a success that is absent, false or not a
        /// boolean, and text that is not a JSON object all throw.
        /// </summary>
        JToken getApiResult(string Response)
        {
            var responseObject = JObject.Parse(Response);

            var successElement = responseObject["success"];

            if (successElement != null &&
                successElement.Type == JTokenType.Boolean && ((bool)successElement) == true)
            {
                var returnValue = responseObject["result"];
                if (returnValue != null)
                    return returnValue;

                throw new InvalidOperationException("No result from API");
            }
            else
            {
                var errorElement = responseObject["error"];
                if (errorElement != null)
                {
                    // An error with code X and message Y becomes "API responds with code=X
                    // message=Y".
                    throw new InvalidOperationException(string.Format(
                        "API responds with code={0} message={1}", errorElement["code"].Value<string>(),
                        errorElement["message"].Value<string>()));
                }
                else
                {
                    throw new InvalidOperationException("API responds with no error specified.");
                }
            }
        }

        #endregion

    }
}
