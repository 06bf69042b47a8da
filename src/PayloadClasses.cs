/*
 * Declares the JSON shapes exchanged with the e-invoice portal: the outer envelope, the sign-in
 * request and reply, the e-invoice with its nested parts, and the requests and replies for IRN,
 * GSTIN and e-way bill calls. SendAsync serializes an inner object and encrypts it into
 * ReqPl.Data. On success it decrypts RespPl.Data back into a JSON string, which the caller turns
 * into one of the reply types. Property names are the JSON field names, so renaming one changes
 * what goes over the wire.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelteRio.API
{
    /// <summary>
    /// Request envelope: Data is the encrypted payload
    /// </summary>
    public class ReqPl
    {
        /// <summary>
        /// Lower case to match the JSON field. SendAsync fills it only for calls made through
        /// PostAPIWithActionAsync and leaves it null otherwise.
        /// </summary>
        public string action { get; set; }
        /// <summary>
        /// Base64 of the AES-256 ECB cipher, under the session's Sek, of the request JSON's UTF-8
        /// bytes.
        /// </summary>
        public string Data { get; set; }
    }

    /// <summary>
    /// Response envelope: Status 1 with the encrypted Data, or Status 0 with ErrorDetails
    /// </summary>
    public class RespPl
    {
        /// <summary>
        /// ScanAPIResponse reads this from the raw body as the string "1". Any other value, or an
        /// HTTP status other than OK, counts as failure.
        /// </summary>
        public int Status { get; set; }
        public string Data { get; set; }
        public List<RespErrDetailsPl> ErrorDetails { get; set; }
        public List<RespInfoDtlsPl> InfoDtls { get; set; }
    }

    public class RespErrDetailsPl
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class RespInfoDtlsPl
    {
        public string InfCd { get; set; }
        /// <summary>
        /// A JToken so it can hold whatever shape the portal sends. For a duplicate IRN the portal
        /// puts an object here with the earlier AckNo, AckDt and Irn.
        /// </summary>
        public JToken Desc { get; set; }
    }

    /// <summary>
    /// Sent as RSA-encrypted Base64 JSON. AppKey is the AES key that the reply's Sek is encrypted
    /// under. ForceRefreshAccessToken makes the portal issue a new token even while one is still
    /// valid.
    /// </summary>
    public class AuthReqPl
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string AppKey { get; set; }
        public Boolean ForceRefreshAccessToken { get; set; }
    }

    public class RespAuthPl
    {
        public int Status { get; set; }
        public RespAuthDataPl Data { get; set; }
    }

    public class RespAuthDataPl
    {
        public string ClientId { get; set; }
        public string UserName { get; set; }
        public string AuthToken { get; set; }
        /// <summary>
        /// Base64 of the raw session key, AES-encrypted under the AppKey. AesDecryptBase64 with the
        /// AppKey gives back the Base64 key that SendAsync uses as Sek.
        /// </summary>
        public string Sek { get; set; }
        public string TokenExpiry { get; set; }
    }

    /// <summary>
    /// E-invoice (schema version 1.1), mandatory parts
    /// </summary>
    public class ReqPlGenIRN
    {
        /// <summary>
        /// The initializer runs before deserialization, so JSON without a Version still sends 1.1,
        /// while JSON that has one overrides it.
        /// </summary>
        public string Version { get; set; } = "1.1";
        public TranDetails TranDtls { get; set; }
        public DocDetails DocDtls { get; set; }
        public PartyDetails SellerDtls { get; set; }
        public BuyerDetails BuyerDtls { get; set; }
        public List<ItemDetails> ItemList { get; set; }
        public ValDetails ValDtls { get; set; }

        public class TranDetails
        {
            public string TaxSch { get; set; } = "GST";
            /// <summary>B2B, SEZWP, SEZWOP, EXPWP, EXPWOP or DEXP</summary>
            public string SupTyp { get; set; }
        }

        public class DocDetails
        {
            /// <summary>INV, CRN or DBN</summary>
            public string Typ { get; set; }
            public string No { get; set; }
            /// <summary>dd/MM/yyyy</summary>
            public string Dt { get; set; }
        }

        public class PartyDetails
        {
            public string Gstin { get; set; }
            public string LglNm { get; set; }
            public string Addr1 { get; set; }
            public string Loc { get; set; }
            public int Pin { get; set; }
            public string Stcd { get; set; }
        }

        public class BuyerDetails : PartyDetails
        {
            /// <summary>State code of the place of supply</summary>
            public string Pos { get; set; }
        }

        public class ItemDetails
        {
            public string SlNo { get; set; }
            /// <summary>Y or N</summary>
            public string IsServc { get; set; }
            public string HsnCd { get; set; }
            public decimal UnitPrice { get; set; }
            public decimal TotAmt { get; set; }
            public decimal AssAmt { get; set; }
            public decimal GstRt { get; set; }
            /// <summary>
            /// The portal takes MainHsnCode from the item with the highest TotItemVal. On a tie the
            /// earlier item wins, because the ordering is stable.
            /// </summary>
            public decimal TotItemVal { get; set; }
        }

        public class ValDetails
        {
            public decimal AssVal { get; set; }
            public decimal TotInvVal { get; set; }
        }
    }

    /// <summary>
    /// Invoice held in a signed invoice
    /// </summary>
    public class RespGenIRNInvData : ReqPlGenIRN
    {
        /// <summary>
        /// The portal writes AckNo, AckDt and Irn into the invoice JSON before signing it, so the
        /// signed invoice's data reads back as this type.
        /// </summary>
        public long AckNo { get; set; }
        public string AckDt { get; set; }
        public string Irn { get; set; }
    }

    /// <summary>
    /// Data held in a signed QR code
    /// </summary>
    public class RespGenIRNQrCodeData
    {
        public string SellerGstin { get; set; }
        public string BuyerGstin { get; set; }
        public string DocNo { get; set; }
        public string DocTyp { get; set; }
        public string DocDt { get; set; }
        public decimal TotInvVal { get; set; }
        public int ItemCnt { get; set; }
        public string MainHsnCode { get; set; }
        public string Irn { get; set; }
        public string IrnDt { get; set; }
    }

    /// <summary>
    /// Payload of a signed invoice or signed QR code: data is a JSON string
    /// </summary>
    public class ExtractedRespGenIRN
    {
        /// <summary>
        /// data is the JWT payload's data claim, itself a JSON string that must be deserialized
        /// again; iss is the issuer claim.
        /// </summary>
        public string data { get; set; }
        public string iss { get; set; }
    }

    public class RespPlGenIRN
    {
        public long AckNo { get; set; }
        public string AckDt { get; set; }
        public string Irn { get; set; }
        public string SignedInvoice { get; set; }
        public string SignedQRCode { get; set; }
        /// <summary>ACT or CNL</summary>
        public string Status { get; set; }
        /// <summary>
        /// Null until an e-way bill is generated for the IRN. GenEwb then copies its number, date
        /// and expiry into these three fields.
        /// </summary>
        public long? EwbNo { get; set; }
        public string EwbDt { get; set; }
        public string EwbValidTill { get; set; }
        public RespGenIRNInvData ExtractedSignedInvoiceData { get; set; }
        public RespGenIRNQrCodeData ExtractedSignedQrCode { get; set; }
        public string JwtIssuer { get; set; }
        /// <summary>
        /// Never written to or read from JSON, so the image has to be set on the object in code.
        /// </summary>
        [JsonIgnore]
        public Bitmap QrCodeImage { get; set; }
    }

    public class ReqPlCancelIRN
    {
        public string Irn { get; set; }
        /// <summary>1 duplicate, 2 data entry mistake, 3 order cancelled, 4 others</summary>
        public string CnlRsn { get; set; }
        public string CnlRem { get; set; }
    }

    public class RespPlCancelIRN
    {
        public string Irn { get; set; }
        public string CancelDate { get; set; }
    }

    public class RespPlGetGSTIN
    {
        public string Gstin { get; set; }
        public string TradeName { get; set; }
        public string LegalName { get; set; }
        public string AddrBno { get; set; }
        public string AddrSt { get; set; }
        public string AddrLoc { get; set; }
        public int AddrPncd { get; set; }
        public string StateCode { get; set; }
        public string TxpType { get; set; }
        /// <summary>ACT, CNL or INA</summary>
        public string Status { get; set; }
    }

    public class ReqPlGenEwbByIRN
    {
        public string Irn { get; set; }
        /// <summary>Distance in km</summary>
        public int Distance { get; set; }
        /// <summary>1 road, 2 rail, 3 air, 4 ship</summary>
        public string TransMode { get; set; }
        public string TransId { get; set; }
        public string TransName { get; set; }
        public string VehNo { get; set; }
        /// <summary>R regular, O over-dimensional cargo</summary>
        public string VehType { get; set; }
    }

    public class RespPlGenEwbByIRN
    {
        public long EwbNo { get; set; }
        public string EwbDt { get; set; }
        public string EwbValidTill { get; set; }
    }

    public class RespGetEWBByIRN : RespPlGenEwbByIRN
    {
        /// <summary>ACT or CNL</summary>
        public string Status { get; set; }
    }

    public class ReqPlCancelEWB
    {
        public long EwbNo { get; set; }
        /// <summary>1 duplicate, 2 order cancelled, 3 data entry mistake, 4 others</summary>
        public int CnlRsn { get; set; }
        public string CnlRem { get; set; }
    }

    public class RespPlCancelEWB
    {
        public long ewayBillNo { get; set; }
        public string cancelDate { get; set; }
    }

    public class VerifyRespPl
    {
        public Boolean IsValid { get; set; }
        public string Message { get; set; }
    }
}
