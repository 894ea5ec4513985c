/*
 * Tests iTextClass signing from a file path, from bytes, and file to file. Each test calls
 * Ambiente.ResponderDialogo before signing and reads the result back with the LGPL iTextSharp port
 * through the lgpl alias. FormPrincipalTestes also runs ConferirAssinado, on the attachment the
 * form stored. With a false answer nothing is signed: the bytes call returns null and the file
 * call creates no output file.
 */
extern alias lgpl;
using System.IO;
using Xunit;
using Pdf = lgpl::iTextSharp.text.pdf;

namespace DeskTAD.Tests
{
    public class AssinaturaTestes
    {
        /// <summary>
        /// What jobs.md says a signed result holds: one visible field "Signed" on page 1 at
        /// (20,10)-(170,60), a valid SHA-256 signature by the test certificate over the whole
        /// document with the reason and location given, encrypted with 128-bit RC4 allowing
        /// printing and copying only.
        /// </summary>
        internal static void ConferirAssinado(byte[] assinado, string motivo, string local)
        {
            Pdf.PdfReader leitor = new Pdf.PdfReader(assinado);
            Assert.True(leitor.IsEncrypted());
            Assert.Equal(Pdf.PdfWriter.STANDARD_ENCRYPTION_128, leitor.GetCryptoMode());
            // Only the bits under the mask are compared, so other bits in the stored value do not
            // affect the check. Among the masked bits, printing and copying must be the only ones
            // set.
            Assert.Equal(Pdf.PdfWriter.ALLOW_PRINTING | Pdf.PdfWriter.ALLOW_COPY, leitor.Permissions & 0xF3C);
            Pdf.AcroFields campos = leitor.AcroFields;
            Assert.Equal(new[] { "Signed" }, campos.GetSignatureNames());
            // For a field with one widget, GetFieldPositions returns page, then lower-left x and
            // y, then upper-right x and y.
            Assert.Equal(new float[] { 1, 20, 10, 170, 60 }, campos.GetFieldPositions("Signed"));
            Assert.True(campos.SignatureCoversWholeDocument("Signed"));
            Pdf.PdfPkcs7 assinatura = campos.VerifySignature("Signed");
            Assert.True(assinatura.Verify());
            Assert.Equal("SHA256", assinatura.GetHashAlgorithm());
            // Compares the encoded signer certificate byte for byte with the test certificate's
            // raw data.
            Assert.Equal(Ambiente.CertificadoDeTeste().RawData, assinatura.SigningCertificate.GetEncoded());
            Assert.Equal(motivo, assinatura.Reason);
            Assert.Equal(local, assinatura.Location);
        }

        [Fact]
        public void AssinaArquivoEscolhido()
        {
            string arquivo = Path.GetTempFileName();
            File.WriteAllBytes(arquivo, Ambiente.PdfSimples());
            Ambiente.ResponderDialogo(true);

            byte[] assinado = new iTextClass().AssinarPDF(arquivo, "Revisão", "Recife");

            ConferirAssinado(assinado, "Revisão", "Recife");
        }

        [Fact]
        public void AssinaBytesDoDocumento()
        {
            Ambiente.ResponderDialogo(true);

            byte[] assinado = new iTextClass().AssinarPDF(Ambiente.PdfSimples(), "Aprovação", "Natal");

            ConferirAssinado(assinado, "Aprovação", "Natal");
        }

        [Fact]
        public void AssinaArquivoEmOutroArquivo()
        {
            string origem = Path.GetTempFileName(), destino = origem + ".assinado.pdf";
            File.WriteAllBytes(origem, Ambiente.PdfSimples());
            Ambiente.ResponderDialogo(true);

            new iTextClass().Sign(origem, destino);

            // Sign takes no reason or location, so the test expects the fixed pair Motivo and
            // Fortaleza.
            ConferirAssinado(File.ReadAllBytes(destino), "Motivo", "Fortaleza");
        }

        [Fact]
        public void DialogoCanceladoNaoAssina()
        {
            string origem = Path.GetTempFileName(), destino = origem + ".assinado.pdf";
            File.WriteAllBytes(origem, Ambiente.PdfSimples());

            Ambiente.ResponderDialogo(false);
            Assert.Null(new iTextClass().AssinarPDF(Ambiente.PdfSimples(), "Motivo", "Local"));
            Ambiente.ResponderDialogo(false);
            new iTextClass().Sign(origem, destino);
            // The cancelled file call must leave no output behind, not even an empty file.
            Assert.False(File.Exists(destino));
        }
    }
}
