using iTextSharp.text;
using iTextSharp.text.pdf;
using SignaturaCL;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace SignaturaCL.Tests
{
    public class SigningTests : IDisposable
    {
        const string DejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        readonly string dir = Directory.CreateTempSubdirectory("signaturacl").FullName;
        readonly X509Certificate2 cert = MakeCertificate();
        readonly ISignaturaCL component = new SignaturaCLClass();

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        static X509Certificate2 MakeCertificate()
        {
            RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=Иванов Иван, SN=Иванов, G=Иван, T=Директор, INN=007701234567", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        static byte[] MakePdf()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Document document = new Document(PageSize.A4);
                PdfWriter.GetInstance(document, ms);
                document.Open();
                document.Add(new Paragraph("Test document for SignaturaCL"));
                document.Close();
                return ms.ToArray();
            }
        }

        static PDFSettings Settings()
        {
            return new PDFSettings { UseFontName = DejaVu };
        }

        byte[] DetachedCms(string bytesToSign)
        {
            SignedCms cms = new SignedCms(new ContentInfo(File.ReadAllBytes(bytesToSign)), true);
            cms.ComputeSignature(new CmsSigner(cert));
            return cms.Encode();
        }

        /// <summary>
        /// GetBytesToSign, the client's detached CMS, then AddCMS: the signed PDF's path.
        /// </summary>
        string Sign(byte[] pdf, PDFSettings settings, string name)
        {
            string err;
            Assert.True(SignaturaCLClass.GetBytesToSign(settings, "local", pdf, cert.Export(X509ContentType.Cert), PathOf(name + ".tmp.pdf"), PathOf(name + ".bin"), out err), err);
            File.WriteAllBytes(PathOf(name + ".p7s"), DetachedCms(PathOf(name + ".bin")));

            string info;
            bool added = component.AddCMS("<PDFFileName>" + PathOf(name + ".tmp.pdf") + "</PDFFileName><CMSFileName>" + PathOf(name + ".p7s") + "</CMSFileName><SignatureName>" + settings.signatureName + "</SignatureName><SaveFileName>" + PathOf(name + ".pdf") + "</SaveFileName>", out info);
            Assert.True(added, info);
            return PathOf(name + ".pdf");
        }

        bool Verify(string pdf, out string xml)
        {
            string message;
            return component.PVerify("<PDFFileName>" + pdf + "</PDFFileName>", out xml, out message);
        }

        [Fact]
        public void SignedPdfVerifies()
        {
            string xml;
            Assert.True(Verify(Sign(MakePdf(), Settings(), "signed"), out xml), xml);
            Assert.Contains("IsValid=\"True\"", xml);
            Assert.Contains("CountSignatures=\"1\"", xml);
        }
    }
}
