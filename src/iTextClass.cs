/*
 * Signs PDF documents with certificates the user picks from the current user's personal Windows
 * certificate store, using iTextSharp for the PDF work and BouncyCastle to parse the certificate.
 * All three methods follow the same steps. They open the store and show a selection dialog of
 * time-valid certificates. Then, for each chosen certificate, they read the source PDF, add an
 * encryption dictionary, place a visible signature box on page one and write a detached CMS
 * signature using SHA-256. The two AssinarPDF overloads differ only in taking a path or a byte
 * array, and both return the signed bytes; Sign writes to a file with fixed appearance text and
 * reports signing errors on the console instead of throwing them.
 */
using iTextSharp.text;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using iTextSharp.text.pdf;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace DeskTAD
{
    public class iTextClass
    {
        /// <summary>
        /// Returns the signed PDF as bytes, or null when the user selects no certificate. With
        /// several certificates selected, each one signs the unmodified original separately and
        /// only the bytes from the last pass are returned, so the signatures are not combined into
        /// one document.
        /// </summary>
        public byte[] AssinarPDF(string originalFile, string motivo = "", string local = "")
        {
            byte[] buffer = null;
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            // OpenExistingOnly makes the open fail rather than create the store when it is absent,
            // and ReadOnly is enough because certificates are only listed here.
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);

            // Passing true to Find keeps only certificates that are valid at the current time and
            // whose chain also validates; the dialog returns the user's picks, which is an empty
            // collection if nothing is chosen or the dialog is cancelled.
            X509Certificate2Collection certificates = 
                                      X509Certificate2UI.SelectFromCollection(
                                      store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true),
                                      "Certificados Instalados", 
                                      "Selecione um certificado na lista abaixo.", 
                                      X509SelectionFlag.MultiSelection);

            foreach (X509Certificate2 selectedCert in certificates)
            {
                try
                {
                    PdfReader reader = new PdfReader(originalFile);
                    // might use FileStream to write the output to a file...
                    MemoryStream output = new MemoryStream();

                    // CreateSignature - versão antiga da biblioteca iTextSharp
                    // atualizada para PdfStamper.CreateSignature
                    PdfStamper pdfStamper = PdfStamper.CreateSignature(reader, output, '\0');

                    // The user password is empty, so the result still opens without a prompt,
                    // while the permission flags allow printing and copying only.
                    pdfStamper.SetEncryption(true, "", null, PdfWriter.ALLOW_PRINTING | PdfWriter.ALLOW_COPY);

                    try
                    {
                        // BouncyCastle to create a certificate from a byte array
                        X509CertificateParser objCP = new X509CertificateParser();
                        // The chain holds only the selected certificate itself, so no intermediate
                        // or root certificates are embedded in the signature.
                        X509Certificate[] chain =
                                        new X509Certificate[]{objCP.ReadCertificate(selectedCert.RawData)};

                        // iTextSharp to create a signature based on X509Certificate
                        IExternalSignature signature = 
                            new X509Certificate2Signature(selectedCert, "SHA-256");

                        PdfSignatureAppearance signatureAppearance = pdfStamper.SignatureAppearance;
                        signatureAppearance.Reason = motivo;
                        signatureAppearance.Location = local;
                        // The box runs from (20, 10) to (170, 60) in PDF points from the page's
                        // lower-left corner, a 150 by 50 area on page 1, in a field named Signed;
                        // DESCRIPTION mode fills it with text and no image.
                        signatureAppearance.SetVisibleSignature(new Rectangle(20, 10, 170, 60), 1, "Signed");
                        signatureAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;

                        // No CRL list, OCSP client or timestamp authority is passed, and an
                        // estimated size of 0 leaves iText to choose how much space to reserve for
                        // the signature.
                        MakeSignature.SignDetached(signatureAppearance, signature, chain, null, null, null, 0, CryptoStandard.CMS);
                        // The MemoryStream is read only after signing has finished, so the buffer
                        // holds the complete signed PDF; a later successful certificate in the
                        // loop overwrites it.
                        buffer = output.ToArray();
                    }
                    catch (Exception ex) when (!(ex is CryptographicException))
                    {
                        // A CryptographicException goes on to the handler below; any other error
                        // is rethrown with its message.
                        throw new Exception(ex.Message);
                    }
                    finally
                    {
                        if (reader != null)
                            reader.Close();
                        if (pdfStamper != null)
                            pdfStamper.Close();
                        if (output != null)
                            output.Close();
                    }
                }
                catch (CryptographicException)
                {
                    // Catches a CryptographicException from the inner block and from the setup
                    // steps before it, replaces it with a Portuguese message and ends the loop, so
                    // any certificates later in the selection are not used.
                    throw new Exception("Dados não puderam ser escritos com o certificado selecionado.");
                }
            }     
   
            store.Close();
            // Null here means no certificate was chosen in the dialog.
            return buffer; 
        }

        /// <summary>
        /// Same flow as the path overload, except that PdfReader parses the PDF from the given byte
        /// array, which is read again for each selected certificate.
        /// </summary>
        public byte[] AssinarPDF(byte[] originalFile, string motivo = "", string local = "")
        {
            byte[] buffer = null;
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            X509Certificate2Collection certificates = X509Certificate2UI.SelectFromCollection(store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true), "Certificados Instalados", "Selecione um certificado na lista abaixo.", X509SelectionFlag.MultiSelection);

            foreach (X509Certificate2 selectedCert in certificates)
            {
                try
                {
                    PdfReader reader = new PdfReader(originalFile);
                    // might use FileStream to write the output to a file...
                    MemoryStream output = new MemoryStream();

                    // CreateSignature - versão antiga da biblioteca iTextSharp
                    // atualizada para PdfStamper.CreateSignature
                    PdfStamper pdfStamper = PdfStamper.CreateSignature(reader, output, '\0');

                    pdfStamper.SetEncryption(true, "", null, PdfWriter.ALLOW_PRINTING | PdfWriter.ALLOW_COPY);

                    try
                    {
                        // BouncyCastle to create a certificate from a byte array
                        X509CertificateParser objCP = new X509CertificateParser();
                        X509Certificate[] chain =
                                        new X509Certificate[]{objCP.ReadCertificate(selectedCert.RawData)};

                        // iTextSharp to create a signature based on X509Certificate
                        IExternalSignature signature =
                            new X509Certificate2Signature(selectedCert, "SHA-256");

                        PdfSignatureAppearance signatureAppearance = pdfStamper.SignatureAppearance;
                        signatureAppearance.Reason = motivo;
                        signatureAppearance.Location = local;
                        signatureAppearance.SetVisibleSignature(new Rectangle(20, 10, 170, 60), 1, "Signed");
                        signatureAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;

                        MakeSignature.SignDetached(signatureAppearance, signature, chain, null, null, null, 0, CryptoStandard.CMS);
                        buffer = output.ToArray();
                    }
                    catch (Exception ex) when (!(ex is CryptographicException))
                    {
                        // Only the message is carried over; the original exception type and stack
                        // trace do not reach the caller.
                        throw new Exception(ex.Message);
                    }
                    finally
                    {
                        if (reader != null)
                            reader.Close();
                        if (pdfStamper != null)
                            pdfStamper.Close();
                        if (output != null)
                            output.Close();
                    }
                }
                catch (CryptographicException)
                {
                    throw new Exception("Dados não puderam ser escritos com o certificado selecionado.");
                }
            }
            
            store.Close();

            return buffer;
        }

        /// <summary>
        /// Writes the signed PDF to outPdfFile instead of returning it, and uses hard-coded reason,
        /// location and contact text. With several certificates selected, each pass recreates the
        /// output file from pdfFile, so the file on disk reflects only the last pass.
        /// </summary>
        public void Sign(string pdfFile, string outPdfFile)
        {
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            X509Certificate2Collection certificates = X509Certificate2UI.SelectFromCollection(store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true), "Certificados Instalados", "Selecione um certificado na lista abaixo.", X509SelectionFlag.MultiSelection);

            foreach (X509Certificate2 selectedCert in certificates)
            {
                try
                {
                    PdfReader reader = new PdfReader(pdfFile);
                    // FileMode.Create overwrites any existing file at this path.
                    FileStream output = new FileStream(outPdfFile, FileMode.Create);

                    // CreateSignature - versão antiga da biblioteca iTextSharp
                    // atualizada para PdfStamper.CreateSignature
                    PdfStamper pdfStamper = PdfStamper.CreateSignature(reader, output, '\0');

                    pdfStamper.SetEncryption(true, "", null, PdfWriter.ALLOW_PRINTING | PdfWriter.ALLOW_COPY);

                    try
                    {
                        // BouncyCastle to create a certificate from a byte array
                        X509CertificateParser objCP = new X509CertificateParser();
                        X509Certificate[] chain =
                                        new X509Certificate[]{objCP.ReadCertificate(selectedCert.RawData)};

                        // iTextSharp to create a signature based on X509Certificate
                        IExternalSignature signature = new X509Certificate2Signature(selectedCert, "SHA-256");

                        PdfSignatureAppearance signatureAppearance = pdfStamper.SignatureAppearance;
                        signatureAppearance.Reason = "Motivo";
                        signatureAppearance.Location = "Fortaleza";
                        signatureAppearance.Contact = "contato@example.com";
                        signatureAppearance.SetVisibleSignature(new Rectangle(20, 10, 170, 60), 1, "Signed");
                        signatureAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;

                        MakeSignature.SignDetached(signatureAppearance, signature, chain, null, null, null, 0, CryptoStandard.CMS);
                    }
                    catch (Exception ex)
                    {
                        // This catch takes every exception, CryptographicException included, so
                        // errors during signing are only written to the console and never
                        // rethrown; the caller gets no indication of whether a file was produced.
                        Console.WriteLine(ex.Message, 1);
                        // The FileStream is closed first, as the file can't be deleted while it is open.
                        output.Close();
                        // Removing the partly written output means a failed pass leaves no file
                        // behind.
                        File.Delete(outPdfFile);
                    }
                    finally
                    {
                        if (reader != null)
                            reader.Close();
                        if (pdfStamper != null)
                            pdfStamper.Close();
                        if (output != null)
                            output.Close();
                    }
                }
                catch (CryptographicException)
                {
                    // Reached only for a CryptographicException raised outside the inner try, for
                    // example while creating the reader, the output stream or the stamper.
                    throw new Exception("Dados não puderam ser escritos com o certificado selecionado.");
                }
            }

            store.Close();
        }
    }
}
