// Stand-in for the iTextSharp 5.5 members that SignaturaCL calls and that iTextSharp.LGPLv2.Core
// (the LGPL port of iTextSharp 4.1.6, which does the PDF work) lacks. Each member hands on to the port.
// Compiled into SignaturaCL and kept internal, so that nothing outside it sees these beside the package's own.
extern alias lgpl;

using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using System;
using System.IO;

namespace com.itextpdf.text.pdf.security
{
    /// <summary>
    /// A blank signature container: reserves the room for a signature made elsewhere.
    /// </summary>
    internal class ExternalBlankSignatureContainer : IExternalSignatureContainer
    {
        private readonly PdfName filter;
        private readonly PdfName subFilter;

        public ExternalBlankSignatureContainer(PdfName filter, PdfName subFilter)
        {
            this.filter = filter;
            this.subFilter = subFilter;
        }

        public byte[] Sign(Stream data)
        {
            return new byte[0];
        }

        public void ModifySigningDictionary(PdfDictionary signDic)
        {
            signDic.Put(PdfName.Filter, filter);
            signDic.Put(PdfName.Subfilter, subFilter);
        }
    }
}

namespace iTextSharp.text.io
{
    /// <summary>
    /// Reads the parts of a file that a /ByteRange names: pairs of offset and length.
    /// </summary>
    internal class RandomAccessSourceFactory
    {
        public byte[] CreateRanged(RandomAccessFileOrArray source, long[] ranges)
        {
            using (MemoryStream result = new MemoryStream())
            {
                byte[] buffer = new byte[8192];
                for (int i = 0; i + 1 < ranges.Length; i += 2)
                {
                    source.Seek(ranges[i]);
                    for (long left = ranges[i + 1]; left > 0;)
                    {
                        int len = source.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        if (len <= 0) throw new EndOfStreamException();
                        result.Write(buffer, 0, len);
                        left -= len;
                    }
                }
                source.Close();
                return result.ToArray();
            }
        }
    }

    /// <summary>
    /// The bytes of a ranged source as a readable stream.
    /// </summary>
    internal class RASInputStream : MemoryStream
    {
        public RASInputStream(byte[] source) : base(source, false)
        {
        }
    }

    internal static class RandomAccessFileOrArrayExtensions
    {
        extension(RandomAccessFileOrArray file)
        {
            public RandomAccessFileOrArray CreateSourceView() => new RandomAccessFileOrArray(file);
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    /// <summary>
    /// iTextSharp 5.5 draws its default stamp text when no certificate is set; the port reads the
    /// certificate chain for it. This sets that text, then hands both calls on to the port.
    /// </summary>
    internal static class MakeSignature
    {
        public static void SignExternalContainer(PdfSignatureAppearance sap, IExternalSignatureContainer externalSignatureContainer, int estimatedSize)
        {
            if (sap.CertChain == null && sap.Layer2Text == null)
                sap.Layer2Text = "Digitally signed by \nDate: " + sap.SignDate.ToString("yyyy.MM.dd HH:mm:ss zzz");
            lgpl::iTextSharp.text.pdf.security.MakeSignature.SignExternalContainer(sap, externalSignatureContainer, estimatedSize);
        }

        public static void SignDeferred(PdfReader reader, string fieldName, Stream outs, IExternalSignatureContainer externalSignatureContainer)
        {
            lgpl::iTextSharp.text.pdf.security.MakeSignature.SignDeferred(reader, fieldName, outs, externalSignatureContainer);
        }
    }
}

namespace iTextSharp.text.pdf
{
    /// <summary>
    /// The iTextSharp 5.5 names of the port's members.
    /// </summary>
    internal static class ITextSharp5Extensions
    {
        extension(PdfName)
        {
            public static PdfName CONTENTS => PdfName.Contents;
            public static PdfName BYTERANGE => PdfName.Byterange;
            public static PdfName ADOBE_PPKLITE => PdfName.AdobePpklite;
            public static PdfName ADBE_PKCS7_DETACHED => PdfName.AdbePkcs7Detached;
        }

        extension(BaseColor)
        {
            public static BaseColor BLUE => BaseColor.Blue;
            public static BaseColor RED => BaseColor.Red;
        }

        extension(ColumnText)
        {
            public static float FitText(Font font, string text, Rectangle rect, float maxFontSize, int runDirection)
                => PdfSignatureAppearance.FitText(font, text, rect, maxFontSize, runDirection);
        }

        extension(PdfArray array)
        {
            public long[] AsLongArray()
            {
                long[] values = new long[array.Size];
                for (int i = 0; i < values.Length; i++)
                    values[i] = array.GetAsNumber(i).LongValue;
                return values;
            }
        }

        extension(PdfSignatureAppearance appearance)
        {
            public static SignatureRenderingModes RenderingMode => default;

            public PdfSignatureAppearance.SignatureRender SignatureRenderingMode
            {
                get => appearance.Render;
                set => appearance.Render = value;
            }

            public Stream GetRangeStream() => appearance.RangeStream;
        }
    }

    /// <summary>
    /// PdfSignatureAppearance.RenderingMode of iTextSharp 5.5.
    /// </summary>
    internal struct SignatureRenderingModes
    {
        public PdfSignatureAppearance.SignatureRender DESCRIPTION => PdfSignatureAppearance.SignatureRender.Description;
        public PdfSignatureAppearance.SignatureRender GRAPHIC_AND_DESCRIPTION => PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
    }
}
