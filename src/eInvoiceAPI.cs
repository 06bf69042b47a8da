/*
 * Static wrappers for an e-invoice portal's REST calls: authentication, generating, reading and
 * cancelling invoice IRNs, GSTIN lookups, e-way bills from an IRN, signed-invoice verification and
 * a dynamic B2C QR image. GetAuthTokenAsync encrypts a login payload carrying a freshly generated
 * AES app key, posts it, and writes the returned token, expiry, decrypted session key and client
 * id back into the eInvoiceSession. That session object is the shared state that every other call
 * receives. Most other methods hand the transport to SharedAPI and then turn the returned content
 * string into a typed object. IRN responses go through ParseIrnResp, which decodes two JWT
 * payloads and renders a QR bitmap. Each method reports through a TxnRespWithObj carrying
 * IsSuccess, TxnOutcome and, where copied, the error and info details.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using Method = RestSharp.Method;

namespace BelteRio.API
{
    /// <summary>
    /// Holds no fields, so all state lives in the session or credentials passed in. Most methods
    /// repeat one shape: call SharedAPI, branch on IsSuccess, and deserialize inside a try so that
    /// a parse failure turns into IsSuccess false instead of an exception.
    /// </summary>
    public static class eInvoiceAPI
    {
        /// <summary>
        /// Get authorization token for E-Invoice portal
        /// </summary>
        /// <param name="eInvSession">Object of eInvoiceSession for E-Invoice API</param>
        /// <param name="ForceRefreshAccessToken">Refresh Token if token expiry is not sooner than 30 mins</param>
        /// <returns>True if authorization is successful</returns>
        public static async Task<TxnRespWithObj<eInvoiceSession>> GetAuthTokenAsync(eInvoiceSession eInvSession, Boolean ForceRefreshAccessToken = false)
        {
            // Assigned inside the if conditions below, so after the HTTP check it carries the
            // result into the final log entry and the return value.
            bool isSuccess = false;
            AuthReqPl reqToken = new AuthReqPl();

            // Returns before any logging because LogAPITxn is an instance method on the very
            // session that is missing.
            if (eInvSession == null)
                return new TxnRespWithObj<eInvoiceSession>() { IsSuccess = false, TxnOutcome = "Error: E_InvoiceSession Not Valid. Please create Credentials for E_Invoice User." };

            // When this fails, no HTTP request is built and only its outcome is logged by the else
            // branch further down.
            TxnResp startTxnResp = await eInvSession.StartAPITxn(true);
            APITxnLogArgs txnLogArgs;
            if (isSuccess = startTxnResp.IsSuccess) //Check JSON Credentials are saved and AuthToken is still valid
            {
                // ToLower applies to the whole configured URL, path included, before "/auth" is
                // appended. For example "X/API" becomes "x/api/auth".
                string AuthUrl = eInvSession.eInvApiSetting.AuthUrl.ToLower() + "/auth";

                RestClient client = new RestClient(AuthUrl);

                //Password encryption and communication is encrypted in production environment
                Boolean IsProduction;
                // Any GSPName containing "sandbox" in any letter case selects non-production.
                // Every other name counts as production. The flag only reaches EncryptUsingPubKey
                // below, and a null GSPName throws here before any request is sent.
                if (eInvSession.eInvApiSetting.GSPName.ToLower().Contains("sandbox")) IsProduction = false; else IsProduction = true;

                RestRequest request = new RestRequest(Method.POST);

                eInvSession.AddApiHeaders(request, true);

                // ForceRefreshAccessToken is passed through to the portal unchanged; this method
                // applies no expiry check of its own.
                reqToken.UserName = eInvSession.eInvApiLoginDetails.UserName;
                reqToken.ForceRefreshAccessToken = ForceRefreshAccessToken;

                //Generate new AppKey for every AUTH Token generation
                byte[] appKey = TPCrypto.GenAesKey();
                // The key is stored on the session as well as in the request, because the Sek
                // returned by the portal is decrypted with this same key further down. A fresh key
                // on every call means a Sek obtained under an earlier call cannot be decrypted
                // with the key now stored.
                eInvSession.eInvApiLoginDetails.AppKey = Convert.ToBase64String(appKey);
                reqToken.AppKey = Convert.ToBase64String(appKey);

                // The password goes into the JSON as held in login details. Only the encryption of
                // the whole serialized payload below protects it.
                reqToken.Password = eInvSession.eInvApiLoginDetails.Password;
                var AuthJson = JsonConvert.SerializeObject(reqToken);

                //Changed on 21-Feb-2021 to attach Base64 encoded of payload and then encrypt it
                var byteAuthJson = System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(AuthJson)));
                // What gets encrypted is the UTF-8 bytes of the Base64 text of the UTF-8 JSON. For
                // example, the JSON "{}" is the bytes 7B 7D, which becomes the Base64 text "e30=",
                // and those four ASCII bytes are what EncryptUsingPubKey receives.
                string EncryptedAuthJson = TPCrypto.EncryptUsingPubKey(byteAuthJson, IsProduction);

                ReqPl reqAuthPayload = new ReqPl();
                // The encrypted string is wrapped in ReqPl.Data, and RestSharp serializes that
                // wrapper as the request body.
                reqAuthPayload.Data = EncryptedAuthJson;
                request.AddBody(reqAuthPayload);
                
                IRestResponse response = await client.ExecuteTaskAsync(request);

                // ScanAPIResponse decides success from the HTTP response. Its log args are reused
                // as the outcome, so when it reports failure they are logged and returned
                // unchanged.
                txnLogArgs = await APITools.ScanAPIResponse(eInvSession, "Auth", response);
                if (isSuccess = txnLogArgs.IsSuccess) //HTTP Status code returned as OK
                {
                    try
                    {
                        RespAuthPl respPl = JsonConvert.DeserializeObject<RespAuthPl>(response.Content);

                        // This comparison must run before the fields are overwritten. The message
                        // reads the old expiry still held in E_InvoiceTokenExp, which the next
                        // statement replaces.
                        if (respPl.Data.AuthToken == eInvSession.eInvApiLoginDetails.AuthToken)
                        {
                            txnLogArgs.OutcomeMsg = "Validity of previous Auth Token is not expired. It will expire on :" + eInvSession.eInvApiLoginDetails.E_InvoiceTokenExp.ToString();
                        }
                        // The expiry must match "yyyy-MM-dd HH:mm:ss" exactly under the invariant
                        // culture. Any other layout, such as one with a "T" separator, throws
                        // FormatException, and the catch below reports it.
                        eInvSession.eInvApiLoginDetails.E_InvoiceTokenExp = DateTime.ParseExact(respPl.Data.TokenExpiry, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                        eInvSession.eInvApiLoginDetails.AuthToken = respPl.Data.AuthToken;
                        // The portal returns the session key encrypted with the app key that this
                        // request sent, so the Base64 Sek is decrypted with the AppKey stored
                        // earlier.
                        eInvSession.eInvApiLoginDetails.Sek = TPCrypto.AesDecryptBase64(respPl.Data.Sek, eInvSession.eInvApiLoginDetails.AppKey);
                        eInvSession.eInvApiSetting.client_id = respPl.Data.ClientId;
                        eInvSession.eInvApiLoginDetails.UserName = respPl.Data.UserName;
                        // The updated login details are written back to the fixed file name only
                        // when the session was loaded from the config file. Otherwise they stay in
                        // memory.
                        if (eInvSession.LoadAPILoginDetailsFromConfigFile) Shared.SaveAPILoginDetails(eInvSession.eInvApiLoginDetails, "E_InvoiceApiLoginDetails.json");

                        eInvSession.AuthTokenRefreshed();
                        // Rebuilds the log args so the logged entry keeps only the outcome
                        // message, which may be the not-expired note set above.
                        txnLogArgs = APITools.SetAPITxnLogArgs("Auth", isSuccess, txnLogArgs.OutcomeMsg, "", "");
                    }

                    catch (Exception ex)
                    {
                        // Assignments that ran before the exception stay on the session. For
                        // example, if Sek decryption throws, the new AuthToken and expiry are
                        // already stored while Sek still holds its old value.
                        isSuccess = false;
                        txnLogArgs.OutcomeMsg = "Error while decrypting or decoding received data. " + ex.Message;
                    }
                }

            }
            else
            {
                txnLogArgs = APITools.SetAPITxnLogArgs("Auth", isSuccess, startTxnResp.TxnOutcome, "", "");
            }
            // Reached on every path except a null session, so each auth attempt is logged, whether
            // it succeeds or fails.
            eInvSession.LogAPITxn(txnLogArgs);
            // The session is returned as RespObj even on failure, and the outcome joins the error
            // code and message with a space.
            return new TxnRespWithObj<eInvoiceSession> { IsSuccess = isSuccess, TxnOutcome = txnLogArgs.ErrCode + " " + txnLogArgs.OutcomeMsg, RespObj = eInvSession };

        }

        /// <summary>
        /// Generate E-Invoice IRN
        /// </summary>
        /// <param name="eInvSession">Object of eInvoiceSession for E-Invoice API</param>
        /// <param name="InvGen">ReqPlGenIRN object containing details required for generating E-Invoice</param>
        /// <param name="QrCodeSize">Size of QrCode in pixel.</param>
        /// <param name="LogJsonFile">Optional parameter. Default is false. Log API Json String to file.</param>
        /// <returns>RespPlGenIRN object containing IRN, QrCode, Ack No, Ack Date and Signed Invoice Data</returns>
        public static async Task<TxnRespWithObj<RespPlGenIRN>> GenIRNAsync(eInvoiceSession eInvSession, ReqPlGenIRN InvGen, int QrCodeSize = 0, Boolean LogJsonFile = false)
        {
            bool isSuccess = false;
            string strOutcome = "Errors in EInvoice Generation.";


            // PostAPIAsync is generic here, so it serializes InvGen itself. The segment has no
            // leading slash, unlike the cancel and lookup paths.
            string UrlSegments = "Invoice";
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIAsync<ReqPlGenIRN>(eInvSession, UrlSegments, InvGen, LogJsonFile);

            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess) //HTTP Status code returned as OK
            {
                var txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();

                try
                {
                    // ParseIrnResp adds the decoded signed-invoice data, the issuer and the QR
                    // bitmap to the plain response fields.
                    var respPlGenIRN = ParseIrnResp(TxnResp.RespObj, QrCodeSize);
                    txnRespWithObj.RespObj = respPlGenIRN;

                    txnRespWithObj.IsSuccess = isSuccess;
                    txnRespWithObj.TxnOutcome = strOutcome;
                }

                catch (Exception ex)
                {
                    txnRespWithObj.TxnOutcome = "Error while parsing Irn Responce" + ex.Message;
                    txnRespWithObj.IsSuccess = false;
                    // Fallback after a decode or QR failure: the plain JSON is deserialized again
                    // so callers still get the IRN fields while IsSuccess is false. If the content
                    // is not valid JSON, this call throws out of the method.
                    var  respPlGenIRN = JsonConvert.DeserializeObject<RespPlGenIRN>(TxnResp.RespObj);
                    txnRespWithObj.RespObj = respPlGenIRN;
                }
                return txnRespWithObj;
            }
            else
            {

                // On transport or API failure, callers get an empty RespPlGenIRN rather than null,
                // together with the error and info details from SharedAPI.
                var  txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                var respPlGenIRN = new RespPlGenIRN();
                txnRespWithObj.IsSuccess = isSuccess;
                txnRespWithObj.TxnOutcome = strOutcome;
                txnRespWithObj.RespObj = respPlGenIRN;
                txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                return txnRespWithObj;
            }

        }

        /// <summary>
        /// Generate E-Invoice IRN
        /// </summary>
        /// <param name="eInvSession">Object of eInvoiceSession for E-Invoice API</param>
        /// <param name="JsonPayload">Json array payload for E-Invoice</param>
        /// <param name="QrCodeSize">Size of QrCode in pixel.</param>
        /// <returns>RespPlGenIRN object containing IRN, QrCode, Ack No, Ack Date and Signed Invoice Data</returns>
        public static async Task<TxnRespWithObj<RespPlGenIRN>> GenIRNAsync(eInvoiceSession eInvSession, string JsonPayload, int QrCodeSize = 0)
        {
            bool isSuccess = false;
            string strOutcome = "Errors in EWB Generation.";

            string UrlSegments = "Invoice";
            // The caller's JSON string is posted as it stands through the non-generic
            // PostAPIAsync, and this overload takes no LogJsonFile flag.
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIAsync(eInvSession, UrlSegments, JsonPayload);

            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess) //HTTP Status code returned as OK
            {
                var txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();

                try
                {
                    txnRespWithObj.RespObj = ParseIrnResp(TxnResp.RespObj, QrCodeSize);
                    txnRespWithObj.IsSuccess = isSuccess;
                    // Unlike the typed overload, this one copies InfoDetails and ErrorDetails on
                    // the success path and on the parse-failure path too.
                    txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                    txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                    txnRespWithObj.TxnOutcome = strOutcome;
                }
                catch (Exception ex)
                {
                    txnRespWithObj.TxnOutcome = "Error while parsing Irn Responce" + ex.Message;
                    txnRespWithObj.IsSuccess = false;
                    txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                    txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                    // Same fallback as the typed overload: the undecoded fields are returned with
                    // IsSuccess false. Invalid JSON here escapes the catch.
                    txnRespWithObj.RespObj = JsonConvert.DeserializeObject<RespPlGenIRN>(TxnResp.RespObj);
                    
                }
                return txnRespWithObj;
            }
            else
            {
                var txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                txnRespWithObj.IsSuccess = isSuccess;
                txnRespWithObj.TxnOutcome = strOutcome;
                txnRespWithObj.RespObj = new RespPlGenIRN();
                txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                return txnRespWithObj;
            }

        }

        /// <summary>
        /// Shared by every IRN-returning method. Any exception, such as a null or malformed token,
        /// propagates to the caller's catch.
        /// </summary>
        public static RespPlGenIRN ParseIrnResp(string RespContent,int QrCodeSiz)
        { 
            var respPlGenIRN = JsonConvert.DeserializeObject<RespPlGenIRN>(RespContent);
            // Jose.JWT.Payload decodes the middle segment of the token without a key. The
            // resulting JSON carries an iss field and a data field, and data is itself a JSON
            // string, which is why each token needs two deserializations.
            var original = Jose.JWT.Payload(respPlGenIRN.SignedInvoice, true);
            var extractedPayLoad = JsonConvert.DeserializeObject<ExtractedRespGenIRN>(original);
            respPlGenIRN.ExtractedSignedInvoiceData = JsonConvert.DeserializeObject<RespGenIRNInvData>(extractedPayLoad.data);
            respPlGenIRN.JwtIssuer = extractedPayLoad.iss;

            // The QR token is decoded the same way, but its issuer is not kept. Only the issuer
            // from the signed invoice is stored.
            original = Jose.JWT.Payload(respPlGenIRN.SignedQRCode, true);
            extractedPayLoad = JsonConvert.DeserializeObject<ExtractedRespGenIRN>(original);
            respPlGenIRN.ExtractedSignedQrCode = JsonConvert.DeserializeObject<RespGenIRNQrCodeData>(extractedPayLoad.data);

            
            // Width and Height are both the requested size. With the default of 0, ZXing renders
            // at the smallest size the code's module grid needs, because a requested dimension
            // never shrinks the output below that.
            QrCodeEncodingOptions qrOptions = new QrCodeEncodingOptions { DisableECI = true, CharacterSet = "UTF-8", Width = QrCodeSiz, Height = QrCodeSiz };
            BarcodeWriter writer = new BarcodeWriter { Options = qrOptions, Format = BarcodeFormat.QR_CODE };
            // The bitmap encodes the whole signed QR token string, not the decoded data, so a
            // scanner reads back the JWT.
            respPlGenIRN.QrCodeImage = writer.Write(respPlGenIRN.SignedQRCode);

            return respPlGenIRN;
        }

        /// <summary>
        /// Cancel E-Invoice IRN
        /// </summary>
        /// <param name="eInvSession">Object of eInvoiceSession for E-Invoice API</param>
        /// <param name="reqPlCancelIRN">reqPlCancelIRN object containing IRN as argument</param>
        /// <param name="LogJsonFile">Optional parameter. Default is false. Log API Json String to file.</param>
        /// <returns>isSuccess, TxnOutcome and RespPlCancelIRN object</returns>
        public static async Task<TxnRespWithObj<RespPlCancelIRN>> CancelIRNIRNAsync(eInvoiceSession eInvSession, ReqPlCancelIRN reqPlCancelIRN, Boolean LogJsonFile = false)
        {
            bool isSuccess = false;
            string strOutcome = "Errors in EInvoice Cancelation.";
            RespPlCancelIRN respPlCancelIRN = new RespPlCancelIRN();

            // Here the segment carries a leading slash, whereas the generation calls pass
            // "Invoice" and "ewaybill" without one.
            string UrlSegments = "/Invoice/Cancel";
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIAsync<ReqPlCancelIRN>(eInvSession, UrlSegments, reqPlCancelIRN, LogJsonFile);

            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess) //HTTP Status code returned as OK
            {
                try
                {
                    var txnRespWithObj = new TxnRespWithObj<RespPlCancelIRN>();
                    // On success RespObj holds the portal's cancel response. On the failure branch
                    // below, RespObj is an empty object and no error or info details are copied.
                    respPlCancelIRN = JsonConvert.DeserializeObject<RespPlCancelIRN>(TxnResp.RespObj);
                    txnRespWithObj.RespObj = respPlCancelIRN;
                    txnRespWithObj.IsSuccess = isSuccess;
                    txnRespWithObj.TxnOutcome = strOutcome;
                    return txnRespWithObj;
                }
                catch (Exception ex)
                {
                    var txnRespWithObj = new TxnRespWithObj<RespPlCancelIRN>();
                    // A parse failure gives the exception message and a null RespObj, so callers
                    // must check IsSuccess before reading the object.
                    txnRespWithObj.TxnOutcome = ex.Message;
                    txnRespWithObj.IsSuccess = false;
                    return txnRespWithObj;
                }


            }
            else {
                var txnRespWithObj = new TxnRespWithObj<RespPlCancelIRN>();
                respPlCancelIRN = new RespPlCancelIRN();
                txnRespWithObj.IsSuccess = isSuccess;
                txnRespWithObj.TxnOutcome = strOutcome;
                txnRespWithObj.RespObj = respPlCancelIRN;
                return txnRespWithObj;
            }

        }

        /// <summary>
        /// Get E-Invoice IRN Details
        /// </summary>
        /// <param name="eInvSession">Object of eInvoiceSession for E-Invoice API</param>
        /// <param name="IRN">IRN as string</param>
        /// <param name="QrCodeSize">Size of QrCode in pixel.</param>
        /// <returns>isSuccess, TxnOutcome and RespPlGenIRN object</returns>
        public static async Task<TxnRespWithObj<RespPlGenIRN>> GetEInvDetailsAsync(eInvoiceSession eInvSession, string IRN, int QrCodeSize = 0)
        {
            bool isSuccess = false;
            string strOutcome = "";

            string APIAction = "irn";
            // The IRN is appended to the path exactly as given, with no encoding, and the call
            // sends no query parameters.
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(eInvSession, "/Invoice/irn/" + IRN, APIAction, null);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                var txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                try
                {
                    RespPlGenIRN respPlGenIRN = ParseIrnResp(TxnResp.RespObj, QrCodeSize);
                    txnRespWithObj.RespObj = respPlGenIRN;
                    txnRespWithObj.IsSuccess = isSuccess;
                    txnRespWithObj.TxnOutcome = strOutcome;

                }
                catch (Exception ex)
                {
                    // On a parse failure this method behaves like GenIRNAsync: it returns the
                    // plain fields with IsSuccess false.
                    txnRespWithObj.TxnOutcome = "Error while parsing Irn Responce" + ex.Message;
                    txnRespWithObj.IsSuccess = false;
                    RespPlGenIRN respPlGenIRN = JsonConvert.DeserializeObject<RespPlGenIRN>(TxnResp.RespObj);
                    txnRespWithObj.RespObj = respPlGenIRN;
                }
                return txnRespWithObj;
            }
            else
            {
                // The failure branch copies IsSuccess and TxnOutcome directly from the SharedAPI
                // result, together with its details.
                var txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                txnRespWithObj.IsSuccess = TxnResp.IsSuccess;
                txnRespWithObj.RespObj = new RespPlGenIRN();
                txnRespWithObj.TxnOutcome = TxnResp.TxnOutcome;
                txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                return txnRespWithObj;
            }

        }

        /// <summary>
        /// Get Details of GSTIN
        /// </summary>
        /// <param name="eInvSession">Object of eInvoiceSession for E-Invoice API</param>
        /// <param name="GSTIN">GSTIN of taxpayer</param>
        /// <returns>isSuccess, TxnOutcome and RespPlGetGSTIN class object</returns>
        public static async Task<TxnRespWithObj<RespPlGetGSTIN>> GetGSTINDetailsAsync(eInvoiceSession eInvSession, string GSTIN)
        {
            bool isSuccess = false;
            string strOutcome = "";
            string APIAction = "GetGSTINDetails";
            // Stays null unless deserialization succeeds, so on both failure paths callers get a
            // null RespObj and no error details.
            RespPlGetGSTIN respPlGetGSTIN = null;
            string UrlSegment = "/Master/gstin/" + GSTIN;
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(eInvSession, UrlSegment, APIAction, null);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                try
                {
                    respPlGetGSTIN = JsonConvert.DeserializeObject<RespPlGetGSTIN>(TxnResp.RespObj);
                }
                catch
                {
                    // A deserialization failure replaces the transport outcome with this fixed
                    // message and discards the exception's text.
                    strOutcome = "Erroe while decoading or decrypting data";
                    isSuccess = false;
                }
            }
            return new TxnRespWithObj<RespPlGetGSTIN> { IsSuccess = isSuccess, TxnOutcome = strOutcome, RespObj = respPlGetGSTIN };
        }

        /// <summary>
        /// Get Details of EWB generated from IRN
        /// </summary>
        /// <param name="eInvSession">Object of eInvoiceSession for E-Invoice API</param>
        /// <param name="IRN_No">IRN No</param>
        /// <returns>Object of RespGetEWBByIRN</returns>
        public static async Task<TxnRespWithObj<RespGetEWBByIRN>> GetEWBByIRNAsync(eInvoiceSession eInvSession, string IRN_No)
        {
            bool isSuccess = false;
            string strOutcome = "";
            string APIAction = "GetEWBByIRN";
            // Same pattern as the GSTIN lookup: a null RespObj on failure, with only IsSuccess and
            // TxnOutcome set.
            RespGetEWBByIRN respPlGetEWB = null;
            string UrlSegment = "/EwayBill/IRN/" + IRN_No;
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(eInvSession, UrlSegment, APIAction, null);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                try
                {
                    respPlGetEWB = JsonConvert.DeserializeObject<RespGetEWBByIRN>(TxnResp.RespObj);
                }
                catch
                {
                    strOutcome = "Erroe while decoading or decrypting data";
                    isSuccess = false;
                }
            }
            return new TxnRespWithObj<RespGetEWBByIRN> { IsSuccess = isSuccess, TxnOutcome = strOutcome, RespObj = respPlGetEWB };
        }

        /// <summary>
        /// Sync GSTIN from GST Government Portal
        /// </summary>
        /// <param name="eInvSession">Object of eInvoiceSession for E-Invoice API</param>
        /// <param name="GSTIN">GSTIN of taxpayer</param>
        /// <returns>isSuccess, TxnOutcome and RespPlGetGSTIN class object</returns>
        public static async Task<TxnRespWithObj<RespPlGetGSTIN>> SyncGSTINAsync(eInvoiceSession eInvSession, string GSTIN)
        {
            bool isSuccess = false;
            string strOutcome = "";
            string APIAction = "SyncGSTIN";
            RespPlGetGSTIN respPlSyncGSTIN = null;
            // Differs from GetGSTINDetailsAsync only in the path and action name, and it returns
            // the same RespPlGetGSTIN type.
            string UrlSegment = "/Master/syncgstin/" + GSTIN;
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(eInvSession, UrlSegment, APIAction, null);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                try
                {
                    respPlSyncGSTIN = JsonConvert.DeserializeObject<RespPlGetGSTIN>(TxnResp.RespObj);
                }
                catch
                {
                    strOutcome = "Erroe while decoading or decrypting data";
                    isSuccess = false;
                }
            }
            return new TxnRespWithObj<RespPlGetGSTIN> { IsSuccess = isSuccess, TxnOutcome = strOutcome, RespObj = respPlSyncGSTIN };
        }

        /// <summary>
        /// Generate E-Way Bill from IRN 
        /// </summary>
        /// <param name="eInvSession">Object of eInvoiceSession for E-Invoice API</param>
        /// <param name="reqPlGenEwbByIRN">ReqPlGenEwbByIRN object containing Distance, TransporterId etc</param>
        /// <param name="LogJsonFile">Optional parameter. Default is false. Log API Json String to file.</param>
        /// <returns><b>IsSuccess<br/>TxnOutcome<br/>RespObj(RespPlGenEwbByIRN) object containing EwayBillNumber,EwayBillDate,EwayBillValidTill</b></returns>
        public static async Task<TxnRespWithObj<RespPlGenEwbByIRN>> GenEwbByIRNAsync(eInvoiceSession eInvSession, ReqPlGenEwbByIRN reqPlGenEwbByIRN, Boolean LogJsonFile = false)
        {
            string UrlSegments = "ewaybill";
            // The result is read straight from TxnResp without local flags. Success copies
            // InfoDetails but not ErrorDetails.
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIAsync<ReqPlGenEwbByIRN>(eInvSession, UrlSegments, reqPlGenEwbByIRN, LogJsonFile);
            if (TxnResp.IsSuccess) //HTTP Status code returned as OK
            {
                var txnRespWithObj = new TxnRespWithObj<RespPlGenEwbByIRN>();
                try
                {
                    txnRespWithObj.RespObj = JsonConvert.DeserializeObject<RespPlGenEwbByIRN>(TxnResp.RespObj);
                    txnRespWithObj.IsSuccess = TxnResp.IsSuccess;
                    txnRespWithObj.TxnOutcome = TxnResp.TxnOutcome;
                    txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                    return txnRespWithObj;
                }
                catch (Exception ex)
                {
                    // A parse failure leaves RespObj null and sets the exception message as the
                    // outcome.
                    txnRespWithObj.TxnOutcome = ex.Message;
                    txnRespWithObj.IsSuccess = false;
                    return txnRespWithObj;
                }
            }
            else
            {
                var txnRespWithObj = new TxnRespWithObj<RespPlGenEwbByIRN>();
                var respPlGenEwbByIRN = new RespPlGenEwbByIRN();
                txnRespWithObj.IsSuccess = TxnResp.IsSuccess;
                txnRespWithObj.TxnOutcome = TxnResp.TxnOutcome;
                txnRespWithObj.RespObj = respPlGenEwbByIRN;
                txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                return txnRespWithObj;
            }

        }

        /// <summary>
        /// Cancel E_WayBill genetrated from E-Invoice IRN
        /// </summary>
        /// <param name="eInvSession">Object of eInvoiceSession for E-Invoice API</param>
        /// <param name="reqPlCancelEWB">reqPlCancelEWB object containing EwbNo and CnlRsn</param>
        /// <param name="action">Cancel EWB API (string)</param>
        /// <param name="LogJsonFile">Optional parameter. Default is false. Log API Json String to file.</param>
        /// <returns>isSuccess, TxnOutcome and RespPlCancelEWB object</returns>
        public static async Task<TxnRespWithObj<RespPlCancelEWB>> CancelEWBAsync(eInvoiceSession eInvSession, ReqPlCancelEWB reqPlCancelEWB, string action, Boolean LogJsonFile = false)
        {
            bool isSuccess = false;
            string strOutcome = "Errors in cancel EWB";
            string UrlSegments = "ewayapi";
            // Unlike the other calls, the caller supplies the API action string, which
            // PostAPIWithActionAsync passes along with the payload to the "ewayapi" segment.
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIWithActionAsync<ReqPlCancelEWB>(eInvSession, UrlSegments, reqPlCancelEWB, action, LogJsonFile);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess) //HTTP Status code returned as OK
            {
                var txnRespWithObj = new TxnRespWithObj<RespPlCancelEWB >();
                try
                {
                    var respPlCancelEWB = JsonConvert.DeserializeObject<RespPlCancelEWB>(TxnResp.RespObj);
                    txnRespWithObj.RespObj = respPlCancelEWB;
                    txnRespWithObj.IsSuccess = isSuccess;
                    txnRespWithObj.TxnOutcome = strOutcome;
                    return txnRespWithObj;
                }
               catch(Exception ex)
                {
                    txnRespWithObj.TxnOutcome = ex.Message;
                    txnRespWithObj.IsSuccess = false;
                    return txnRespWithObj;
                }
               
            }
            else
            {
                var txnRespWithObj = new TxnRespWithObj<RespPlCancelEWB >();
                var respPlCancelEWB = new RespPlCancelEWB();
                txnRespWithObj.IsSuccess = isSuccess;
                txnRespWithObj.TxnOutcome = strOutcome;
                txnRespWithObj.RespObj = respPlCancelEWB;
                txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                return txnRespWithObj;
            }

        }


        /// <summary>
        /// Verify QR (Signed Invoice)
        /// </summary>
        /// <param name="eInvSession">Object of eInvoiceSession for E-Invoice API</param>
        /// <param name="respPlGenIRN">Object of respPlGenIRN containing string of Signed Invoice to be verified</param>
        /// <returns>VerifyRespPl object</returns>
        public static async Task<TxnRespWithObj<VerifyRespPl>> VerifySignedInvoice(eInvoiceSession eInvSession, RespPlGenIRN respPlGenIRN)
        {
            // Takes the ASP credentials from the session's API settings and the GSTIN from its
            // login details, then delegates to the overload below.
            return await VerifySignedInvoice(eInvSession.eInvApiSetting.AspUserId, eInvSession.eInvApiSetting.AspPassword, eInvSession.eInvApiLoginDetails.GSTIN, respPlGenIRN);
        }

        /// <summary>
        /// Verify QR (Signed Invoice) (Overload)
        /// </summary>
        /// <param name="aspid">User id of Registered GSP/ASP</param>
        /// <param name="password">Password of Registered GSP/ASP</param>
        /// <param name="gstin">GSTIN of Taxpayer</param>
        /// <param name="respPlOfGenIRN">Object of respPlGenIRN containing string of Signed Invoice to be verified</param>
        /// <returns>VerifyRespPl object</returns>
        public static async Task<TxnRespWithObj<VerifyRespPl>> VerifySignedInvoice(string aspid, string password, string gstin, RespPlGenIRN respPlOfGenIRN)
        {
            TxnRespWithObj<VerifyRespPl> TxnRespVerify = null;
            bool isSuccess = false;

            // Calls the fixed GSP base URL directly instead of going through SharedAPI.
            // Credentials travel as request headers, and the exchange is not logged to the
            // session.
            RestClient client = new RestClient(eInvoiceSession.GspApiBaseUrl + "/VerifySignedInvoice");
            RestRequest request = new RestRequest(Method.POST);

            request.AddHeader("Gstin", gstin);
            request.AddHeader("aspid", aspid);
            request.AddHeader("password", password);
            request.AddHeader("Content-Type", "application/json; charset=utf-8");

            request.RequestFormat = DataFormat.Json;

            // The whole RespPlGenIRN object, including any fields that ParseIrnResp filled, is
            // serialized by RestSharp as the JSON body.
            request.AddBody(respPlOfGenIRN);
            try
            {
                IRestResponse response = await client.ExecuteTaskAsync(request);
                // Only a 2xx answer counts as success. Otherwise the transport error, or the HTTP
                // status and the error body, become the outcome.
                var verifyRespPl = JsonConvert.DeserializeObject<VerifyRespPl>(response.Content);

                // Deserialization runs before the status check, so an error body that is valid
                // JSON still reaches RespObj. A body that is not JSON throws, and the catch
                // reports it.
                TxnRespVerify = new TxnRespWithObj<VerifyRespPl>();
                TxnRespVerify.RespObj = verifyRespPl;
                TxnRespVerify.IsSuccess = response.IsSuccessful;
                // ?? binds tighter than ?:, and + binds tighter than ??. So a failed response uses
                // ErrorMessage when that is set, and otherwise "HTTP " plus the status code and
                // body. For example, a 401 with body "x" and no ErrorMessage gives "HTTP 401 x".
                TxnRespVerify.TxnOutcome = response.IsSuccessful ? "" : response.ErrorMessage ?? "HTTP " + (int)response.StatusCode + " " + response.Content;
                return TxnRespVerify;
            }
            catch (Exception ex)
            {
                if (TxnRespVerify == null) TxnRespVerify = new TxnRespWithObj<VerifyRespPl>();
                // isSuccess is never set to true in this method, so any exception yields a failure
                // carrying the exception text.
                TxnRespVerify.IsSuccess = isSuccess;
                TxnRespVerify.TxnOutcome = ex.Message;
                return TxnRespVerify;
            }
        }


        /// <summary>
        /// Get E-Invoice IRN Details based on Document details like Document type and Document No
        /// </summary>
        /// <param name="eInvSession">Object of eInvoiceSession for E-Invoice API</param>
        /// <param name="DocType">Document Type. E.g.: INV</param>
        /// <param name="DocNum">Document Number</param>
        /// <param name="DocDate">Document Date</param>
        /// <param name="QrCodeSize">Size of QrCode in pixel.</param>
        /// <returns>isSuccess, TxnOutcome and RespPlGenIRN object</returns>
        public static async Task<TxnRespWithObj<RespPlGenIRN>> GetIRNDetailsByDocDetailsAsync(eInvoiceSession eInvSession, string DocType, string DocNum, string DocDate, int QrCodeSize = 0)
        {
            bool isSuccess = false;
            string strOutcome = "";

            string APIAction = "IRNByDocDetails";
            // These three values go to GetApiAsync as name/value parameters. Unlike the IRN
            // lookup, nothing is appended to the path.
            var DictionaryItm = new Dictionary<string, string>
            {
                { "DocType", DocType },
                { "DocNum", DocNum },
                { "DocDate", DocDate }
            };
            string UrlSegment = "/Invoice/irnbydocdetails";
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(eInvSession, UrlSegment, APIAction, DictionaryItm);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                var txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                try
                {

                    RespPlGenIRN respPlGenIRN = ParseIrnResp(TxnResp.RespObj,QrCodeSize);
                    txnRespWithObj.RespObj = respPlGenIRN;
                    txnRespWithObj.IsSuccess = isSuccess;
                    txnRespWithObj.TxnOutcome = strOutcome;
                }
                catch (Exception ex)
                {
                    // Unlike the other IRN lookups, a parse failure here leaves RespObj null
                    // instead of falling back to plain deserialization.
                    txnRespWithObj.TxnOutcome = ex.Message;
                    txnRespWithObj.IsSuccess = false;
                }
                return txnRespWithObj;
            }
            else
            {
                var txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                RespPlGenIRN respPlGenIRN = new RespPlGenIRN();
                txnRespWithObj.IsSuccess = isSuccess;
                txnRespWithObj.TxnOutcome = strOutcome;
                txnRespWithObj.RespObj = respPlGenIRN;
                txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                return txnRespWithObj;
            }

        }

        /// <summary>
        /// Generate B2C QrCode Bitmap With Dynamic Values
        /// </summary>
        public static TxnRespWithObj<Bitmap> DynamicB2CQrCode(eInvoiceSession eInvSession, string UpiId, string PayeeName, string BankAc, string Ifsc, string InvNo, string InvDt, double InvAmt, int QrCodeSize = 0)
        {
            // This method is synchronous. The action name is used in the URL path and in the log
            // entry.
            string APIAction = "dynamicqr";
            APITxnLogArgs txnLogArgs;
            TxnRespWithObj<Bitmap> txnResp = new TxnRespWithObj<Bitmap>();

            try
            {
                // The URL inserts "/v1.0/" between the base URL and the action, unlike
                // VerifySignedInvoice, which appends its action directly.
                var client = new RestClient(eInvoiceSession.GspApiBaseUrl + "/v1.0/" + APIAction);
                var request = new RestRequest(Method.GET);
                // The same three credential headers as VerifySignedInvoice are sent, this time
                // taken from the session.
                request.AddHeader("Gstin", eInvSession.eInvApiLoginDetails.GSTIN);
                request.AddHeader("aspid", eInvSession.eInvApiSetting.AspUserId);
                request.AddHeader("password", eInvSession.eInvApiSetting.AspPassword);
                request.AddQueryParameter("UpiId", UpiId).AddQueryParameter("PayeeName", PayeeName).AddQueryParameter("BankAc", BankAc).AddQueryParameter("Ifsc", Ifsc);
                // InvAmt is formatted with the invariant culture, so 1234.5 is sent as "1234.5"
                // even when the current culture writes "1234,5".
                request.AddQueryParameter("InvNo", InvNo).AddQueryParameter("InvDt", InvDt).AddQueryParameter("InvAmt", InvAmt.ToString(System.Globalization.CultureInfo.InvariantCulture)).AddQueryParameter("QrCodeSize", QrCodeSize.ToString());

                request.AddHeader("Content-Type", "application/json; charset=utf-8");
                request.RequestFormat = DataFormat.Json;

                // The response bytes are read as an image. A non-image body makes Image.FromStream
                // throw, which is reported as a failure.
                byte[] bytes = client.DownloadData(request);
                using (MemoryStream memImgStrm = new MemoryStream(bytes))
                using (Image img = Image.FromStream(memImgStrm))
                {
                    // The Bitmap is copied from img because GDI+ requires the source stream to
                    // stay open for the whole life of an Image created by FromStream. The copy
                    // stays valid after both using blocks dispose the stream and the image.
                    txnResp.RespObj = new Bitmap(img);
                }
                txnResp.IsSuccess = true;
                txnResp.TxnOutcome = "Success";
                txnLogArgs = APITools.SetAPITxnLogArgs(APIAction, true, null, null, null);
            }
            catch (Exception ex)
            {
                txnLogArgs = APITools.SetAPITxnLogArgs(APIAction, false, ex.Message, null, null);
                txnResp.IsSuccess = false;
                txnResp.TxnOutcome = ex.Message;
            }
            // Reached after both the success path and the catch, so every attempt is logged on the
            // session.
            eInvSession.LogAPITxn(txnLogArgs);
            return txnResp;
        }
    }
}
