// Stand-in of the e-invoice portal (IRP) and its GSP, for running the library where the real portal
// can't be reached. It listens on 127.0.0.1 at the URLs of E_InvoiceApiSetting.json, checks the ASP
// credentials, users and tokens of portal-data.json, encrypts as the portal does, computes IRNs,
// signs with its own key (PortalPrivateKey.xml) and keeps what it issues in memory until stopped.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelteRio.API;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXing;
using ZXing.QrCode;

namespace PortalStandIn
{
    public class Portal
    {
        const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        class PortalData
        {
            public string AspUserId { get; set; }
            public string AspPassword { get; set; }
            public List<E_InvoiceApiLoginDetails> Users { get; set; }
            public List<RespPlGetGSTIN> Taxpayers { get; set; }
        }

        class Token
        {
            public string Id, UserName, Gstin, Sek;
            public DateTime Expiry;
        }

        class Invoice
        {
            public RespPlGenIRN Resp;
            public RespGetEWBByIRN Ewb;
        }

        class PortalError : Exception
        {
            public readonly string Code;
            public readonly List<RespInfoDtlsPl> Info;
            public PortalError(string code, string message, List<RespInfoDtlsPl> info = null) : base(message) { Code = code; Info = info; }
        }

        readonly HttpListener listener = new HttpListener();
        readonly E_InvoiceApiSetting setting = Shared.LoadFromJsonFile<E_InvoiceApiSetting>("E_InvoiceApiSetting.json");
        readonly PortalData data = Shared.LoadFromJsonFile<PortalData>("portal-data.json");
        readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>();
        readonly Dictionary<string, Invoice> invoices = new Dictionary<string, Invoice>();
        long lastAckNo = 112610000000000, lastEwbNo = 181000000000;

        public static void Main()
        {
            Start();
            Console.WriteLine("E-invoice portal stand-in listening on 127.0.0.1; stop it with Ctrl+C");
            Thread.Sleep(Timeout.Infinite);
        }

        public static Portal Start()
        {
            var portal = new Portal();
            portal.rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PortalPrivateKey.xml")));
            foreach (string prefix in new[] { portal.setting.AuthUrl, portal.setting.BaseUrl, portal.setting.GspApiBaseUrl }.Select(u => new Uri(u).GetLeftPart(UriPartial.Authority) + "/").Distinct())
                portal.listener.Prefixes.Add(prefix);
            portal.listener.Start();
            Task.Run(() => portal.Serve());
            return portal;
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                byte[] answer;
                try { answer = Handle(ctx.Request, ctx.Response); }
                catch (Exception ex)
                {
                    var error = ex as PortalError ?? new PortalError("5002", ex.Message);
                    answer = Json(new RespPl { Status = 0, ErrorDetails = new List<RespErrDetailsPl> { new RespErrDetailsPl { ErrorCode = error.Code, ErrorMessage = error.Message } }, InfoDtls = error.Info });
                    ctx.Response.ContentType = "application/json";
                }
                try
                {
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                }
                catch (HttpListenerException) { }
            }
        }

        byte[] Handle(HttpListenerRequest req, HttpListenerResponse resp)
        {
            if (req.Headers["aspid"] != data.AspUserId || req.Headers["password"] != data.AspPassword)
                throw new PortalError("1006", "Invalid ASP credentials");
            string body = new StreamReader(req.InputStream).ReadToEnd();
            resp.ContentType = "application/json";

            string route = Route(req, setting.AuthUrl);
            if (route == "auth") return Json(Auth(JsonConvert.DeserializeObject<ReqPl>(body)));
            route = Route(req, setting.GspApiBaseUrl);
            if (route == "verifysignedinvoice") return Json(Verify(JsonConvert.DeserializeObject<RespPlGenIRN>(body)));
            if (route == "v1.0/dynamicqr")
            {
                resp.ContentType = "image/png";
                return DynamicQr(req);
            }

            route = Route(req, setting.BaseUrl) ?? "";
            Token token;
            if (!tokens.TryGetValue(req.Headers["AuthToken"] ?? "", out token) || token.Expiry <= DateTime.Now)
                throw new PortalError("1005", "Invalid Token");
            var reqPl = JsonConvert.DeserializeObject<ReqPl>(body) ?? new ReqPl();
            string json = reqPl.Data == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(TPCrypto.AesDecryptBase64(reqPl.Data, token.Sek)));
            string arg = req.Url.AbsolutePath.Split('/').Last();
            object result;
            if (route == "invoice") result = GenIrn(json);
            else if (route == "invoice/cancel") result = CancelIrn(JsonConvert.DeserializeObject<ReqPlCancelIRN>(json));
            else if (route.StartsWith("invoice/irn/")) result = Find(arg).Resp;
            else if (route == "invoice/irnbydocdetails") result = Find(Irn(token.Gstin, req.QueryString["DocType"], req.QueryString["DocNum"], req.QueryString["DocDate"])).Resp;
            else if (route.StartsWith("master/gstin/") || route.StartsWith("master/syncgstin/"))
                result = data.Taxpayers.Find(t => t.Gstin == arg) ?? throw new PortalError("3028", "GSTIN is not present in the taxpayer list");
            else if (route == "ewaybill") result = GenEwb(JsonConvert.DeserializeObject<ReqPlGenEwbByIRN>(json));
            else if (route.StartsWith("ewaybill/irn/")) result = Find(arg).Ewb ?? throw new PortalError("4009", "No e-way bill is generated for this IRN");
            else if (route == "ewayapi" && reqPl.action == "CANEWB") result = CancelEwb(JsonConvert.DeserializeObject<ReqPlCancelEWB>(json));
            else throw new PortalError("5001", "Unknown API: " + req.HttpMethod + " " + req.Url.AbsolutePath);
            string data64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result)));
            return Json(new RespPl { Status = 1, Data = TPCrypto.AesEncryptBase64(data64, token.Sek) });
        }

        /// <returns>The request's path below the URL in lower case, or null when it is not below it</returns>
        static string Route(HttpListenerRequest req, string url)
        {
            string root = new Uri(url).AbsolutePath.TrimEnd('/') + "/";
            string path = req.Url.AbsolutePath;
            return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path.Substring(root.Length).ToLowerInvariant() : null;
        }

        static byte[] Json(object obj)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        RespAuthPl Auth(ReqPl reqPl)
        {
            string authJson = Encoding.UTF8.GetString(Convert.FromBase64String(Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(reqPl.Data), false))));
            var auth = JsonConvert.DeserializeObject<AuthReqPl>(authJson);
            var user = data.Users.Find(u => u.UserName == auth.UserName && u.Password == auth.Password) ?? throw new PortalError("1004", "Invalid user name or password");
            var token = tokens.Values.FirstOrDefault(t => t.UserName == user.UserName && t.Expiry > DateTime.Now);
            if (token == null || auth.ForceRefreshAccessToken)
            {
                token = new Token { Id = Guid.NewGuid().ToString("N"), UserName = user.UserName, Gstin = user.GSTIN, Sek = Convert.ToBase64String(TPCrypto.GenAesKey()), Expiry = DateTime.Now.AddMinutes(360) };
                tokens[token.Id] = token;
            }
            return new RespAuthPl { Status = 1, Data = new RespAuthDataPl { ClientId = "client-" + data.AspUserId, UserName = user.UserName, AuthToken = token.Id, Sek = TPCrypto.AesEncryptBase64(token.Sek, auth.AppKey), TokenExpiry = token.Expiry.ToString(DateFormat) } };
        }

        /// <summary>
        /// IRN: SHA-256 of seller GSTIN, financial year of the document date, document type and number
        /// </summary>
        static string Irn(string gstin, string docType, string docNo, string docDate)
        {
            DateTime date = DateTime.ParseExact(docDate, "dd/MM/yyyy", CultureInfo.InvariantCulture);
            int year = date.Month >= 4 ? date.Year : date.Year - 1;
            string text = (gstin + year + "-" + ((year + 1) % 100).ToString("00") + docType + docNo).ToUpperInvariant();
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        Invoice Find(string irn)
        {
            Invoice invoice;
            return invoices.TryGetValue(irn, out invoice) ? invoice : throw new PortalError("2148", "Requested IRN data is not available");
        }

        Invoice FindActive(string irn)
        {
            var invoice = Find(irn);
            return invoice.Resp.Status == "ACT" ? invoice : throw new PortalError("9999", "Invoice is not active");
        }

        string Sign(string json)
        {
            return Jose.JWT.Encode(new Dictionary<string, object> { { "data", json }, { "iss", "E-invoice portal stand-in" } }, rsa, Jose.JwsAlgorithm.RS256);
        }

        RespPlGenIRN GenIrn(string json)
        {
            var inv = JObject.Parse(json);
            string seller = (string)inv["SellerDtls"]["Gstin"], docType = (string)inv["DocDtls"]["Typ"], docNo = (string)inv["DocDtls"]["No"], docDate = (string)inv["DocDtls"]["Dt"];
            string irn = Irn(seller, docType, docNo, docDate);
            Invoice old;
            if (invoices.TryGetValue(irn, out old))
                throw new PortalError("2150", "Duplicate IRN", new List<RespInfoDtlsPl> { new RespInfoDtlsPl { InfCd = "DUPIRN", Desc = JObject.FromObject(new { old.Resp.AckNo, old.Resp.AckDt, old.Resp.Irn }) } });

            var resp = new RespPlGenIRN { AckNo = ++lastAckNo, AckDt = DateTime.Now.ToString(DateFormat), Irn = irn, Status = "ACT" };
            inv["AckNo"] = resp.AckNo;
            inv["AckDt"] = resp.AckDt;
            inv["Irn"] = irn;
            var items = (JArray)inv["ItemList"];
            var qr = new RespGenIRNQrCodeData
            {
                SellerGstin = seller, BuyerGstin = (string)inv["BuyerDtls"]["Gstin"], DocNo = docNo, DocTyp = docType, DocDt = docDate,
                TotInvVal = (decimal)inv["ValDtls"]["TotInvVal"], ItemCnt = items.Count,
                MainHsnCode = (string)items.OrderByDescending(i => (decimal)i["TotItemVal"]).First()["HsnCd"], Irn = irn, IrnDt = resp.AckDt
            };
            resp.SignedInvoice = Sign(inv.ToString(Formatting.None));
            resp.SignedQRCode = Sign(JsonConvert.SerializeObject(qr));
            invoices[irn] = new Invoice { Resp = resp };
            return resp;
        }

        RespPlCancelIRN CancelIrn(ReqPlCancelIRN req)
        {
            // Cancels an active IRN of any age, whereas the e-invoice system accepts a
            // cancellation only within 24 hours of generation.
            FindActive(req.Irn).Resp.Status = "CNL";
            return new RespPlCancelIRN { Irn = req.Irn, CancelDate = DateTime.Now.ToString(DateFormat) };
        }

        /// <summary>
        /// An e-way bill is valid one day for each 200 km or part of it
        /// </summary>
        RespGetEWBByIRN GenEwb(ReqPlGenEwbByIRN req)
        {
            var invoice = FindActive(req.Irn);
            if (invoice.Ewb?.Status == "ACT") throw new PortalError("4002", "E-way bill is already generated for this IRN");
            DateTime now = DateTime.Now;
            // Every vehicle gets one day per 200 km and VehType is ignored, whereas the e-way bill
            // rules give over-dimensional cargo one day per 20 km.
            invoice.Ewb = new RespGetEWBByIRN { EwbNo = ++lastEwbNo, EwbDt = now.ToString(DateFormat), EwbValidTill = now.AddDays(Math.Max(1, (req.Distance + 199) / 200)).ToString(DateFormat), Status = "ACT" };
            invoice.Resp.EwbNo = invoice.Ewb.EwbNo;
            invoice.Resp.EwbDt = invoice.Ewb.EwbDt;
            invoice.Resp.EwbValidTill = invoice.Ewb.EwbValidTill;
            return invoice.Ewb;
        }

        RespPlCancelEWB CancelEwb(ReqPlCancelEWB req)
        {
            // No time limit is checked, whereas the e-way bill system lets a bill be cancelled
            // only within 24 hours of generation.
            var invoice = invoices.Values.FirstOrDefault(i => i.Ewb?.EwbNo == req.EwbNo && i.Ewb.Status == "ACT") ?? throw new PortalError("312", "E-way bill is not active or not found");
            invoice.Ewb.Status = "CNL";
            return new RespPlCancelEWB { ewayBillNo = req.EwbNo, cancelDate = DateTime.Now.ToString(DateFormat) };
        }

        VerifyRespPl Verify(RespPlGenIRN signed)
        {
            try
            {
                Jose.JWT.Decode(signed.SignedInvoice, rsa, Jose.JwsAlgorithm.RS256);
                return new VerifyRespPl { IsValid = true, Message = "The signature is valid" };
            }
            catch (Exception ex)
            {
                return new VerifyRespPl { IsValid = false, Message = "The signature is not valid. " + ex.Message };
            }
        }

        /// <summary>
        /// PNG of a QR code holding the UPI payment text of a B2C invoice
        /// </summary>
        byte[] DynamicQr(HttpListenerRequest req)
        {
            var q = req.QueryString;
            if (string.IsNullOrEmpty(q["UpiId"])) throw new PortalError("5002", "UpiId is required");
            Func<string, string> value = name => Uri.EscapeDataString(q[name] ?? "");
            string text = "upi://pay?pa=" + value("UpiId") + "&pn=" + value("PayeeName") + "&am=" + value("InvAmt") + "&cu=INR&invoiceNo=" + value("InvNo")
                + "&invoiceDate=" + value("InvDt") + "&bankAc=" + value("BankAc") + "&ifsc=" + value("Ifsc") + "&gstin=" + req.Headers["Gstin"];
            int size;
            int.TryParse(q["QrCodeSize"], out size);
            var writer = new BarcodeWriter { Format = BarcodeFormat.QR_CODE, Options = new QrCodeEncodingOptions { CharacterSet = "UTF-8", Width = size, Height = size } };
            using (var bitmap = writer.Write(text))
            using (var png = new MemoryStream())
            {
                bitmap.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }
    }
}
