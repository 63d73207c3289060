/*
 * Talks to the back-office server over HTTP to get OLAP sales reports, the product list and
 * cooking place types. Each public method first reloads connection settings from TRNData.json in
 * the plugin data storage folder into the static _trnData. It then gets a session key from GetKey,
 * which authenticates with the login and a SHA-1 hash of the password. The key is sent as the key
 * query parameter of the data request, and the session is closed with a logout call after success
 * and after the failures each method catches. GetKey and Logout read _trnData, so the settings
 * must be loaded before either runs.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using LormeDor.Plugins.Front.JoinLeader.DTOs;
using Resto.Front.Api;
using System.Security.Cryptography;
using LormeDor.Plugins.Front.JoinLeader.WPFs.RefreshTRNData.DTOs;

namespace LormeDor.Plugins.Front.JoinLeader
{
    public static class ApiServer
    {
        #region TRN SETTINGS

        /// <summary>
        /// Settings read from TRNData.json, holding URL, login and password. Every method shares
        /// this field, and each public call replaces it, so it always holds the values from the
        /// latest read.
        /// </summary>
        private static OLAPDataDTO _trnData { get; set; }

        #endregion

        #region Api data about OLAP и products structure

        /// <summary>
        /// Selects which group-by and aggregate lists GetReport sends. Any other value, such as a
        /// cast 0, leaves both lists empty.
        /// </summary>
        public enum TypeRequest
        {
            Preview = 1,
            FullData = 2,
        }

        /// <summary>
        /// Row fields for FullData. The server returns one row per distinct combination of these
        /// values, so each dish line of an order comes back as its own row, with the customer,
        /// payment, cashier and discount fields repeated on each row.
        /// </summary>
        private static readonly List<string> _secondRequestItemsGroupBy = new List<string>
        {
            "DishName",
            "DishAmountInt",
            "Delivery.CustomerPhone",
            "Delivery.CustomerName",
            "DishType",
            "UniqOrderId.Id",
            "DishId",
            "SoldWithDish",
            "PrechequeTime",
            "OrderType",
            "Delivery.Address",
            "OrderNum",
            "PayTypes.GUID",
            "CashRegisterName",
            "Cashier",
            "OrderDiscount.Type.IDs",
        };

        /// <summary>
        /// Sums computed for each FullData row: the discounted dish sum, VAT and discount.
        /// </summary>
        private static readonly List<string> _secondRequestItemsAggregateBy = new List<string>
        {
            "DishDiscountSumInt",
            "VAT.Sum",
            "DiscountSum",
        };
        
        /// <summary>
        /// Preview groups only by order-level fields, so each order id comes back as a single row
        /// carrying its summed DishDiscountSumInt.
        /// </summary>
        private static readonly List<string> _firstRequestItemsGroupBy = new List<string>
        {
            "PrechequeTime",
            "Delivery.IsDelivery",
            "OrderNum",
            "UniqOrderId.Id",
            "Delivery.CustomerPhone"
        };
        private static readonly List<string> _firstRequestItemsAggregateBy = new List<string>
        {
            "DishDiscountSumInt",
        };
        #endregion

        /// <summary>
        /// API request for getting information from TRN server
        /// </summary>
        /// <returns>Returns deserialized response of request</returns>
        public static T GetReport<T>(string dateFrom, string dateTo, TypeRequest type)
        {
            // Settings are reloaded on every call, so edits to TRNData.json take effect on the
            // next request. A missing or unreadable file throws here, outside the try and before
            // any login.
            using (var openStream = File.OpenRead(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "TRNData.json")))
            {
                // The buffer is sized to the file length and filled by a single Read call. The
                // bytes are then decoded with the system default encoding before JSON parsing.
                byte[] b = new byte[openStream.Length];
                openStream.Read(b, 0, b.Length);
                _trnData = JsonConvert.DeserializeObject<OLAPDataDTO>(Encoding.Default.GetString(b));
            }
            // GetKey runs after _trnData is set and outside the try. On failure it returns null,
            // and that value is then used as the key below.
            var trnToken = GetKey();

            try
            {
                // Both lists start empty, so a TypeRequest other than Preview or FullData sends a
                // report with no grouping or aggregate fields.
                List<string> groupByFields = new List<string>();
                List<string> aggregateByFields = new List<string>();
                if (type == TypeRequest.Preview)
                {
                    // The static lists themselves are assigned, not copies, so any change made
                    // through the request would also alter later requests.
                    groupByFields = _firstRequestItemsGroupBy;
                    aggregateByFields = _firstRequestItemsAggregateBy;
                }
                else if (type == TypeRequest.FullData)
                {
                    groupByFields = _secondRequestItemsGroupBy;
                    aggregateByFields = _secondRequestItemsAggregateBy;
                }


                // Request body: a SALES report with rows grouped by the chosen fields, no column
                // grouping, and an inclusive custom range on the open date. dateFrom and dateTo
                // are passed through unchanged, so their format is up to the caller.
                var dictionaryRequest = new OLAPRequest
                {
                    ReportType = "SALES",
                    GroupByRowFields = groupByFields,
                    GroupByColFields = new List<object>(),
                    AggregateFields = aggregateByFields,
                    Filters = new Filters
                    {
                        OpenDateTyped = new OpendateTyped
                        {
                            FilterType = "DateRange",
                            PeriodType = "CUSTOM",
                            From = dateFrom,
                            To = dateTo,
                            IncludeLow = true,
                            IncludeHigh = true
                        },
                    },
                };
                // The session key travels as a query parameter, so every call that uses it has to
                // come before the logout below.
                var request = (HttpWebRequest)WebRequest.Create($"{_trnData.URL}/resto/api/v2/reports/olap?key={trnToken}");
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 60000;

                var requestInJson = JsonConvert.SerializeObject(dictionaryRequest);
                var byteArray = Encoding.ASCII.GetBytes(requestInJson);
                // The logged body holds the fields and dates but not the key, which appears only
                // in the URL.
                PluginContext.Log.Info(requestInJson);

                // The body has to be written and its stream closed before GetResponse sends the
                // request.
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(byteArray, 0, byteArray.Length);

                }
                PluginContext.Log.Info("request.GetResponse();");
                using var response = request.GetResponse();
                var responseInString = new StreamReader(response.GetResponseStream()).ReadToEnd();


                // Session is released right after the report is read, because the server allows
                // only a few sessions at a time; the 1 s timeout keeps a slow logout from stalling
                // the report, and a failed logout does not discard the report already read.
                var logoutRequest = (HttpWebRequest)WebRequest.Create($"{_trnData.URL}/resto/api/logout?key={trnToken}");
                logoutRequest.Timeout = 1000;
                try
                {
                    logoutRequest.GetResponse().Close();
                }
                catch (WebException ex)
                {
                    PluginContext.Log.Error("Logout after the report failed", ex);
                }


                PluginContext.Log.Info("DeserializeObject (Olap)");

                // The caller chooses T to match the requested fields. A body that does not fit T
                // throws a Newtonsoft exception to the caller; the session has already been logged
                // out by this point.
                return JsonConvert.DeserializeObject<T>(responseInString);
            }
            catch (WebException ex)
            {
                // Only a WebException reaches this handler. It closes the session through Logout
                // and then rethrows to the caller. Other exception types propagate without this
                // logout.
                PluginContext.Log.Error("WebException", ex);
                ApiServer.Logout(trnToken);

                throw ex;
            }
        }

        /// <summary>
        /// Returns the product list with deleted entries excluded, or null on any failure inside
        /// the try. Such failures are logged, not thrown.
        /// </summary>
        public static List<ProductWithCookingPlaceType> GetProductsWithCookingPlaceType()
        {
            // Same settings reload as in GetReport. File or JSON errors here occur outside the try
            // and reach the caller.
            using (var openStream = File.OpenRead(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "TRNData.json")))
            {
                byte[] b = new byte[openStream.Length];
                openStream.Read(b, 0, b.Length);
                _trnData = JsonConvert.DeserializeObject<OLAPDataDTO>(Encoding.Default.GetString(b));
            }
            var trnToken = GetKey();
            List<ProductWithCookingPlaceType> productsList = null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create($"{_trnData.URL}/resto/api/v2/entities/products/list?includeDeleted=false&key={trnToken}");
                request.Method = "GET";
                request.ContentType = "application/json";
                request.Timeout = 60000;

                PluginContext.Log.Info("==============REQUEST INFO:=============");
                // The URL is logged with the key masked as ***.
                PluginContext.Log.Info($"{_trnData.URL}/resto/api/v2/entities/products/list?includeDeleted=false&key=***");
                PluginContext.Log.Info($"Method: {request.Method}");
                PluginContext.Log.Info($"Timeout: {request.Timeout}");
                PluginContext.Log.Info($"ContentType: {request.ContentType}");
                PluginContext.Log.Info("========================================");


                using var response = request.GetResponse();
                var responseInString = new StreamReader(response.GetResponseStream()).ReadToEnd();

                productsList = JsonConvert.DeserializeObject<List<ProductWithCookingPlaceType>>(responseInString);
                // If the body deserializes to null, Count throws, the catch below logs it, and the
                // method returns null.
                PluginContext.Log.Info($"GetProductsWithCookingPlaceType: Collected {productsList.Count} products with cooking place types");

                // Logout runs on both paths, so the session is closed whether or not the list was
                // read.
                ApiServer.Logout(trnToken);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Can't get ProductsWithCookingPlaceType list, ", ex);

                ApiServer.Logout(trnToken);
            }

            return productsList;
        }

        /// <summary>
        /// Follows the same pattern as GetProductsWithCookingPlaceType: reload settings, get a key,
        /// read the list, log out. It returns null on any failure inside the try.
        /// </summary>
        public static List<CookingPlaceType> GetCookingPlaceTypes()
        {
            List<CookingPlaceType> cookingPlaceTypes = null;
            using (var openStream = File.OpenRead(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "TRNData.json")))
            {
                byte[] b = new byte[openStream.Length];
                openStream.Read(b, 0, b.Length);
                _trnData = JsonConvert.DeserializeObject<OLAPDataDTO>(Encoding.Default.GetString(b));
            }
            var trnToken = GetKey();
            try
            {
                // Asks the generic entities list for rootType CookingPlaceType.
                var request = (HttpWebRequest)WebRequest.Create($"{_trnData.URL}/resto/api/v2/entities/list?rootType=CookingPlaceType&&key={trnToken}");
                request.Method = "GET";
                request.ContentType = "application/json";
                request.Timeout = 60000;

                PluginContext.Log.Info("==============REQUEST INFO:=============");
                PluginContext.Log.Info($"{_trnData.URL}/resto/api/v2/entities/list?rootType=CookingPlaceType&&key=***");
                PluginContext.Log.Info($"Method: {request.Method}");
                PluginContext.Log.Info($"Timeout: {request.Timeout}");
                PluginContext.Log.Info($"ContentType: {request.ContentType}");
                PluginContext.Log.Info("========================================");


                using var response = request.GetResponse();
                var responseInString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                cookingPlaceTypes = JsonConvert.DeserializeObject<List<CookingPlaceType>>(responseInString);
                PluginContext.Log.Info($"GetCookingPlaceTypes: Collected {cookingPlaceTypes.Count} cookingPlaceTypes");


                ApiServer.Logout(trnToken);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Can't get CookingPlaceTypes list, ", ex);

                ApiServer.Logout(trnToken);
            }
            return cookingPlaceTypes;
        }

        /// <summary>
        /// Executes a request to get a key to work with
        /// </summary>
        /// <returns>Key from TRN server</returns>
        private static string GetKey()
        {
            try
            {
                // The password is sent as its lowercase hex SHA-1 digest. If Sha1 returns null,
                // the interpolation leaves the pass parameter empty.
                var request = (HttpWebRequest)WebRequest.Create($"{_trnData.URL}/resto/api/auth?login={_trnData.login}&pass={Sha1(_trnData.password)}");
                request.Method = "GET";
                // A 10 s timeout, shorter than the 60 s used for the data calls.
                request.Timeout = 10000;

                PluginContext.Log.Info("==============REQUEST INFO:=============");
                // The login is logged as is, with only the password masked.
                PluginContext.Log.Info($"{_trnData.URL}/resto/api/auth?login={_trnData.login}&pass=***");
                PluginContext.Log.Info($"Method: {request.Method}");
                PluginContext.Log.Info($"Timeout: {request.Timeout}");
                PluginContext.Log.Info($"ContentType: {request.ContentType}");
                PluginContext.Log.Info("========================================");


                using var response = request.GetResponse();
                // The response body itself is the key, taken as raw text with no JSON parsing.
                var token = new StreamReader(response.GetResponseStream()).ReadToEnd();

                PluginContext.Log.Info("Token received");
                return token;
            }
            catch (WebException ex)
            {
                // Only a WebException is caught here, and the caller gets null instead of a key.
                PluginContext.Log.Error($"Error in GetKey logic {ex}");
                return null;
            }
        }

        /// <summary>
        /// Doing logout in TRN site. Needed, because trn has only 5 sesions. 
        /// </summary>
        private static Boolean Logout(string token)
        {
            try
            {
                // No Method or Timeout is set, so the HttpWebRequest defaults apply: GET and 100
                // s.
                var request = (HttpWebRequest)WebRequest.Create($"{_trnData.URL}/resto/api/logout?key={token}");

                PluginContext.Log.Info("==============REQUEST INFO:=============");
                PluginContext.Log.Info($"{_trnData.URL}/resto/api/logout?key=***");
                PluginContext.Log.Info($"Method: {request.Method}");
                PluginContext.Log.Info($"Timeout: {request.Timeout}");
                PluginContext.Log.Info($"ContentType: {request.ContentType}");
                PluginContext.Log.Info("========================================");

                using var response = request.GetResponse() as HttpWebResponse;

                // Returns true only for an HTTP 200 response.
                return response?.StatusCode == HttpStatusCode.OK;
            }
            catch (WebException ex)
            {
                PluginContext.Log.Error($"Error in Logout logic {ex}");
                // An error response is still checked: an OK status inside the WebException gives
                // true, while a missing response, as on a timeout, gives false.
                return ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// SHA-1 Crypto
        /// </summary>
        private static string Sha1(string password)
        {
            try
            {
                PluginContext.Log.Info("Computing Sha1 hash");
                
                using (var sha1 = SHA1.Create())
                {
                    // A null password makes GetBytes throw, and the catch turns that into a null
                    // result.
                    byte[] inputBytes = Encoding.UTF8.GetBytes(password);
                    var hash = sha1.ComputeHash(inputBytes);
                    // The 20-byte digest becomes 40 lowercase hex characters once the dashes that
                    // BitConverter places between byte pairs are removed.
                    return BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error while computing Sha1 hash {ex}");

                return null;
            }
        }
    }
}
