/*
 * Tests for eInvoiceAPI against a Portal started once for the "Portal" collection. They cover
 * sign-in, invoice registration and cancellation, lookups by IRN and by document details,
 * signature checks, taxpayer lookups, e-way bills and dynamic B2C QR codes. Given builds each
 * invoice from invoice.json in the test output folder, gives it a fresh document number and
 * today's date, signs sessions in, and holds the checks shared by every signed-invoice response.
 * Most tests sign in, generate a new invoice, call the operation under test, and then check both
 * the response and any JSON files written to the base directory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PortalStandIn;
using Xunit;
using ZXing;

namespace BelteRio.API.Tests
{
    /// <summary>
    /// xUnit creates this fixture once, before the first test of the "Portal" collection. The field
    /// initializer starts the Portal, and xUnit calls Dispose to stop it after the last test in the
    /// collection.
    /// </summary>
    public sealed class PortalFixture : IDisposable
    {
        readonly Portal portal = Portal.Start();

        public void Dispose()
        {
            portal.Stop();
        }
    }

    /// <summary>
    /// The name here must match each [Collection("Portal")] attribute exactly, or a test class
    /// would not share the fixture. xUnit also runs the classes of one collection one after
    /// another, not in parallel.
    /// </summary>
    [CollectionDefinition("Portal")]
    public class PortalCollection : ICollectionFixture<PortalFixture> { }

    static class Given
    {
        /// <summary>
        /// Taken once, when Given is first used, so every document number from one test run shares
        /// this six-digit time-of-day prefix.
        /// </summary>
        static readonly string run = DateTime.Now.ToString("HHmmss");
        /// <summary>
        /// Only changed through Interlocked.Increment in NextDocNo, so concurrent callers never get
        /// the same number.
        /// </summary>
        static int lastDocNo;

        public static string InvoiceJson(string docNo)
        {
            // The file is re-read on each call, so each call yields an independent copy with its
            // own document number and date.
            var invoice = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "invoice.json")));
            invoice["DocDtls"]["No"] = docNo;
            // The dd/MM/yyyy date matches the format GetIRNDetails_ByDocDetails uses in its query
            // on the same day.
            invoice["DocDtls"]["Dt"] = DateTime.Now.ToString("dd/MM/yyyy");
            return invoice.ToString();
        }

        public static ReqPlGenIRN Invoice(string docNo)
        {
            // The typed request is built from the same JSON text, so the typed and JSON variants
            // of a test send identical invoice data.
            return JsonConvert.DeserializeObject<ReqPlGenIRN>(InvoiceJson(docNo));
        }

        public static string NextDocNo()
        {
            // With run "093015", the first call returns "T093015-1" and the next "T093015-2".
            // Fresh numbers keep one test's invoice from colliding with another's
            // duplicate-document check.
            return "T" + run + "-" + Interlocked.Increment(ref lastDocNo);
        }

        public static async Task<eInvoiceSession> SignedInSession()
        {
            var session = new eInvoiceSession();
            // Called without forcing, so an existing valid token may be reused. A failed sign-in
            // fails the calling test here.
            Assert.True((await eInvoiceAPI.GetAuthTokenAsync(session)).IsSuccess);
            return session;
        }

        public static async Task<RespPlGenIRN> GeneratedInvoice(eInvoiceSession session, string docNo)
        {
            var gen = await eInvoiceAPI.GenIRNAsync(session, Invoice(docNo));
            // TxnOutcome is passed as the assertion message so a failure shows the portal's
            // reason.
            Assert.True(gen.IsSuccess, gen.TxnOutcome);
            return gen.RespObj;
        }

        public static string QrText(Bitmap image)
        {
            // The reader is limited to QR codes, and only the decoded text is returned.
            return new BarcodeReader { Options = { PossibleFormats = new[] { BarcodeFormat.QR_CODE } } }.Decode(image).Text;
        }

        public static void AssertSignedInvoice(RespPlGenIRN resp, string docNo)
        {
            // The IRN must be exactly 64 lowercase hexadecimal characters.
            Assert.Matches("^[0-9a-f]{64}$", resp.Irn);
            Assert.True(resp.AckNo > 0);
            Assert.Equal(resp.Irn, resp.ExtractedSignedInvoiceData.Irn);
            Assert.Equal(docNo, resp.ExtractedSignedInvoiceData.DocDtls.No);
            // These fixed values must agree with invoice.json: two line items and a main HSN code
            // of 84713010, both in the signed invoice and in the signed QR payload.
            Assert.Equal(2, resp.ExtractedSignedInvoiceData.ItemList.Count);
            Assert.Equal(2, resp.ExtractedSignedQrCode.ItemCnt);
            Assert.Equal("84713010", resp.ExtractedSignedQrCode.MainHsnCode);
            Assert.NotNull(resp.JwtIssuer);
            // Decoding the returned bitmap must give back the SignedQRCode string exactly, which
            // ties the image to the signed data.
            Assert.Equal(resp.SignedQRCode, QrText(resp.QrCodeImage));
        }
    }

    [Collection("Portal")]
    public class SignInTests
    {
        [Fact]
        public async Task SignIn_SetsTokenAndSek_AndSavesDetailsOnlyWhenLoadedFromFile()
        {
            var session = new eInvoiceSession();
            // The second argument forces a new token even if the session already holds one.
            var resp = await eInvoiceAPI.GetAuthTokenAsync(session, true);

            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.True(session.eInvApiLoginDetails.E_InvoiceTokenExp > DateTime.Now);
            // The session encryption key must decode from base64 to 32 bytes.
            Assert.Equal(32, Convert.FromBase64String(session.eInvApiLoginDetails.Sek).Length);
            Assert.Contains(session.APITxnLog, entry => entry.Contains("Auth Success"));
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "E_InvoiceApiLoginDetails.json");
            // The token saved to E_InvoiceApiLoginDetails.json must equal the one just obtained by
            // the session that loaded its details from that file.
            Assert.Equal(session.eInvApiLoginDetails.AuthToken, Shared.LoadFromJsonFile<E_InvoiceApiLoginDetails>(fileName).AuthToken);

            // Passing false builds a session whose login details are set in code instead of read
            // from the file.
            var inCode = new eInvoiceSession(false);
            inCode.eInvApiLoginDetails = new E_InvoiceApiLoginDetails { UserName = "sandbox_user", Password = "Sandbox@123", GSTIN = "29AAACB1234F1Z5" };
            Assert.True((await eInvoiceAPI.GetAuthTokenAsync(inCode, true)).IsSuccess);
            Assert.NotEqual(inCode.eInvApiLoginDetails.AuthToken, session.eInvApiLoginDetails.AuthToken);
            // The file still holds the first session's token, so a sign-in with details set in
            // code does not overwrite the saved details.
            Assert.Equal(session.eInvApiLoginDetails.AuthToken, Shared.LoadFromJsonFile<E_InvoiceApiLoginDetails>(fileName).AuthToken);
        }

        [Fact]
        public async Task SignIn_ReturnsTheSameTokenUnlessForced()
        {
            var session = await Given.SignedInSession();
            string token = session.eInvApiLoginDetails.AuthToken;

            // An unforced sign-in keeps the current unexpired token, while the forced one below
            // replaces it.
            Assert.True((await eInvoiceAPI.GetAuthTokenAsync(session)).IsSuccess);
            Assert.Equal(token, session.eInvApiLoginDetails.AuthToken);
            Assert.True((await eInvoiceAPI.GetAuthTokenAsync(session, true)).IsSuccess);
            Assert.NotEqual(token, session.eInvApiLoginDetails.AuthToken);
        }

        [Fact]
        public async Task Calls_AreRefused_ForWrongPasswordMissingDetailsOrNullSession()
        {
            // Without file loading and without details set, sign-in is refused with a message
            // containing "missing".
            var session = new eInvoiceSession(false);
            var resp = await eInvoiceAPI.GetAuthTokenAsync(session);
            Assert.False(resp.IsSuccess);
            Assert.Contains("missing", resp.TxnOutcome);

            session.eInvApiLoginDetails = new E_InvoiceApiLoginDetails { UserName = "sandbox_user", Password = "wrong", GSTIN = "29AAACB1234F1Z5" };
            resp = await eInvoiceAPI.GetAuthTokenAsync(session);
            Assert.False(resp.IsSuccess);
            // A wrong password is reported with portal error code 1004 at the start of TxnOutcome.
            Assert.StartsWith("1004 ", resp.TxnOutcome);

            // A null session yields a failed response from both sign-in and GenIRN rather than an
            // exception.
            Assert.False((await eInvoiceAPI.GetAuthTokenAsync(null)).IsSuccess);
            Assert.False((await eInvoiceAPI.GenIRNAsync(null, Given.Invoice(Given.NextDocNo()))).IsSuccess);
        }

        [Fact]
        public async Task Call_WithExpiredToken_SignsInAgain()
        {
            var session = await Given.SignedInSession();
            // Both the token and its expiry are made stale, so the next call must sign in again
            // before it can succeed.
            session.eInvApiLoginDetails.AuthToken = "expired";
            session.eInvApiLoginDetails.E_InvoiceTokenExp = DateTime.Now.AddMinutes(-1);

            var resp = await eInvoiceAPI.GetGSTINDetailsAsync(session, "27AAFCD5678K1ZQ");

            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.NotEqual("expired", session.eInvApiLoginDetails.AuthToken);
        }
    }

    [Collection("Portal")]
    public class InvoiceTests
    {
        [Fact]
        public async Task GenIRN_FromTypedInvoice_GivesSignedInvoiceAndQrImage_AndLogsJson()
        {
            var session = await Given.SignedInSession();
            string docNo = Given.NextDocNo();

            // The image size is 300, and the last flag writes the request to ReqPlGenIRN.json,
            // which is checked below for the document number.
            var resp = await eInvoiceAPI.GenIRNAsync(session, Given.Invoice(docNo), 300, true);

            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Given.AssertSignedInvoice(resp.RespObj, docNo);
            Assert.Equal(300, resp.RespObj.QrCodeImage.Width);
            Assert.Contains(docNo, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReqPlGenIRN.json")));
        }

        [Fact]
        public async Task GenIRN_FromJson_GivesSignedInvoice()
        {
            var session = await Given.SignedInSession();
            string docNo = Given.NextDocNo();

            // Same request as the typed test, but passed as raw JSON text through the string
            // overload.
            var resp = await eInvoiceAPI.GenIRNAsync(session, Given.InvoiceJson(docNo), 300);

            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Given.AssertSignedInvoice(resp.RespObj, docNo);
        }

        [Fact]
        public async Task GenIRN_ForTheSameDocumentTwice_FailsWithTheFirstIrn()
        {
            var session = await Given.SignedInSession();
            string docNo = Given.NextDocNo();
            // The first registration must succeed, so the two calls below are repeats of an
            // already registered document.
            var first = await Given.GeneratedInvoice(session, docNo);

            var typed = await eInvoiceAPI.GenIRNAsync(session, Given.Invoice(docNo));
            var json = await eInvoiceAPI.GenIRNAsync(session, Given.InvoiceJson(docNo));

            foreach (var resp in new[] { typed, json })
            {
                Assert.False(resp.IsSuccess);
                Assert.Equal("2150", resp.ErrorDetails[0].ErrorCode);
                // Both overloads fail with error 2150, and the first response's InfoDetails
                // carries the IRN already issued for that document in Desc["Irn"].
                Assert.Equal(first.Irn, (string)resp.InfoDetails[0].Desc["Irn"]);
            }
        }

        [Fact]
        public async Task ParseIrnResp_ExtractsInvoiceIssuerAndQr()
        {
            var session = await Given.SignedInSession();
            string docNo = Given.NextDocNo();
            var generated = await Given.GeneratedInvoice(session, docNo);

            // The response is serialized and parsed again, so the extracted invoice, issuer and QR
            // image are rebuilt from the signed strings alone.
            var parsed = eInvoiceAPI.ParseIrnResp(JsonConvert.SerializeObject(generated), 300);

            Given.AssertSignedInvoice(parsed, docNo);
            // Height 300 together with width 300 in the earlier test shows the image comes out
            // square at the requested size.
            Assert.Equal(300, parsed.QrCodeImage.Height);
        }

        [Fact]
        public async Task CancelIRN_CancelsOnce_AndTheCancelledIrnGetsNoEwayBill()
        {
            var session = await Given.SignedInSession();
            var generated = await Given.GeneratedInvoice(session, Given.NextDocNo());
            // The invoice cancel reason is a string here, while the e-way bill cancel request
            // takes an integer.
            var cancel = new ReqPlCancelIRN { Irn = generated.Irn, CnlRsn = "1", CnlRem = "Duplicate" };

            var resp = await eInvoiceAPI.CancelIRNIRNAsync(session, cancel);

            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Equal(generated.Irn, resp.RespObj.Irn);
            Assert.NotEmpty(resp.RespObj.CancelDate);
            // Cancelling the same IRN a second time is refused.
            Assert.False((await eInvoiceAPI.CancelIRNIRNAsync(session, cancel)).IsSuccess);
            var ewb = await eInvoiceAPI.GenEwbByIRNAsync(session, new ReqPlGenEwbByIRN { Irn = generated.Irn, Distance = 10 });
            Assert.False(ewb.IsSuccess);
            // An e-way bill for a cancelled IRN fails with error 9999.
            Assert.Equal("9999", ewb.ErrorDetails[0].ErrorCode);
        }

        [Fact]
        public async Task GetEInvDetails_ByIrn_GivesThatInvoice()
        {
            var session = await Given.SignedInSession();
            string docNo = Given.NextDocNo();
            var generated = await Given.GeneratedInvoice(session, docNo);

            var resp = await eInvoiceAPI.GetEInvDetailsAsync(session, generated.Irn, 300);

            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Given.AssertSignedInvoice(resp.RespObj, docNo);
            // A matching AckNo shows the lookup returned the same registration and not a new one.
            Assert.Equal(generated.AckNo, resp.RespObj.AckNo);
        }

        [Fact]
        public async Task GetIRNDetails_ByDocDetails_GivesThatInvoice()
        {
            var session = await Given.SignedInSession();
            string docNo = Given.NextDocNo();
            var generated = await Given.GeneratedInvoice(session, docNo);

            // Lookup by document type "INV", document number and today's date in the format
            // stamped by InvoiceJson.
            var resp = await eInvoiceAPI.GetIRNDetailsByDocDetailsAsync(session, "INV", docNo, DateTime.Now.ToString("dd/MM/yyyy"), 300);

            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Given.AssertSignedInvoice(resp.RespObj, docNo);
            Assert.Equal(generated.Irn, resp.RespObj.Irn);
        }

        [Fact]
        public async Task VerifySignedInvoice_HoldsOnlyForTheUnchangedSignature()
        {
            var session = await Given.SignedInSession();
            // The response to verify comes from GetEInvDetailsAsync for the new IRN, so it holds
            // the signed invoice as fetched back from the portal.
            var generated = await eInvoiceAPI.GetEInvDetailsAsync(session, (await Given.GeneratedInvoice(session, Given.NextDocNo())).Irn, 300);

            var bySession = await eInvoiceAPI.VerifySignedInvoice(session, generated.RespObj);
            // This overload verifies with separate credentials instead of a signed-in session.
            var byAsp = await eInvoiceAPI.VerifySignedInvoice("asp_sandbox", "AspSandbox@1", "29AAACB1234F1Z5", generated.RespObj);
            string[] parts = generated.RespObj.SignedInvoice.Split('.');
            // The signed invoice is a compact JWS of header.payload.signature. Replacing only the
            // payload with new base64url data leaves a signature that no longer matches, so
            // verification must fail.
            parts[1] = Jose.Base64Url.Encode(System.Text.Encoding.UTF8.GetBytes("{\"data\":\"{}\",\"iss\":\"x\"}"));
            var changed = await eInvoiceAPI.VerifySignedInvoice(session, new RespPlGenIRN { SignedInvoice = string.Join(".", parts) });

            Assert.True(bySession.RespObj.IsValid, bySession.RespObj.Message);
            Assert.True(byAsp.RespObj.IsValid, byAsp.RespObj.Message);
            Assert.False(changed.RespObj.IsValid);
        }
    }

    [Collection("Portal")]
    public class GstinTests
    {
        [Fact]
        public async Task GetGSTINDetails_GivesTheTaxpayer_AndFailsForUnknownGstin()
        {
            var session = await Given.SignedInSession();

            var resp = await eInvoiceAPI.GetGSTINDetailsAsync(session, "27AAFCD5678K1ZQ");
            var unknown = await eInvoiceAPI.GetGSTINDetailsAsync(session, "33AAAAA0000A1Z1");

            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Equal("Rio Retail LLP", resp.RespObj.LegalName);
            Assert.Equal("Mumbai", resp.RespObj.AddrLoc);
            Assert.Equal("27", resp.RespObj.StateCode);
            Assert.Equal("ACT", resp.RespObj.Status);
            Assert.False(unknown.IsSuccess);
            Assert.StartsWith("3028 ", unknown.TxnOutcome);
        }

        [Fact]
        public async Task SyncGSTIN_GivesTheTaxpayer()
        {
            var session = await Given.SignedInSession();

            var resp = await eInvoiceAPI.SyncGSTINAsync(session, "07AABCS4321M1ZC");

            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Equal("Sohan Exports", resp.RespObj.TradeName);
            Assert.Equal("CNL", resp.RespObj.Status);
        }
    }

    [Collection("Portal")]
    public class EwayBillTests
    {
        /// <summary>
        /// Signs in, registers a fresh invoice and creates a road e-way bill for it over 450 km.
        /// The last flag writes the request to ReqPlGenEwbByIRN.json, which the first test below
        /// checks.
        /// </summary>
        static async Task<(eInvoiceSession, string, RespPlGenEwbByIRN)> GeneratedEwayBill()
        {
            var session = await Given.SignedInSession();
            string irn = (await Given.GeneratedInvoice(session, Given.NextDocNo())).Irn;
            var resp = await eInvoiceAPI.GenEwbByIRNAsync(session, new ReqPlGenEwbByIRN { Irn = irn, Distance = 450, TransMode = "1", VehNo = "KA01AB1234", VehType = "R" }, true);
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            return (session, irn, resp.RespObj);
        }

        [Fact]
        public async Task GenEwbByIRN_GivesNumberAndValidityByDistance()
        {
            var (session, irn, ewb) = await GeneratedEwayBill();

            Assert.True(ewb.EwbNo > 0);
            // For a distance of 450, the validity ends exactly three days after the e-way bill
            // date.
            Assert.Equal(DateTime.Parse(ewb.EwbDt).AddDays(3), DateTime.Parse(ewb.EwbValidTill));
            Assert.Contains(irn, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReqPlGenEwbByIRN.json")));
            // A second e-way bill for an IRN that already has one is refused.
            Assert.False((await eInvoiceAPI.GenEwbByIRNAsync(session, new ReqPlGenEwbByIRN { Irn = irn, Distance = 10 })).IsSuccess);
        }

        [Fact]
        public async Task GetEWBByIRN_GivesThatEwayBill()
        {
            var (session, irn, ewb) = await GeneratedEwayBill();

            var resp = await eInvoiceAPI.GetEWBByIRNAsync(session, irn);

            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Equal(ewb.EwbNo, resp.RespObj.EwbNo);
            Assert.Equal(ewb.EwbValidTill, resp.RespObj.EwbValidTill);
        }

        [Fact]
        public async Task CancelEWB_CancelsTheEwayBillOnce()
        {
            var (session, irn, ewb) = await GeneratedEwayBill();
            // The reason is an integer code, and "CANEWB" is passed as a separate action argument.
            var cancel = new ReqPlCancelEWB { EwbNo = ewb.EwbNo, CnlRsn = 2, CnlRem = "Order cancelled" };

            var resp = await eInvoiceAPI.CancelEWBAsync(session, cancel, "CANEWB");

            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            // The cancel response uses camel-case property names, unlike the other responses.
            Assert.Equal(ewb.EwbNo, resp.RespObj.ewayBillNo);
            Assert.NotEmpty(resp.RespObj.cancelDate);
            Assert.False((await eInvoiceAPI.CancelEWBAsync(session, cancel, "CANEWB")).IsSuccess);
        }
    }

    [Collection("Portal")]
    public class DynamicQrTests
    {
        [Fact]
        public async Task DynamicB2CQrCode_HoldsThePaymentValues_AndFailsWithoutUpiId()
        {
            var session = await Given.SignedInSession();

            // This call is synchronous and returns the bitmap directly. Its arguments are the UPI
            // id, payee name, account number, IFSC, document number, date, amount and an image
            // size of 250.
            var resp = eInvoiceAPI.DynamicB2CQrCode(session, "belte@upi", "Belte Traders", "123456789012", "HDFC0000123", "B2C-77", "13/12/2026", 1180.5, 250);
            // Identical apart from an empty UPI id, which must make the call fail.
            var noUpi = eInvoiceAPI.DynamicB2CQrCode(session, "", "Belte Traders", "123456789012", "HDFC0000123", "B2C-78", "13/12/2026", 10, 250);

            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            // The QR text is percent-encoded, so it is unescaped before each value is searched
            // for. The amount 1180.5 must appear as "1180.5".
            string text = Uri.UnescapeDataString(Given.QrText(resp.RespObj));
            foreach (string value in new[] { "belte@upi", "Belte Traders", "123456789012", "HDFC0000123", "B2C-77", "13/12/2026", "1180.5" })
                Assert.Contains(value, text);
            Assert.Equal(250, resp.RespObj.Width);
            Assert.False(noUpi.IsSuccess);
        }
    }
}
