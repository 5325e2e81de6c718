/*
 * xUnit tests for the SignaturaCL component. Most of them run the two-step signing flow.
 * GetBytesToSign writes a prepared PDF and the bytes to sign, the test signs those bytes as a
 * detached CMS with a test certificate, and AddCMS or GetSignedPdf puts that CMS into the PDF.
 * PVerify then checks the result, and the tests read its XML and message. xUnit builds a new
 * instance for each test, so each test has its own temp directory, RSA certificate and component.
 * That certificate is trusted as a current-user root from the constructor until Dispose. Other
 * tests check the error answers and the config and subject readers.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using SignaturaCL;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Xunit;

namespace SignaturaCL.Tests
{
    public class SignaturaCLTests : IDisposable
    {
        /// <summary>
        /// Absolute font file path that Settings passes as UseFontName, so it points at a real font
        /// only where this file exists on the test machine.
        /// </summary>
        const string DejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        /// <summary>
        /// Field initialisers run once per test instance, so files from one test never meet
        /// another's, and Dispose deletes everything under this directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("signaturacl").FullName;
        readonly X509Certificate2 cert = MakeCertificate();
        readonly ISignaturaCL component = new SignaturaCLClass();

        public SignaturaCLTests()
        {
            // Adding the certificate to the current user's root store lets PVerify build a trusted
            // chain for signatures made with it, while a fresh MakeCertificate signer is left
            // untrusted.
            Trust(true);
        }

        public void Dispose()
        {
            // The certificate leaves the store before the directory goes, so each test's trust
            // entry lasts only for that test.
            Trust(false);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// PVerify checks the signer's chain: while a test runs, its certificate is a root that this user trusts.
        /// </summary>
        void Trust(bool trusted)
        {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // Loading from RawData gives a certificate without the private key, so the root
                // store receives only the public certificate, and Remove finds the same one again.
                X509Certificate2 root = X509CertificateLoader.LoadCertificate(cert.RawData);
                if (trusted) store.Add(root); else store.Remove(root);
            }
        }

        string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        static X509Certificate2 MakeCertificate()
        {
            RSA key = RSA.Create(2048);
            // The subject carries SN, G, T and INN beside CN, and
            // ConfigValuesAndSubjectFieldsAreRead reads those back through GetOID, with Cyrillic
            // values included.
            CertificateRequest request = new CertificateRequest("CN=Иванов Иван, SN=Иванов, G=Иван, T=Директор, INN=007701234567", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity starts a day back, so the certificate is already valid when it signs and is
            // checked moments later.
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        /// <summary>
        /// A one-page PDF of a little over 1024 bytes, the least that PVerify reads.
        /// </summary>
        static byte[] MakePdf()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Document document = new Document(PageSize.A4);
                PdfWriter.GetInstance(document, ms);
                document.Open();
                // Twenty lines of text push the document past the 1024-byte least that PVerify
                // reads.
                for (int i = 1; i <= 20; i++)
                    document.Add(new Paragraph("Test document for SignaturaCL, line " + i));
                document.Close();
                return ms.ToArray();
            }
        }

        static PDFSettings Settings(string signatureName = "Signature1")
        {
            // The default name Signature1 is the name the verification tests look for in PVerify's
            // XML.
            return new PDFSettings { UseFontName = DejaVu, signatureName = signatureName };
        }

        byte[] DetachedCms(string bytesToSign, X509Certificate2 signer)
        {
            // The true flag makes the CMS detached, so it signs the .bin bytes without carrying
            // them. A null signer falls back to the trusted test certificate.
            SignedCms cms = new SignedCms(new ContentInfo(File.ReadAllBytes(bytesToSign)), true);
            cms.ComputeSignature(new CmsSigner(signer ?? cert));
            return cms.Encode();
        }

        /// <summary>
        /// GetBytesToSign into name.tmp.pdf and name.bin, and the client's CMS over them into name.p7s.
        /// </summary>
        void Prepare(byte[] pdf, PDFSettings settings, string name, X509Certificate2 signer = null)
        {
            string err;
            // The certificate goes in as DER bytes, and on failure err becomes the assertion
            // message.
            Assert.True(SignaturaCLClass.GetBytesToSign(settings, "local", pdf, cert.Export(X509ContentType.Cert), PathOf(name + ".tmp.pdf"), PathOf(name + ".bin"), out err), err);
            File.WriteAllBytes(PathOf(name + ".p7s"), DetachedCms(PathOf(name + ".bin"), signer));
        }

        string AddCmsConfig(string pdf, string cms, string signatureName, string save)
        {
            // Builds the flat tag sequence, with no root element, that betweenStrings reads values
            // from.
            return "<PDFFileName>" + pdf + "</PDFFileName><CMSFileName>" + cms + "</CMSFileName><SignatureName>" + signatureName + "</SignatureName><SaveFileName>" + save + "</SaveFileName>";
        }

        /// <summary>
        /// Prepare, then AddCMS into name.pdf: the signed PDF's path.
        /// </summary>
        string Sign(byte[] pdf, PDFSettings settings, string name, X509Certificate2 signer = null)
        {
            Prepare(pdf, settings, name, signer);
            string info;
            // The signature name must be the one given to Prepare's settings, since AddCMS fails
            // with an error for a name it doesn't find (see AddCMSAnswersItsErrors).
            Assert.True(component.AddCMS(AddCmsConfig(PathOf(name + ".tmp.pdf"), PathOf(name + ".p7s"), settings.signatureName, PathOf(name + ".pdf")), out info), info);
            return PathOf(name + ".pdf");
        }

        bool Verify(string pdf, out string xml, out string message, string signedData = "")
        {
            // With a non-empty SignedDataFileName, PVerify also writes the signed range to that
            // path plus the signer's thumbprint (see
            // PVerifyWritesTheSignedRangeUnderTheThumbprint).
            return component.PVerify("<PDFFileName>" + pdf + "</PDFFileName><SignedDataFileName>" + signedData + "</SignedDataFileName>", out xml, out message);
        }

        [Fact]
        public void SignedPdfVerifies()
        {
            string xml, message;
            Assert.True(Verify(Sign(MakePdf(), Settings(), "signed"), out xml, out message), xml);
            Assert.Contains("IsValid=\"True\"", xml);
            Assert.Contains("CountSignatures=\"1\"", xml);
            Assert.Contains("подпись прошла проверку: Да", message);
        }

        [Fact]
        public void SigningWritesOverLargerOlderFiles()
        {
            // Both output paths already hold 100000 zero bytes, more than the signed PDF.
            // Verification passes only if the new files replace them whole.
            File.WriteAllBytes(PathOf("again.tmp.pdf"), new byte[100000]);
            File.WriteAllBytes(PathOf("again.pdf"), new byte[100000]);

            string xml, message;
            Assert.True(Verify(Sign(MakePdf(), Settings(), "again"), out xml, out message), xml);
            // The space before True is matched as the component writes it.
            Assert.Contains("SignatureCoversWholeDocument=\" True\"", xml);
        }

        [Fact]
        public void SaveTextWritesOrAnswersTheError()
        {
            Assert.Equal("OK", component.SaveText(PathOf("note.txt"), "Привет"));
            Assert.Equal("Привет", File.ReadAllText(PathOf("note.txt")));

            string missing = PathOf("no-such-folder/note.txt");
            // A missing folder makes SaveText answer with text that contains the path, and no file
            // is created.
            string answer = component.SaveText(missing, "Привет");
            Assert.Contains(missing, answer);
            Assert.False(File.Exists(missing));
        }

        [Fact]
        public void PrepareCMSAnswersItsErrorsBeforeSigning()
        {
            File.WriteAllBytes(PathOf("doc.pdf"), MakePdf());
            File.WriteAllBytes(PathOf("cert.cer"), cert.Export(X509ContentType.Cert));
            string files = "<CertificateFileName>" + PathOf("cert.cer") + "</CertificateFileName><TmpFileName>" + PathOf("prepared.pdf") + "</TmpFileName><SaveFileName>" + PathOf("tosign.bin") + "</SaveFileName>";
            string info;

            // Each of the three configs fails at its own check, with its own error text, and the
            // asserts after them confirm that neither output file was written.
            Assert.False(component.PrepareCMS("<PDFFileName>" + PathOf("missing.pdf") + "</PDFFileName>" + files, out info));
            Assert.StartsWith("<Error>not found " + PathOf("missing.pdf"), info);

            Assert.False(component.PrepareCMS("<PDFFileName>" + PathOf("doc.pdf") + "</PDFFileName>" + files + "<LTP>licence</LTP>", out info));
            Assert.StartsWith("<Error>Обновите приложение</Error>", info);

            Assert.False(component.PrepareCMS("<PDFFileName>" + PathOf("doc.pdf") + "</PDFFileName>" + files + "<Client>client</Client>", out info));
            Assert.StartsWith("<Error>Отсутствует лицензия для подписания PDF</Error>", info);

            Assert.False(File.Exists(PathOf("prepared.pdf")));
            Assert.False(File.Exists(PathOf("tosign.bin")));
        }

        [Fact]
        public void SecondSignatureIsAppendedAndBothVerify()
        {
            string first = Sign(MakePdf(), Settings(), "first");
            // The second signature is prepared from the already signed PDF under a new field name.
            // Both signatures must still verify afterwards.
            string second = Sign(File.ReadAllBytes(first), Settings("Signature2"), "second");

            string xml, message;
            Assert.True(Verify(second, out xml, out message), xml);
            Assert.Contains("CountSignatures=\"2\"", xml);
            Assert.Contains("SignatureName=\"Signature1\"", xml);
            Assert.Contains("SignatureName=\"Signature2\"", xml);
            Assert.Equal(2, Regex.Matches(xml, "IsValid=\"True\"").Count);
            Assert.DoesNotContain("IsValid=\"False\"", xml);
        }

        [Fact]
        public void PVerifyFailsWhenAnySignerIsNotTrusted()
        {
            // A fresh certificate that is not in the root store signs here, so PVerify fails and
            // its message says Нет.
            string untrusted = Sign(MakePdf(), Settings(), "untrusted", MakeCertificate());
            string xml, message;
            Assert.False(Verify(untrusted, out xml, out message), xml);
            Assert.Contains("подпись прошла проверку: Нет", message);

            // Adding a trusted second signature doesn't clear the first failure: PVerify as a
            // whole still answers false.
            string second = Sign(File.ReadAllBytes(untrusted), Settings("Signature2"), "second");
            Assert.False(Verify(second, out xml, out message), xml);
            // The [^>]* keeps each name and its IsValid inside one XML element, which ties the
            // result to that signature.
            Assert.Matches("SignatureName=\"Signature1\"[^>]*IsValid=\"False\"", xml);
            Assert.Matches("SignatureName=\"Signature2\"[^>]*IsValid=\"True\"", xml);
        }

        [Fact]
        public void CertifiedPdfTakesNoNewSignature()
        {
            PDFSettings settings = Settings();
            // A certification level that allows no changes makes GetBytesToSign refuse any later
            // signature, with the message checked below.
            settings.CertificationLevel = PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED;
            string certified = Sign(MakePdf(), settings, "certified");

            string err;
            Assert.False(SignaturaCLClass.GetBytesToSign(Settings("Signature2"), "local", File.ReadAllBytes(certified), cert.Export(X509ContentType.Cert), PathOf("next.tmp.pdf"), PathOf("next.bin"), out err));
            Assert.Equal("Документ был сертифицирован. Невозможно добавить новую подпись", err);
        }

        [Fact]
        public void PVerifyRefusesWhatIsNotASignedPdf()
        {
            string xml, message;
            Assert.False(Verify(PathOf("missing.pdf"), out xml, out message));
            Assert.Contains("File not found", message);

            // Short files and unsigned PDFs get the same message, but a missing file gets its own.
            File.WriteAllBytes(PathOf("small.pdf"), new byte[100]);
            Assert.False(Verify(PathOf("small.pdf"), out xml, out message));
            Assert.Contains("File is not signed PDF", message);

            File.WriteAllBytes(PathOf("unsigned.pdf"), MakePdf());
            Assert.False(Verify(PathOf("unsigned.pdf"), out xml, out message));
            Assert.Contains("File is not signed PDF", message);
        }

        [Fact]
        public void PVerifyFindsAChangedByteInTheSignedRange()
        {
            string signed = Sign(MakePdf(), Settings(), "signed");
            byte[] pdf = File.ReadAllBytes(signed);
            // Flipping one bit inside the signed range leaves the structure readable but breaks
            // the digest, so IsValid turns False.
            pdf[11] ^= 1; // in the binary comment after the header, inside the first range
            File.WriteAllBytes(PathOf("changed.pdf"), pdf);

            string xml, message;
            Assert.False(Verify(PathOf("changed.pdf"), out xml, out message));
            Assert.Contains("IsValid=\"False\"", xml);
            Assert.Contains("подпись прошла проверку: Нет", message);
        }

        [Fact]
        public void PVerifyWritesTheSignedRangeUnderTheThumbprint()
        {
            string signed = Sign(MakePdf(), Settings(), "signed");

            string xml, message;
            Assert.True(Verify(signed, out xml, out message, PathOf("range")), xml);
            // The range PVerify writes out must match byte for byte the .bin that the CMS signed.
            Assert.Equal(File.ReadAllBytes(PathOf("signed.bin")), File.ReadAllBytes(PathOf("range." + cert.Thumbprint)));
        }

        [Fact]
        public void AddCMSAnswersItsErrors()
        {
            Prepare(MakePdf(), Settings(), "prepared");
            string info;

            Assert.False(component.AddCMS(AddCmsConfig(PathOf("missing.pdf"), PathOf("prepared.p7s"), "", PathOf("signed.pdf")), out info));
            Assert.StartsWith("<Error>FilePDF not found:", info);

            Assert.False(component.AddCMS(AddCmsConfig(PathOf("prepared.tmp.pdf"), PathOf("missing.p7s"), "", PathOf("signed.pdf")), out info));
            Assert.StartsWith("<Error>FileCMS not found:", info);

            // A signature name that is not in the prepared PDF fails with an error and leaves a
            // .log file beside the save path.
            Assert.False(component.AddCMS(AddCmsConfig(PathOf("prepared.tmp.pdf"), PathOf("prepared.p7s"), "NoSuchSignature", PathOf("signed.pdf")), out info));
            Assert.StartsWith("<Error>", info);
            Assert.True(File.Exists(PathOf("signed.pdf.log")));
        }

        [Fact]
        public void UnsignedPdfWithContainerGivesItsByteRange()
        {
            byte[] hash;
            // Only the written file is checked here: its content starts like a PDF and holds a
            // /ByteRange. The hash out value is not examined.
            Assert.True(SignaturaCLClass.GetUnsignedPdfWithSignatureContainer(MakePdf(), PathOf("tosign.bin"), out hash));
            string bytes = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(PathOf("tosign.bin")));
            Assert.StartsWith("%PDF-", bytes);
            Assert.Contains("/ByteRange", bytes);
        }

        [Fact]
        public void GetSignedPdfPutsTheCmsIntoThePreparedPdf()
        {
            // These settings give no signatureName, and GetSignedPdf takes none, yet the result
            // still verifies.
            Prepare(MakePdf(), new PDFSettings { UseFontName = DejaVu }, "prepared");
            File.WriteAllBytes(PathOf("signed.pdf"), SignaturaCLClass.GetSignedPdf(File.ReadAllBytes(PathOf("prepared.tmp.pdf")), File.ReadAllBytes(PathOf("prepared.p7s"))));

            string xml, message;
            Assert.True(Verify(PathOf("signed.pdf"), out xml, out message), xml);
            Assert.Contains("IsValid=\"True\"", xml);
        }

        [Fact]
        public void ConfigValuesAndSubjectFieldsAreRead()
        {
            string config = "<PDFFileName>a.pdf</PDFFileName><SignatureSize>20000</SignatureSize><NumberPage>x</NumberPage>";
            Assert.Equal("a.pdf", SignaturaCLClass.betweenStrings(config, "<PDFFileName>", "</PDFFileName>"));
            // A tag missing from the config gives an empty string.
            Assert.Equal("", SignaturaCLClass.betweenStrings(config, "<Reason>", "</Reason>"));
            Assert.Equal(20000, SignaturaCLClass.getInt(config, "<SignatureSize>", "</SignatureSize>", 10000));
            // getInt returns the default both when the tag holds no number (x gives 7) and when
            // the tag is absent (llx gives 1).
            Assert.Equal(7, SignaturaCLClass.getInt(config, "<NumberPage>", "</NumberPage>", 7));
            Assert.Equal(1, SignaturaCLClass.getInt(config, "<llx>", "</llx>", 1));

            string subject = cert.Subject;
            Assert.Equal("007701234567", SignaturaCLClass.GetOID(subject, "INN"));
            Assert.Equal("Иванов", SignaturaCLClass.GetOID(subject, "SN"));
            Assert.Equal("Иванов Иван", SignaturaCLClass.GetOID(subject, "CN"));
            // A key that is not in the subject gives an empty string.
            Assert.Equal("", SignaturaCLClass.GetOID(subject, "E"));
        }
    }
}
