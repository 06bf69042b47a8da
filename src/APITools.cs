using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace BelteRio.API
{
    /// <summary>
    /// Outcome of an API call
    /// </summary>
    public class TxnResp
    {
        public Boolean IsSuccess { get; set; }
        public string TxnOutcome { get; set; }
    }

    /// <summary>
    /// Outcome of an API call with its response object and the portal's error and info details
    /// </summary>
    public class TxnRespWithObj<T> : TxnResp
    {
        public T RespObj { get; set; }
        public List<RespErrDetailsPl> ErrorDetails { get; set; }
        public List<RespInfoDtlsPl> InfoDetails { get; set; }
    }

    /// <summary>
    /// One entry of the transaction log
    /// </summary>
    public class APITxnLogArgs
    {
        public string Action { get; set; }
        public Boolean IsSuccess { get; set; }
        public string OutcomeMsg { get; set; }
        public string ErrCode { get; set; }
        public string RespData { get; set; }
    }

    public static class APITools
    {
        public static APITxnLogArgs SetAPITxnLogArgs(string action, Boolean isSuccess, string outcomeMsg, string errCode, string respData)
        {
            return new APITxnLogArgs { Action = action, IsSuccess = isSuccess, OutcomeMsg = outcomeMsg, ErrCode = errCode, RespData = respData };
        }

        /// <summary>
        /// Success needs HTTP status OK and the portal's Status 1; otherwise the error code and
        /// message are taken from the portal's ErrorDetails.
        /// </summary>
        public static Task<APITxnLogArgs> ScanAPIResponse(eInvoiceSession eInvSession, string action, IRestResponse response)
        {
            if (response.ResponseStatus != ResponseStatus.Completed)
                return Task.FromResult(SetAPITxnLogArgs(action, false, response.ErrorMessage, "", ""));
            JObject body;
            try { body = JObject.Parse(response.Content); }
            catch { return Task.FromResult(SetAPITxnLogArgs(action, false, "HTTP " + (int)response.StatusCode + " " + response.StatusDescription, "", "")); }

            if (response.StatusCode == HttpStatusCode.OK && (string)body["Status"] == "1")
                return Task.FromResult(SetAPITxnLogArgs(action, true, "Success", "", response.Content));
            var errors = body["ErrorDetails"]?.ToObject<List<RespErrDetailsPl>>() ?? new List<RespErrDetailsPl>();
            return Task.FromResult(SetAPITxnLogArgs(action, false, string.Join("; ", errors.Select(e => e.ErrorMessage)), string.Join(",", errors.Select(e => e.ErrorCode)), response.Content));
        }
    }
}
