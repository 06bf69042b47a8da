/*
 * Runs the library once from start to finish with the settings and login files beside the program.
 * It signs in and sends invoice.json as a new e-invoice with a fresh document number and date. It
 * then saves the returned QR image as a PNG and reads the invoice back by its IRN. A failed
 * sign-in or a failed generation ends the run after its outcome is printed.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BelteRio.API.Example
{
    /// <summary>
    /// Signs in, generates an e-invoice from invoice.json, saves its QR code and fetches it back by IRN.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            // Wait blocks until Run ends, and any exception thrown inside Run arrives here wrapped
            // in an AggregateException.
            Run().Wait();
        }

        static async Task Run()
        {
            var session = new eInvoiceSession();
            var auth = await eInvoiceAPI.GetAuthTokenAsync(session);
            // The ?. covers a missing E_InvoiceApiLoginDetails.json, in which case the session
            // holds no login details at all.
            Console.WriteLine("Sign-in:" + auth.TxnOutcome + "; token expires " + session.eInvApiLoginDetails?.E_InvoiceTokenExp);
            if (!auth.IsSuccess) return;

            var invoice = JsonConvert.DeserializeObject<ReqPlGenIRN>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "invoice.json")));
            invoice.DocDtls.No = "EX-" + DateTime.Now.ToString("HHmmss");
            invoice.DocDtls.Dt = DateTime.Now.ToString("dd/MM/yyyy");
            var gen = await eInvoiceAPI.GenIRNAsync(session, invoice, 300);
            if (!gen.IsSuccess)
            {
                Console.WriteLine("E-invoice not generated:" + gen.TxnOutcome);
                return;
            }
            Console.WriteLine("Document " + invoice.DocDtls.No + ": IRN " + gen.RespObj.Irn + ", Ack No " + gen.RespObj.AckNo + ", Ack date " + gen.RespObj.AckDt);
            gen.RespObj.QrCodeImage.Save("einvoice-qr.png", ImageFormat.Png);
            Console.WriteLine("QR code saved to einvoice-qr.png");

            var fetched = await eInvoiceAPI.GetEInvDetailsAsync(session, gen.RespObj.Irn);
            Console.WriteLine(fetched.IsSuccess ? "Fetched by IRN: Ack No " + fetched.RespObj.AckNo + ", status " + fetched.RespObj.Status + ", " + fetched.RespObj.ExtractedSignedQrCode.ItemCnt + " items of total value " + fetched.RespObj.ExtractedSignedQrCode.TotInvVal : "E-invoice not fetched:" + fetched.TxnOutcome);
        }
    }
}
