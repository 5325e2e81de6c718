/*
 * Declares a COM-visible interface whose four methods take string input and return text or a
 * success flag with output strings, plus two public-field data classes, one for certificate
 * details and one for PDF signature settings with preset values.
 */
using System;
using System.Runtime.InteropServices;

namespace SignaturaCL
{
    /// <summary>
    /// ComVisible(true) exposes this interface to COM clients.
    /// </summary>
    [ComVisible(true)]
    public interface ISignaturaCL
    {
        string SaveText(string FileName, string text);

        /// <summary>
        /// C# requires every implementation to assign info before returning, so callers always get
        /// a value, whether the flag is true or false.
        /// </summary>
        bool PrepareCMS(string config, out string info);

        bool AddCMS(string config, out string info);

        /// <summary>
        /// Any implementation must assign both xml and message before it returns.
        /// </summary>
        bool PVerify(string config, out string xml, out string message);
            }
    public class CertInformation
    {
        public bool isQual;
        /// <summary>
        /// String fields start empty rather than null, while the bool and DateTime fields keep
        /// their type defaults.
        /// </summary>
        public string isQualText = "";
        public DateTime NotBefore;
        public DateTime NotAfter;
        public string SKI = "";
        public string AKI = "";
        public string SerialNumber = "";
        public string Subject = "";
        public string SubjectName = "";
        public string Thumbprint = "";
        public string Issuer = "";
        public string IssuerName = "";
        public string PublicKeyOid = "";
        public string PublicKeyAlgorithm = "";

    }

    public class PDFSettings
    {
        public bool signature2;

        /// <summary>
        /// These initial values apply whenever a caller leaves a field unset, for example a
        /// signatureSize of 8192.
        /// </summary>
        public int numberPage = 1;
        public string reason = "";
        public string location = "";
        public string contact = "";

        public int signatureSize = 8192;

        public string signatureName = "Signature1";

        public bool UseAppCoordinates = false;
        public bool UseRoundRect = false;
        public int UseFontSize = 0;
        public int rectColorR;
        public int rectColorG;
        public int rectColorB;

        public int CertificationLevel;

        public string SignatureGraphicFile = "";

        public int llx = 1;
        public int lly = 1;
        public int urx = 570;
        public int ury = 50;

        public string useText = "";
        public string UseFontName = "";

    }

}
