// Stand-in for iTextSharp 5, which is not served here: only the types and members that
// src/iTextClass.cs calls, under iTextSharp 5's namespaces and names. All the PDF work is handed
// on to the served port iTextSharp.LGPLv2.Core (alias lgpl).
extern alias lgpl;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Porta = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text
{
    public class Rectangle
    {
        internal readonly lgpl::iTextSharp.text.Rectangle porta;

        public Rectangle(float llx, float lly, float urx, float ury)
        {
            porta = new lgpl::iTextSharp.text.Rectangle(llx, lly, urx, ury);
        }
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        internal readonly Porta.PdfReader porta;

        public PdfReader(string filename) { porta = new Porta.PdfReader(filename); }
        public PdfReader(byte[] pdfIn) { porta = new Porta.PdfReader(pdfIn); }
        public void Close() { porta.Close(); }
    }

    public class PdfWriter
    {
        public const int ALLOW_PRINTING = Porta.PdfWriter.ALLOW_PRINTING;
        public const int ALLOW_COPY = Porta.PdfWriter.ALLOW_COPY;
    }

    public class PdfStamper
    {
        private readonly Porta.PdfStamper porta;

        private PdfStamper(Porta.PdfStamper porta) { this.porta = porta; }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion)
        {
            return new PdfStamper(Porta.PdfStamper.CreateSignature(reader.porta, os, pdfVersion));
        }

        public PdfSignatureAppearance SignatureAppearance
        {
            get { return new PdfSignatureAppearance(porta.SignatureAppearance); }
        }

        public void SetEncryption(bool strength, string userPassword, string ownerPassword, int permissions)
        {
            porta.SetEncryption(strength, userPassword, ownerPassword, permissions);
        }

        public void Close() { porta.Close(); }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode { DESCRIPTION }

        internal readonly Porta.PdfSignatureAppearance porta;

        internal PdfSignatureAppearance(Porta.PdfSignatureAppearance porta) { this.porta = porta; }

        public string Reason { set { porta.Reason = value; } }
        public string Location { set { porta.Location = value; } }
        public string Contact { set { porta.Contact = value; } }

        public RenderingMode SignatureRenderingMode
        {
            // The assigned value is ignored and the description mode is always set. iTextSharp 5
            // offers further rendering modes.
            set { porta.Render = Porta.PdfSignatureAppearance.SignatureRender.Description; }
        }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            porta.SetVisibleSignature(pageRect.porta, page, fieldName);
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    public interface IExternalSignature { }
    public interface ICrlClient { }
    public interface IOcspClient { }
    public interface ITsaClient { }

    public enum CryptoStandard { CMS }

    public class X509Certificate2Signature : IExternalSignature
    {
        internal readonly Porta.security.X509Certificate2Signature porta;

        public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm)
        {
            porta = new Porta.security.X509Certificate2Signature(certificate, hashAlgorithm);
        }
    }

    public static class MakeSignature
    {
        // Only the certificate's own signature is handed on: no CRL, OCSP or timestamp client
        // exists here, so those arguments are always null.
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature,
            ICollection<Org.BouncyCastle.X509.X509Certificate> chain, ICollection<ICrlClient> crlList,
            IOcspClient ocspClient, ITsaClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            // The cast throws InvalidCastException for any other IExternalSignature
            // implementation, whereas iTextSharp 5 accepts any. sigtype is ignored.
            Porta.security.MakeSignature.SignDetached(sap.porta, ((X509Certificate2Signature)externalSignature).porta,
                chain, null, null, null, estimatedSize, Porta.security.CryptoStandard.Cms);
        }
    }
}
