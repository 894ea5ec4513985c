/*
 * Supplies shared test fixtures: an in-memory PDF built with iTextSharp, the test certificate read
 * from the current user's personal store, and a background thread that answers the certificate
 * dialog. Call ResponderDialogo before the code that opens the dialog, because a modal dialog
 * blocks its caller until it closes.
 */
extern alias lgpl;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Pdf = lgpl::iTextSharp.text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeskTAD.Tests
{
    /// <summary>
    /// What the tests share: a small PDF, the test certificate that stubs/certificado.sh installs,
    /// and a user who answers the certificate dialog.
    /// </summary>
    static class Ambiente
    {
        public static byte[] PdfSimples()
        {
            MemoryStream saida = new MemoryStream();
            Pdf.Document documento = new Pdf.Document();
            // The writer must be attached before Open so that the paragraph added next is written
            // into saida.
            Pdf.pdf.PdfWriter.GetInstance(documento, saida);
            documento.Open();
            documento.Add(new Pdf.Paragraph("Documento de teste"));
            documento.Close();
            // MemoryStream.ToArray still returns the bytes even if Close has already closed the
            // stream.
            return saida.ToArray();
        }

        public static X509Certificate2 CertificadoDeTeste()
        {
            X509Store loja = new X509Store("MY", StoreLocation.CurrentUser);
            loja.Open(OpenFlags.ReadOnly);
            // The search returns only certificates that pass validation; if none matches, indexing
            // [0] throws.
            return loja.Certificates.Find(X509FindType.FindBySubjectName, "DeskTAD Teste", true)[0];
        }

        /// <summary>
        /// Waits for the certificate dialog, chooses the test certificate and presses OK, or
        /// Cancel when escolher is false.
        /// </summary>
        public static void ResponderDialogo(bool escolher)
        {
            new Thread(() =>
            {
                // Polls up to 300 times at 100 ms, about 30 seconds, then gives up without
                // clicking anything.
                for (int i = 0; i < 300; i++)
                {
                    Form dialogo = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Certificados Instalados" && f.Visible);
                    if (dialogo != null)
                    {
                        // The dialog's controls belong to the UI thread, so the selection and the
                        // click run there through Invoke.
                        dialogo.Invoke((Action)(() =>
                        {
                            ListView lista = dialogo.Controls.OfType<ListView>().Single();
                            lista.Items.Cast<ListViewItem>().First(item => item.Text == "DeskTAD Teste").Selected = true;
                            (escolher ? dialogo.AcceptButton : dialogo.CancelButton).PerformClick();
                        }));
                        return;
                    }
                    Thread.Sleep(100);
                }
            }) { IsBackground = true }.Start();
        }
    }
}
