using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;

namespace BelteRio.API
{
    /// <summary>
    /// Settings of the GSP and the e-invoice portal, read from E_InvoiceApiSetting.json
    /// </summary>
    public class E_InvoiceApiSetting
    {
        public string GSPName { get; set; }
        public string AuthUrl { get; set; }
        public string BaseUrl { get; set; }
        public string GspApiBaseUrl { get; set; }
        public string AspUserId { get; set; }
        public string AspPassword { get; set; }
        public string client_id { get; set; }
        public string client_secret { get; set; }
    }

    /// <summary>
    /// Login details of the e-invoice API user, read from and saved to E_InvoiceApiLoginDetails.json
    /// </summary>
    public class E_InvoiceApiLoginDetails
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string GSTIN { get; set; }
        public string AppKey { get; set; }
        public string AuthToken { get; set; }
        public DateTime E_InvoiceTokenExp { get; set; }
        public string Sek { get; set; }
    }

    /// <summary>
    /// Holds the settings, the login details and the transaction log of one API user.
    /// </summary>
    public class eInvoiceSession
    {
        public static string GspApiBaseUrl;

        public E_InvoiceApiSetting eInvApiSetting { get; set; }
        public E_InvoiceApiLoginDetails eInvApiLoginDetails { get; set; }
        public Boolean LoadAPILoginDetailsFromConfigFile { get; }
        public List<string> APITxnLog { get; } = new List<string>();

        /// <summary>
        /// Raised after a sign-in has stored the new token and Sek on this session
        /// </summary>
        public event EventHandler OnAuthTokenRefreshed;

        /// <param name="LoadAPILoginDetailsFromConfigFile">Load login details from E_InvoiceApiLoginDetails.json; else set eInvApiLoginDetails in code</param>
        public eInvoiceSession(Boolean LoadAPILoginDetailsFromConfigFile = true)
        {
            this.LoadAPILoginDetailsFromConfigFile = LoadAPILoginDetailsFromConfigFile;
            eInvApiSetting = Shared.LoadFromJsonFile<E_InvoiceApiSetting>("E_InvoiceApiSetting.json");
            eInvApiLoginDetails = LoadAPILoginDetailsFromConfigFile ? Shared.LoadFromJsonFile<E_InvoiceApiLoginDetails>("E_InvoiceApiLoginDetails.json") : new E_InvoiceApiLoginDetails();
            GspApiBaseUrl = eInvApiSetting?.GspApiBaseUrl;
        }

        /// <summary>
        /// Checks that the session can call the API. A call other than sign-in signs in again when
        /// no token is held or the held one has expired.
        /// </summary>
        public async Task<TxnResp> StartAPITxn(Boolean isAuth)
        {
            var login = eInvApiLoginDetails;
            if (eInvApiSetting == null || login == null || string.IsNullOrEmpty(login.UserName) || string.IsNullOrEmpty(login.Password) || string.IsNullOrEmpty(login.GSTIN))
                return new TxnResp { IsSuccess = false, TxnOutcome = "Error: API settings or login details (user name, password, GSTIN) are missing." };
            if (!isAuth && (string.IsNullOrEmpty(login.AuthToken) || login.E_InvoiceTokenExp <= DateTime.Now))
                return await eInvoiceAPI.GetAuthTokenAsync(this);
            return new TxnResp { IsSuccess = true, TxnOutcome = "" };
        }

        public void AddApiHeaders(RestRequest request, Boolean isAuth)
        {
            request.RequestFormat = DataFormat.Json;
            request.AddHeader("aspid", eInvApiSetting.AspUserId);
            request.AddHeader("password", eInvApiSetting.AspPassword);
            request.AddHeader("client_id", eInvApiSetting.client_id ?? "");
            request.AddHeader("client_secret", eInvApiSetting.client_secret ?? "");
            request.AddHeader("Gstin", eInvApiLoginDetails.GSTIN);
            request.AddHeader("user_name", eInvApiLoginDetails.UserName);
            if (!isAuth) request.AddHeader("AuthToken", eInvApiLoginDetails.AuthToken);
        }

        public void AuthTokenRefreshed()
        {
            OnAuthTokenRefreshed?.Invoke(this, EventArgs.Empty);
        }

        public void LogAPITxn(APITxnLogArgs txnLogArgs)
        {
            APITxnLog.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + txnLogArgs.Action + " " + (txnLogArgs.IsSuccess ? "Success" : "Failure") + " " + txnLogArgs.ErrCode + " " + txnLogArgs.OutcomeMsg);
        }
    }
}
