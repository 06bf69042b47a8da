/*
 * Reads and writes the JSON files beside the program and sends every portal call through
 * SendAsync; the public Post and Get methods only choose its arguments. SendAsync first lets the
 * session check or renew its sign-in, then encrypts the request JSON with the session's Sek and
 * sends it. It scans the reply, decrypts the data of a successful one into a string, logs the call
 * on the session and returns the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;

namespace BelteRio.API
{
    /// <summary>
    /// Reads and writes the JSON files kept beside the program
    /// </summary>
    public static class Shared
    {
        /// <returns>The file's object, or null when the file is missing</returns>
        public static T LoadFromJsonFile<T>(string fileName) where T : class
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            // A file that exists but holds bad JSON throws instead of giving null.
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
        }

        public static void SaveAPILoginDetails(E_InvoiceApiLoginDetails loginDetails, string fileName)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), JsonConvert.SerializeObject(loginDetails, Formatting.Indented));
        }
    }

    /// <summary>
    /// Sends a request to the portal with the session's token, encrypting the payload and
    /// decrypting the response data with the session's Sek.
    /// </summary>
    public static class SharedAPI
    {
        /// <summary>
        /// UrlSegments doubles as the logged action. With LogJsonFile set, the plain request JSON
        /// is written under the type's name plus .json, for example ReqPlGenIRN.json.
        /// </summary>
        public static Task<TxnRespWithObj<string>> PostAPIAsync<T>(eInvoiceSession eInvSession, string UrlSegments, T obj, Boolean LogJsonFile = false)
        {
            return SendAsync(eInvSession, UrlSegments, Method.POST, UrlSegments, JsonConvert.SerializeObject(obj), null, LogJsonFile ? typeof(T).Name : null, false);
        }

        /// <summary>
        /// For JSON that is already serialized: no action is sent and nothing is written to disk.
        /// </summary>
        public static Task<TxnRespWithObj<string>> PostAPIAsync(eInvoiceSession eInvSession, string UrlSegments, string JsonPayload)
        {
            return SendAsync(eInvSession, UrlSegments, Method.POST, UrlSegments, JsonPayload, null, null, false);
        }

        /// <summary>
        /// Puts the action inside the envelope, for endpoints such as ewayapi that choose the
        /// operation from it.
        /// </summary>
        public static Task<TxnRespWithObj<string>> PostAPIWithActionAsync<T>(eInvoiceSession eInvSession, string UrlSegments, T obj, string action, Boolean LogJsonFile = false)
        {
            return SendAsync(eInvSession, UrlSegments, Method.POST, action, JsonConvert.SerializeObject(obj), null, LogJsonFile ? typeof(T).Name : null, true);
        }

        public static Task<TxnRespWithObj<string>> GetApiAsync(eInvoiceSession eInvSession, string UrlSegments, string action, Dictionary<string, string> QueryParams)
        {
            return SendAsync(eInvSession, UrlSegments, Method.GET, action, null, QueryParams, null, false);
        }

        /// <param name="logFileName">When set, the request JSON is written to this name with .json beside the program</param>
        /// <param name="sendAction">Sends the action beside the encrypted data</param>
        private static async Task<TxnRespWithObj<string>> SendAsync(eInvoiceSession eInvSession, string UrlSegments, Method method, string action, string json, Dictionary<string, string> QueryParams, string logFileName, Boolean sendAction)
        {
            var txnResp = new TxnRespWithObj<string>();
            APITxnLogArgs txnLogArgs;
            if (eInvSession == null)
                return new TxnRespWithObj<string> { IsSuccess = false, TxnOutcome = "Error: E_InvoiceSession Not Valid. Please create Credentials for E_Invoice User." };
            // This may sign in again, which replaces AuthToken and Sek, so both are read only
            // after this call.
            TxnResp startTxnResp = await eInvSession.StartAPITxn(false);
            if (!startTxnResp.IsSuccess)
            {
                txnLogArgs = APITools.SetAPITxnLogArgs(action, false, startTxnResp.TxnOutcome, "", "");
            }
            else
            {
                try
                {
                    string sek = eInvSession.eInvApiLoginDetails.Sek;
                    var request = new RestRequest(UrlSegments.TrimStart('/'), method);
                    eInvSession.AddApiHeaders(request, false);
                    if (json != null)
                    {
                        if (logFileName != null) File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logFileName + ".json"), json);
                        // JSON becomes UTF-8 bytes and then Base64, which AesEncryptBase64 decodes
                        // before encrypting. For example, {} becomes e30= and is encrypted as its
                        // two raw bytes.
                        string data = TPCrypto.AesEncryptBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)), sek);
                        request.AddBody(new ReqPl { action = sendAction ? action : null, Data = data });
                    }
                    foreach (var param in QueryParams ?? new Dictionary<string, string>())
                        request.AddQueryParameter(param.Key, param.Value);

                    IRestResponse response = await new RestClient(eInvSession.eInvApiSetting.BaseUrl).ExecuteAsync(request);
                    txnLogArgs = await APITools.ScanAPIResponse(eInvSession, action, response);
                    // RespData is empty when the transport failed or the body was not JSON, and
                    // then no envelope is parsed. Otherwise the body is parsed, so the portal's
                    // error and info details are returned on failure too.
                    var respPl = txnLogArgs.RespData == "" ? null : JsonConvert.DeserializeObject<RespPl>(response.Content);
                    txnResp.ErrorDetails = respPl?.ErrorDetails;
                    txnResp.InfoDetails = respPl?.InfoDtls;
                    if (txnLogArgs.IsSuccess)
                        txnResp.RespObj = Encoding.UTF8.GetString(Convert.FromBase64String(TPCrypto.AesDecryptBase64(respPl.Data, sek)));
                }
                catch (Exception ex)
                {
                    // Catches failures in the log-file write, the encryption, the transport and
                    // the parsing. ErrorDetails set before the failure stay in the result.
                    txnLogArgs = APITools.SetAPITxnLogArgs(action, false, "Error while encrypting, sending or decrypting data. " + ex.Message, "", "");
                }
            }
            // Every call that has a session is logged here exactly once, whichever branch it took.
            eInvSession.LogAPITxn(txnLogArgs);
            txnResp.IsSuccess = txnLogArgs.IsSuccess;
            // An empty code leaves a leading space, as in " Success"; a portal error gives, for
            // example, "2150 Duplicate IRN".
            txnResp.TxnOutcome = txnLogArgs.ErrCode + " " + txnLogArgs.OutcomeMsg;
            return txnResp;
        }
    }
}
