/*
 * Runs a two-step deferred PDF signing flow and also verifies the signatures in existing PDFs.
 * PrepareCMS reads a tag-delimited config string with betweenStrings and getInt and fills a
 * PDFSettings. It then calls GetBytesToSign, which writes a temporary PDF holding a visible field
 * with a blank, reserved signature container, plus a second file holding the byte-range data to be
 * signed outside this code. AddCMS later takes that temporary PDF and a detached CMS file and
 * calls PDFFile_Sign, which puts the CMS bytes into the same named field. PVerify checks every
 * signature's CMS against its byte range and reports the results as XML and as readable text.
 */
namespace SignaturaCL
{
    using com.itextpdf.text.pdf.security;
    using iTextSharp.text;
    using iTextSharp.text.io;
    using iTextSharp.text.pdf;
    using iTextSharp.text.pdf.security;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Because the class interface is ClassInterfaceType.None, COM clients reach this class only
    /// through the interfaces it implements, such as ISignaturaCL.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class SignaturaCLClass : ISignaturaCL
    {


        /// <summary>
        /// Any existing file is overwritten. On success this returns the literal "OK". Any
        /// exception is caught and its message is returned instead, so callers must compare the
        /// string rather than expect a throw.
        /// </summary>
        public string SaveText(string FileName, string text)
        {
            try
            {
                File.WriteAllText(FileName, text);
                return "OK";
            }
            catch (Exception ex)
            {

                return ex.Message;
            }
        }

        public static int GetBuild()
        {
            return 2;
        }

        //copy an input stream to an output stream without closing the streams
        public static void CopyStream(Stream input, Stream output)
        {
            // Copies 8192-byte chunks until Read returns 0. Neither stream is rewound, flushed or
            // closed here, so copying starts at the input's current position and the caller still
            // owns both streams.
            byte[] buffer = new byte[8192];
            int len;
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
        }

        /// <summary>
        /// Prepares a field with an empty container in memory and writes only the range stream to
        /// saveToFile. The prepared PDF itself stays in the MemoryStream and is disposed at the end
        /// of the using block. hash is set to null and is not assigned again.
        /// </summary>
        public static bool GetUnsignedPdfWithSignatureContainer(byte[] pdfBytes, string saveToFile, out byte[] hash)
        {
            hash = null;

            using (MemoryStream stream = new MemoryStream())
            using (PdfReader reader = new PdfReader(pdfBytes))
            using (PdfStamper stamper =
            PdfStamper.CreateSignature(reader, stream, reader.PdfVersion))
            {
                PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                // Places a 128x50 point box (36,100 to 164,150) on the last page. The field is
                // named "Signature1", which is the name GetSignedPdf looks for.
                appearance.SetVisibleSignature(new Rectangle(36, 100, 164, 150), reader.NumberOfPages, "Signature1");

                ExternalBlankSignatureContainer external =  new ExternalBlankSignatureContainer(PdfName.ADOBE_PPKLITE, PdfName.ADBE_PKCS7_DETACHED);
                
                // Reserves 8192 bytes for the Contents placeholder, so the detached CMS supplied
                // later must fit into that space.
                MakeSignature.SignExternalContainer(appearance, external, 8192);

                using (var fs = System.IO.File.Create(saveToFile))
                {
                    // The range stream is the document without the Contents placeholder, which is
                    // exactly the data a detached signature must cover.
                    CopyStream(appearance.GetRangeStream(), fs);
                }

                return true;
            }
        }

        /// <summary>
        /// Completes the signature by writing CMS_Detach into the reserved "Signature1" field. The
        /// input must be the whole prepared PDF, not the range bytes, and it must match byte for
        /// byte the file the range was taken from.
        /// </summary>
        public static byte[] GetSignedPdf(byte[] unsignedPdfWithContainer, byte[] CMS_Detach)
        {
            using (PdfReader reader = new PdfReader(unsignedPdfWithContainer))
            using (MemoryStream result = new MemoryStream())
            {
                
                IExternalSignatureContainer externalSignatureContainer = new MyExternalSignatureContainer(CMS_Detach);

                // SignDeferred finds the field's Contents placeholder, takes the bytes from the
                // container and writes the finished PDF into result.
                MakeSignature.SignDeferred(reader, "Signature1", result, externalSignatureContainer);
                return result.ToArray();
            }
        }

        /// <summary>
        /// A container that hands back a CMS that was computed in advance. ModifySigningDictionary
        /// is empty because the filter and subfilter were already written by
        /// ExternalBlankSignatureContainer when the field was prepared.
        /// </summary>
        private class MyExternalSignatureContainer : IExternalSignatureContainer
        {
            byte[] _sig;

            public MyExternalSignatureContainer(byte[] sig)
            {
                _sig = sig;
            }

            public void ModifySigningDictionary(PdfDictionary signDic)
            {
            }

            /// <summary>
            /// The data stream is ignored. The stored bytes were signed elsewhere over the range
            /// written at preparation time, so they verify only if the PDF has not changed since
            /// then.
            /// </summary>
            public byte[] Sign(Stream data)
            {
                return _sig;
            }
        }

        /// <summary>
        /// The config supplies PDFFileName and, optionally, SignedDataFileName. The method returns
        /// true only when every signature passes CheckSignature. xml builds an XML report, and
        /// message builds readable text with one block per signature and signer.
        /// </summary>
        public bool PVerify(string config, out string xml, out string message)
        {
            // This start time goes into the closing Information element, on both the success path
            // and the exception path.
            string beg = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss");

            string file = betweenStrings(config, "<PDFFileName>", "</PDFFileName>");
            string saveSIGN = betweenStrings(config, "<SignedDataFileName>", "</SignedDataFileName>");

            message = "";
            // On the early returns below, xml holds only this declaration and the error goes to
            // message.
            xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

            if (!File.Exists(file))
            {
                message = "<Error>File not found</Error>";
                return false;
            }

            bool status = false;
            bool allValid = true;
            FileInfo f = new FileInfo(file);
            // Files under 1024 bytes are rejected as unsigned before the PDF is parsed.
            if (f.Length < 1024)
            {
                message = "<Error>File is not signed PDF. Вы указали файл не содержащий электронную подпись</Error>";
                return false;
            }

            try
            {
                using PdfReader pdfReader = new PdfReader(file);
                AcroFields af = pdfReader.AcroFields;
                IList<string> names = af.GetSignatureNames();
                // A PDF with no signature fields returns false with an error in message, and
                // nothing is added to xml.
                if (names.Count == 0)
                {
                    message = "<Error>File is not signed PDF. Вы указали файл, который не содержит электронную подпись</Error>";
                    return false;
                }
                xml += "<Signatures>";

                foreach (string s in names)
                {
                    // The certification level belongs to the whole document, so every Signature
                    // element gets the same value. Revision and TotalRevisions show which
                    // incremental update each signature belongs to.
                    xml += "<Signature SignatureName=\"" + s + "\" SignatureCoversWholeDocument=\" " + af.SignatureCoversWholeDocument(s).ToString() + "\" CertificationLevel =\"" + pdfReader.GetCertificationLevel().ToString() + "\" Revision=\"" + af.GetRevision(s).ToString() + "\" TotalRevisions=\"" + af.TotalRevisions.ToString() + "\" ";

                    message = message + "\nИмя подписи: " + s;
                    PdfDictionary dic = af.GetSignatureDictionary(s);
                    byte[] contents = dic.GetAsString(PdfName.CONTENTS).GetOriginalBytes();

                    RandomAccessFileOrArray raf = pdfReader.SafeFile;

                    // Get the byte range
                    PdfArray arr = dic.GetAsArray(PdfName.BYTERANGE);
                    // ByteRange holds pairs of offset and length. For example, [0 1000 9000 500]
                    // gives bytes 0–999 followed by bytes 9000–9499, which skips the Contents gap
                    // where the CMS itself is stored.
                    using (Stream rangeStream = new RASInputStream(new RandomAccessSourceFactory().CreateRanged(raf.CreateSourceView(), arr.AsLongArray())))
                    {
                        using (MemoryStream ms = new MemoryStream((int)rangeStream.Length))
                        {
                            rangeStream.CopyTo(ms);

                            byte[] rangeBytes = ms.GetBuffer();

                            ContentInfo contentInfo = new ContentInfo(rangeBytes);
                            // The second argument, detached = true, makes SignedCms verify against
                            // the range bytes passed in as content rather than expect the content
                            // inside the CMS.
                            SignedCms signedCms = new SignedCms(contentInfo, true);
                            signedCms.Decode(contents);

                            string isValid = "";
                            try
                            {
                                // With false, .NET checks both the signature value and the signer
                                // certificates. A failure in either throws, and the catch marks
                                // this signature as invalid and keeps the reason.
                                signedCms.CheckSignature(false);
                                status = true;
                            }
                            catch (Exception e)
                            {
                                // allValid is never reset to true, so one bad signature makes the
                                // whole call return false.
                                status = false;
                                allValid = false;
                                isValid = e.Message;
                            }


                            message = message + "\nСтатус проверки - подпись прошла проверку: " + (status ? "Да" : "Нет " + isValid);

                            // The raw CMS is added as Base64 so a caller can check it again by
                            // other means.
                            xml += " IsValid=\"" + status.ToString() + "\" ErrorMsg=\"" + isValid + "\" signatureBytes=\"" + System.Convert.ToBase64String(contents) + "\" >";


                            // A CMS can hold several signers, and each one gets its own Signer
                            // element and message block.
                            SignerInfoEnumerator signers = signedCms.SignerInfos.GetEnumerator();
                            while (signers.MoveNext())
                            {
                                SignerInfo signer = signers.Current;

                                if (!string.IsNullOrEmpty(saveSIGN))
                                {
                                    // When SignedDataFileName is set, the signed range is saved as
                                    // path + "." + thumbprint. Two signatures made with the same
                                    // certificate write to the same name, so the later one
                                    // replaces the earlier.
                                    File.WriteAllBytes(saveSIGN + "." + signer.Certificate.Thumbprint, rangeBytes);
                                }
                                message = message + "\nСертификат:\nВладелец: " + signer.Certificate.Subject + "\n\nСерийный номер: " + signer.Certificate.SerialNumber + "\nОтпечаток: " + signer.Certificate.Thumbprint + "\nПериод действия: с " + signer.Certificate.NotBefore.ToString("yyyy.MM.dd HH:mm:ss") + " по " + signer.Certificate.NotAfter.ToString("yyyy.MM.dd HH:mm:ss") + " (UTC)\n\nУЦ: " + signer.Certificate.Issuer + "\n";

                                // Subject and Issuer go through SecurityElement.Escape because
                                // distinguished names can contain characters such as quotes or
                                // ampersands that would break the attribute-free element text.
                                xml += "<Signer><Subject>" + System.Security.SecurityElement.Escape(signer.Certificate.Subject) + "</Subject><SerialNumber>" + signer.Certificate.SerialNumber + "</SerialNumber><Thumbprint>" + signer.Certificate.Thumbprint + "</Thumbprint><NotBefore>" + signer.Certificate.NotBefore.ToString("yyyy.MM.dd HH:mm:ss") + "</NotBefore><NotAfter>" + signer.Certificate.NotAfter.ToString("yyyy.MM.dd HH:mm:ss") + "</NotAfter><Issuer>" + System.Security.SecurityElement.Escape(signer.Certificate.Issuer) + "</Issuer>";


                                CryptographicAttributeObjectEnumerator attributes = signer.SignedAttributes.GetEnumerator();
                                while (attributes.MoveNext())
                                {
                                    CryptographicAttributeObject attribute = attributes.Current;
                                    // Signed attributes with this OID are treated as signing time
                                    // and cast to Pkcs9SigningTime. The time is written in the
                                    // same yyyy.MM.dd HH:mm:ss format as the certificate dates.
                                    if (attribute.Oid.Value == "1.2.840.113549.1.9.5")
                                    {
                                        Pkcs9SigningTime sTime = attribute.Values[0] as Pkcs9SigningTime;
                                        message = message + "\n Дата и время подписи: " + sTime.SigningTime.ToString("yyyy.MM.dd HH:mm:ss") + " (UTC)";
                                        xml += "<SigningTime>" + sTime.SigningTime.ToString("yyyy.MM.dd HH:mm:ss") + "</SigningTime>";
                                    }
                                }
                                // The signer certificate is exported in DER form as Base64 so the
                                // caller can rebuild it.
                                xml += "<Certificate>" + System.Convert.ToBase64String(signer.Certificate.Export(X509ContentType.Cert)) + "</Certificate>";


                                xml += "</Signer>";
                                message = message + "\n\n";
                            }//while (signers.MoveNext())
                            rangeBytes = null;

                        }//using (MemoryStream ms = new MemoryStream((int)rangeStream.Length))
                    }

                    xml += "</Signature>";
                }//foreach (string s in names)

                // CountSignatures is the number of signature fields, whether or not they passed
                // verification.
                xml += "<Information CountSignatures=\"" + names.Count.ToString() + "\" Start=\"" + beg + "\" Finish=\"" + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss") + "\" />";

                xml += "</Signatures>";

                return allValid;
            }
            catch (System.Exception e)
            {

                // On any exception, message is replaced by the error text, which drops the text
                // already built for earlier signatures, and the Information element reports zero
                // signatures.
                xml += "<Error>" + e.Message + "</Error>";
                message = "<Error>" + e.Message + "</Error>";
                xml += "<Information CountSignatures=\"0\" Start=\"" + beg + "\" Finish=\"" + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss") + "\" />";
                return false;
            }
        }


        /// <summary>
        /// Returns the text between the first occurrence of start and the first occurrence of end
        /// after it. It returns "" when start is absent, and the rest of the text when end is "".
        /// For example, with the text "&lt;a&gt;5&lt;/a&gt;" and the markers "&lt;a&gt;" and
        /// "&lt;/a&gt;", p1 = 3 and p2 = 4, so the result is "5". If end is not found, p2 is -1 and
        /// Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public static string betweenStrings(string text, string start, string end)
        {
            if (text.IndexOf(start) < 0)
            {
                return "";
            }
            // Only the first occurrence of start is used, so a repeated tag always yields its
            // first value.
            int p1 = text.IndexOf(start) + start.Length;
            int p2 = text.IndexOf(end, p1);
            if (end == "") return (text.Substring(p1));
            else return text.Substring(p1, p2 - p1);
        }//public static string betweenStrings(string text, string start, string end)

        /// <summary>
        /// Returns def when the tag is missing (betweenStrings gives "") or its text does not parse
        /// as an int. For example, "&lt;FontSize&gt;abc&lt;/FontSize&gt;" gives def.
        /// </summary>
        public static int getInt(string text, string start, string end, int def)
        {
            int x;
            if (!int.TryParse(betweenStrings(text, start, end), out x)) x = def;
            return x;
        }

        /// <summary>
        /// Pads the name with two leading spaces and a trailing ", " so the first and last
        /// components also match the pattern " OID=" … ",". For example, S = "CN=A, T=B" becomes "
        /// CN=A, T=B, ", and OID "T" returns "B". Because the terminator is always present,
        /// betweenStrings cannot fail on a missing end here. A value that itself contains a comma
        /// is cut off at that comma.
        /// </summary>
        public static string GetOID(string S, string OID)
        {
            return betweenStrings("  " + S + ", ", " " + OID + "=", ",");
        }




        /// <summary>
        /// Подготовка для подписи. Добавление подписи-заглушки
        /// </summary>
        public static bool GetBytesToSign(PDFSettings settings, string IP, byte[] unsignedPdf, byte[] CertRAW, string tempPdf, string saveToFile, out string onErr)
        {
            // onErr stays empty on success. Any exception inside is caught, its message goes to
            // onErr, and the method returns false. The temporary PDF is written to tempPdf and the
            // data to sign goes to saveToFile.
            onErr = "";
            try
            {
                // Sizes below 1000 are replaced by 100000 reserved bytes. For example, 500 becomes
                // 100000, while PrepareCMS's default of 10000 passes through unchanged.
                if (settings.signatureSize < 1000) settings.signatureSize = 100000;
                using (PdfReader reader = new PdfReader(unsignedPdf))
                {

                    // A document certified with no changes allowed cannot take another signature,
                    // so the method stops here.
                    if (reader.GetCertificationLevel() == PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED)
                    {
                        onErr = "Документ был сертифицирован. Невозможно добавить новую подпись"; return false;

                    }

                    IList<String> signatures = reader.AcroFields.GetSignatureNames();
                    // signature2 is overwritten from the document itself: it is true whenever
                    // signature fields already exist, whatever value PrepareCMS set from
                    // AddNewSign.
                    if (signatures.Count == 0) settings.signature2 = false; else settings.signature2 = true;

                    using (var fs = System.IO.File.Create(tempPdf))
                    {
                        PdfStamper stamper = null;
                        // When signatures already exist, append mode (last argument true) writes
                        // an incremental update so the bytes earlier signatures cover stay
                        // unchanged. '\0' keeps the source PDF version.
                        if (settings.signature2)
                            stamper = PdfStamper.CreateSignature(reader, fs, '\0', null, true);
                        else
                            stamper = PdfStamper.CreateSignature(reader, fs, '\0');

                        PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                        // The blank container writes the Adobe.PPKLite filter and
                        // adbe.pkcs7.detached subfilter and leaves Contents as a placeholder for
                        // the external CMS.
                        IExternalSignatureContainer external = new ExternalBlankSignatureContainer(PdfName.ADOBE_PPKLITE, PdfName.ADBE_PKCS7_DETACHED);

                        appearance.CertificationLevel = settings.CertificationLevel;
                        appearance.Acro6Layers = true;
                        appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;

                        byte[] data = null;

                        // The graphic is used only when a path is set and the file exists.
                        // Otherwise the appearance stays description-only.
                        if (!string.IsNullOrEmpty(settings.SignatureGraphicFile) && File.Exists(settings.SignatureGraphicFile))
                        {
                            Image image = Image.GetInstance(settings.SignatureGraphicFile);
                            appearance.Acro6Layers = true;
                            appearance.SignatureGraphic = image;
                            appearance.Image = image;
                            appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                        }

                        appearance.Reason = settings.reason;
                        appearance.Location = settings.location;
                        appearance.Contact = settings.contact;

                        Rectangle rect = null;

                        // These are the default field coordinates in points, used when no app
                        // coordinates are requested.
                        int llx = 1;
                        int lly = 1;
                        int urx = 280;
                        int ury = 50;

                        // For an appended signature, the box comes either from the settings or
                        // from the fixed values 1,10,280,50.
                        if (settings.signature2)
                        {
                            if (settings.UseAppCoordinates)
                            {

                                llx = settings.llx;
                                lly = settings.lly;
                                urx = settings.urx;
                                ury = settings.ury;
                            }
                            else
                            {
                                llx = 1;
                                lly = 10;
                                urx = 280;
                                ury = 50;
                            }
                            rect = new Rectangle(llx, lly, urx, ury);
                        }
                        else
                        {

                            if (data != null)
                            {
                                rect = new Rectangle(300, 10, 300, 70);
                            }
                            else
                            {
                                // For a first signature, the settings' coordinates replace the
                                // defaults only when UseAppCoordinates is true.
                                if (settings.UseAppCoordinates)
                                {
                                    llx = settings.llx;
                                    lly = settings.lly;
                                    urx = settings.urx;
                                    ury = settings.ury;
                                }

                                rect = new Rectangle(llx, lly, urx, ury);
                            }
                            // This blue border is replaced below by the configured RGB colour when
                            // a certificate is supplied.
                            rect.BorderColor = iTextSharp.text.BaseColor.BLUE;
                            rect.BorderWidth = 1;
                        }


                        // The visible box, its text and the field name are set only when
                        // certificate bytes are given. Without them, SetVisibleSignature is never
                        // called, so the configured page, rectangle and signatureName are not
                        // applied.
                        if (CertRAW != null)
                        {
                            X509Certificate2 cert = new X509Certificate2(CertRAW);

                            // Page 0 means the last page of the document.
                            if (settings.numberPage == 0)
                                settings.numberPage = reader.NumberOfPages;

                            rect.Border = Rectangle.BOX;
                            rect.BorderWidth = 1;
                            rect.BorderColor = new BaseColor(settings.rectColorR, settings.rectColorG, settings.rectColorB);
                            // For a first signature, the frame is drawn straight onto the page
                            // content with corner radius 4. For an appended signature, the frame
                            // is drawn into appearance layer 0 instead, and the page content is
                            // left alone.
                            if (!settings.signature2)
                            {
                                PdfContentByte canvas1 = stamper.GetOverContent(settings.numberPage);
                                if (settings.UseRoundRect)
                                {
                                    canvas1.RoundRectangle(rect.Left, rect.Bottom, rect.Width, rect.Height, 4);
                                    canvas1.SetColorStroke(rect.BorderColor);
                                    canvas1.Stroke();
                                }
                                else
                                {
                                    canvas1.Rectangle(rect);
                                }
                            }

                            // The name set here must be passed again to AddCMS as SignatureName,
                            // because SignDeferred finds the placeholder by this name.
                            appearance.SetVisibleSignature(rect, settings.numberPage, settings.signatureName);

                            // Looks for the INN component first and then the ИНН component of the
                            // subject name.
                            string inn = GetOID(cert.GetName(), "INN").Trim();
                            if (string.IsNullOrEmpty(inn))
                            {

                                inn = GetOID(cert.GetName(), "ИНН").Trim();
                            }
                            // A 12-character value with a leading "00" keeps its last 10
                            // characters. For example, "001234567890" becomes " (ИНН 1234567890)".
                            if (!string.IsNullOrEmpty(inn) && inn.Length == 12)
                            {
                                if (inn.IndexOf("00") == 0) inn = inn.Substring(2, 10);
                                inn = " (ИНН " + inn + ")";
                            }

                            // With Acro6Layers set, layer 2 holds the descriptive text written
                            // below.
                            PdfTemplate n2 = appearance.GetLayer(2);
                            string signed = "Документ подписан электронной подписью\n" + cert.GetNameInfo(X509NameType.SimpleName, false) + inn + "\n";
                            if (settings.signature2)
                            {
                                // Layer 0 spans the whole field rectangle, so its bounding box
                                // gives the frame that is drawn around the appended signature.
                                PdfTemplate n0 = appearance.GetLayer(0);

                                float lef = n0.BoundingBox.Left;
                                float bot = n0.BoundingBox.Bottom;
                                float wid = n0.BoundingBox.Width;
                                float hei = n0.BoundingBox.Height;
                                n0.BoundingBox.Border = 5;

                                n0.SetColorFill(iTextSharp.text.BaseColor.RED);
                                n0.SetLineWidth(2);
                                if (settings.UseRoundRect)
                                {
                                    n0.RoundRectangle(lef, bot, wid, hei, 4);
                                    n0.Stroke();
                                }
                                else
                                {
                                    n0.Rectangle(lef, bot, wid, hei);
                                    n0.Stroke();
                                }
                                n0.Fill();

                            }

                            // The name text is built from the SN and G components. T, when
                            // present, is added in parentheses only if that name text is not
                            // empty.
                            string fio = (GetOID(cert.GetName(), "SN") + " " + GetOID(cert.GetName(), "G")).Trim();
                            string post = GetOID(cert.GetName(), "T");

                            if (!string.IsNullOrEmpty(fio))
                            {
                                signed = signed + "ФИО: " + fio;
                                if (!string.IsNullOrEmpty(post))
                                {
                                    signed = signed + " (" + post + ")";
                                }
                                signed += "\n";
                            }

                            // GetNameInfo with true reads the issuer's simple name rather than the
                            // subject's.
                            signed = signed + "Серийный номер: " + cert.SerialNumber + "\n"
                            + "Действует с " + cert.NotBefore.ToString("yyyy.MM.dd HH:mm:ss") + " по " + cert.NotAfter.ToString("yyyy.MM.dd HH:mm:ss") + " (UTC)\n"
                            + "УЦ: " + cert.GetNameInfo(X509NameType.SimpleName, true) + "\n";

                            float fontSize = 8;
                            // Fonts are loaded from the system Fonts folder, and UseFontName is a
                            // file name inside that folder. IDENTITY_H with embedding lets the
                            // Cyrillic text render in any viewer.
                            string FontPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts), "ARIAL.TTF");
                            if (settings.UseFontSize > 0) fontSize = settings.UseFontSize;
                            if (!string.IsNullOrEmpty(settings.UseFontName)) FontPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts), settings.UseFontName);
                            BaseFont bf = BaseFont.CreateFont(FontPath, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
                            Font font = new Font(bf, fontSize, Font.NORMAL);
                            // The text colour matches the border colour, so it follows the
                            // configured RGB values.
                            font.Color = rect.BorderColor;
                            float boxMargin = 5;
                            // The text column is inset by 5 points on every side of the field, in
                            // appearance coordinates whose origin is the field's lower-left
                            // corner.
                            Rectangle column = new Rectangle(boxMargin, boxMargin, appearance.Rect.Width - boxMargin, appearance.Rect.Height - boxMargin);

                            // A non-empty UseText replaces all of the generated certificate text.
                            if (!string.IsNullOrEmpty(settings.useText)) signed = settings.useText;
                            if (data == null)
                            {
                                if (fontSize <= 0)
                                {
                                    Rectangle boxSize = new Rectangle(column.Width, column.Height);
                                    fontSize = ColumnText.FitText(font, signed, boxSize, 12, appearance.RunDirection);
                                }
                                ColumnText ct = new ColumnText(n2) { RunDirection = appearance.RunDirection };
                                // The line leading is one point more than the font size.
                                ct.SetSimpleColumn(new Phrase(signed, font), column.Left, column.Bottom, column.Right, column.Top, fontSize + 1, Element.ALIGN_LEFT);
                                ct.Go();
                            }
                        }//if (CertRAW!=null)

                        // Reserves signatureSize bytes for Contents and finishes writing the
                        // temporary PDF. The range stream, written next, is the exact data the
                        // external signer must sign.
                        MakeSignature.SignExternalContainer(appearance, external, settings.signatureSize);
                        using (var bytesToSign = System.IO.File.Create(saveToFile))
                        {
                            CopyStream(appearance.GetRangeStream(), bytesToSign);
                        }
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {

                onErr = e.Message;
            }
            return false;
        }

        /// <summary>
        /// Добавление подписи
        /// </summary>
        public static bool PDFFile_Sign(string SignatureName, byte[] unsignedPdfWithContainer, string tmpSignedFilePDF, byte[] fileCMS, out string onErr)
        {
            // Any exception is caught. Its message goes to onErr, and a log with the stack trace
            // is written beside the output file.
            onErr = "";
            try
            {

                using (PdfReader reader = new PdfReader(unsignedPdfWithContainer))
                {


                    foreach (KeyValuePair<string, string> entry in reader.Info)
                    {
                        reader.Info.Remove(entry.Key);
                    }

                    using (var fs = System.IO.File.Create(tmpSignedFilePDF))
                    {
                        IExternalSignatureContainer external = new MyExternalSignatureContainer(fileCMS);
                        // SignatureName must match the field prepared by GetBytesToSign, and
                        // fileCMS must fit the space reserved there.
                        MakeSignature.SignDeferred(reader, SignatureName, fs, external);
                        fs.Close();
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {
                onErr = e.Message;
                // The output file may already have been created when the failure happened, so the
                // log is written beside it.
                File.WriteAllText(tmpSignedFilePDF + ".log", e.Message + "\n" + e.StackTrace);

            }
            return false;
        }


        /// <summary>
        /// Reads tag-delimited settings, checks that the input files exist, and calls
        /// GetBytesToSign. info returns either &lt;Answer&gt; with the path of the bytes to sign or
        /// &lt;Error&gt;, and both also carry &lt;DTS&gt; start and &lt;DT&gt; finish timestamps.
        /// </summary>
        public bool PrepareCMS(string config, out string info)
        {
            info = "";

            string file = betweenStrings(config, "<PDFFileName>", "</PDFFileName>");
            string saveFileName = betweenStrings(config, "<SaveFileName>", "</SaveFileName>");

            string tmpFilePDF = betweenStrings(config, "<TmpFileName>", "</TmpFileName>");


            string certFile = betweenStrings(config, "<CertificateFileName>", "</CertificateFileName>");

            string reason = betweenStrings(config, "<Reason>", "</Reason>");
            string location = betweenStrings(config, "<Location>", "</Location>");
            string contact = betweenStrings(config, "<Contacts>", "</Contacts>");
            string client_id = betweenStrings(config, "<Client>", "</Client>");
            string license = betweenStrings(config, "<LTP>", "</LTP>");
            string signatureName = betweenStrings(config, "<SignatureName>", "</SignatureName>");
            string useText = betweenStrings(config, "<UseText>", "</UseText>");

            // Missing or non-numeric numeric tags fall back to the defaults given here, such as
            // 10000 reserved bytes and page 0, which means the last page.
            int signatureSize = getInt(config, "<SignatureSize>", "</SignatureSize>", 10000);
            int numberPage = getInt(config, "<NumberPage>", "</NumberPage>", 0);
            int useSecondSignature = getInt(config, "<AddNewSign>", "</AddNewSign>", 0);
            int useCoordinates = getInt(config, "<UseAppCoordinates>", "</UseAppCoordinates>", 0);
            int useRoundRect = getInt(config, "<UseRoundRect>", "</UseRoundRect>", 0);


            int llx = getInt(config, "<llx>", "</llx>", 1);
            int lly = getInt(config, "<lly>", "</lly>", 1);
            // The coordinate defaults of 1 matter only when UseAppCoordinates is 1.
            int urx = getInt(config, "<urx>", "</urx>", 1);
            int ury = getInt(config, "<ury>", "</ury>", 1);
            int rectColorR = getInt(config, "<RectangleColorR>", "</RectangleColorR>", 0);
            int rectColorG = getInt(config, "<RectangleColorG>", "</RectangleColorG>", 0);
            int rectColorB = getInt(config, "<RectangleColorB>", "</RectangleColorB>", 0);

            DateTime start = DateTime.Now;
            if (!File.Exists(file))
            {
                info = "<Error>not found " + file + "</Error><DTS>" + start.ToString("yyyy.MM.dd HH:mm: ss.fff") + " </DTS><DT> " + System.DateTime.Now.ToString("yyyy.MM.dd HH:mm: ss.fff") + " </DT> ";
                return false;
            }
            byte[] unsignedPdf = null;
            byte[] cert = null;

            if (!File.Exists(certFile))
            {
                info = "<Error>not found " + certFile + "</Error><DTS>" + start.ToString("yyyy.MM.dd HH:mm: ss.fff") + " </DTS><DT> " + System.DateTime.Now.ToString("yyyy.MM.dd HH:mm: ss.fff") + " </DT> ";
                return false;
            }
            unsignedPdf = File.ReadAllBytes(file);
            // The certificate file is read as raw bytes and parsed by X509Certificate2 inside
            // GetBytesToSign.
            cert = File.ReadAllBytes(certFile);

            PDFSettings settings = new PDFSettings();
            settings.CertificationLevel = getInt(config, "<CertificationLevel>", "</CertificationLevel>", 0);
            settings.UseFontSize = getInt(config, "<FontSize>", "</FontSize>", 0);
            settings.UseFontName = betweenStrings(config, "<FontName>", "</FontName>");
            settings.reason = reason;
            settings.location = location;
            settings.contact = contact;


            string err = "";



            settings.signatureSize = signatureSize;
            settings.numberPage = numberPage;
            // GetBytesToSign replaces this value with whether the PDF already has signatures.
            settings.signature2 = useSecondSignature == 1;
            settings.signatureName = signatureName;
            settings.SignatureGraphicFile = betweenStrings(config, "<ImageFileName>", "</ImageFileName>");

            // Client and LTP are only checked for being present and non-empty before signing goes
            // ahead.
            if (string.IsNullOrEmpty(client_id))
            {
                info = "<Error>Обновите приложение</Error><DTS>" + start.ToString("yyyy.MM.dd HH:mm: ss.fff") + " </DTS><DT> " + System.DateTime.Now.ToString("yyyy.MM.dd HH:mm: ss.fff") + " </DT> ";
                return false;
            }
            if (string.IsNullOrEmpty(license))
            {

                info = "<Error>Отсутствует лицензия для подписания PDF</Error><DTS>" + start.ToString("yyyy.MM.dd HH:mm: ss.fff") + " </DTS><DT> " + System.DateTime.Now.ToString("yyyy.MM.dd HH:mm: ss.fff") + " </DT> ";
                return false;
            }

            // The default field name matches the default that AddCMS uses, so both steps agree
            // when SignatureName is omitted.
            if (string.IsNullOrEmpty(settings.signatureName))
            {
                settings.signatureName = "Signature1";
            }
            settings.UseAppCoordinates = useCoordinates == 1;
            settings.UseRoundRect = useRoundRect == 1;
            settings.useText = useText;
            settings.llx = llx;
            settings.lly = lly;
            settings.urx = urx;
            settings.ury = ury;
            settings.rectColorR = rectColorR;
            settings.rectColorG = rectColorG;
            settings.rectColorB = rectColorB;
            if (!GetBytesToSign(settings, "local", unsignedPdf, cert, tmpFilePDF, saveFileName, out err))
            {
                // The temporary PDF is deleted on failure so no half-prepared document is left
                // behind.
                if (File.Exists(tmpFilePDF)) File.Delete(tmpFilePDF);
                info = "<Error>" + err + "</Error><DTS>" + start.ToString("yyyy.MM.dd HH:mm: ss.fff") + " </DTS><DT> " + System.DateTime.Now.ToString("yyyy.MM.dd HH:mm: ss.fff") + " </DT> ";
                return false;
            }

            // saveFileName holds the byte-range data. The caller signs that data externally as a
            // detached CMS and passes it to AddCMS together with tmpFilePDF.
            info = "<Answer>" + saveFileName + "</Answer><DTS>" + start.ToString("yyyy.MM.dd HH:mm:ss.fff") + "</DTS><DT>" + System.DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff") + "</DT>";
            return true;
        }







        /// <summary>
        /// PDFFileName must be the temporary PDF produced by PrepareCMS, and CMSFileName the
        /// detached CMS made over the saved range. The finished PDF is written to SaveFileName.
        /// </summary>
        public bool AddCMS(string config, out string info)
        {
            info = "";

            string file = betweenStrings(config, "<PDFFileName>", "</PDFFileName>");
            string cmsFile = betweenStrings(config, "<CMSFileName>", "</CMSFileName>");
            string signatureName = betweenStrings(config, "<SignatureName>", "</SignatureName>");
            string saveFileName = betweenStrings(config, "<SaveFileName>", "</SaveFileName>");

            DateTime start = DateTime.Now;
            if (!File.Exists(file))
            {
                info = "<Error>FilePDF not found:" + file + "</Error><DTS>" + start.ToString("yyyy.MM.dd HH:mm:ss.fff") + "</DTS><DT>" + System.DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff") + "</DT>";
                return false;
            }
            if (!File.Exists(cmsFile))
            {
                info = "<Error>FileCMS not found:" + cmsFile + "</Error><DTS>" + start.ToString("yyyy.MM.dd HH:mm:ss.fff") + "</DTS><DT>" + System.DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff") + "</DT>";
                return false;
            }
            byte[] unsignedPdf = null;
            byte[] signedData = null;

            unsignedPdf = File.ReadAllBytes(file);
            signedData = File.ReadAllBytes(cmsFile);


            if (string.IsNullOrEmpty(signatureName))
            {
                signatureName = "Signature1";
            }


            string err = "";

            // On failure, PDFFile_Sign has already written a .log file next to saveFileName.
            if (!PDFFile_Sign(signatureName, unsignedPdf, saveFileName, signedData, out err))
            {
                info = "<Error>" + err + "</Error><DTS>" + start.ToString("yyyy.MM.dd HH:mm:ss.fff") + "</DTS><DT>" + System.DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff") + "</DT>";
                return false;
            }

            // On success, the answer returns the path of the signed PDF with the same start and
            // finish timestamps.
            info = "<Answer>" + saveFileName + "</Answer><DTS>" + start.ToString("yyyy.MM.dd HH:mm:ss.fff") + "</DTS><DT>" + System.DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff") + "</DT>";
            return true;


        }



    }
}
