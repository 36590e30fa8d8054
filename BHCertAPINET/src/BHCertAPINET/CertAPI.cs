/*
 * Declares P/Invoke entry points into CERTAPI.dll and managed wrappers that turn .NET strings and
 * arrays into the native buffers those entry points expect. Native objects are identified by uint
 * or IntPtr handles; CERTAPIInitialize hands out a context and CERTAPIUnInitialize takes it back
 * by ref. Most wrappers use a two-call pattern: a first native call reports a size, the wrapper
 * allocates exactly that many bytes, and a second call fills them. The Make/Get pairs follow the
 * same order: the Make call returns the size and must precede the Get call on the same context.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace BHCertAPINET
{
    public class CertAPI
    {
        /// <summary>
        /// The context handle comes back through the out parameter, and every later call that takes
        /// a certContext expects this value.
        /// </summary>
        [DllImport("CERTAPI.dll")]
        public static extern CERTAPI_RESULT CERTAPIInitialize(out UInt32 certContext);

        /// <summary>
        /// Taking the handle by ref lets the native side write a new value back into the caller's
        /// variable.
        /// </summary>
        [DllImport("CERTAPI.dll")]
        public static extern CERTAPI_RESULT CERTAPIUnInitialize(ref UInt32 certContext);


        /// <summary>
        /// Raw form used twice by CERTAPIGetUserParameter, first with a null param buffer to learn
        /// paramSize and then with a buffer of that size.
        /// </summary>
        [DllImport("CERTAPI.dll", EntryPoint = "CERTAPIGetUserParameter")]
        private static extern unsafe CERTAPI_RESULT GetUserParameter
            (UInt32 certContext, byte* strOID, byte* param, out UInt32 paramSize, out CERTAPI_CODE paramCode);

        /// <summary>
        /// With no CharSet given, the OID string is marshalled as a null-terminated ANSI string.
        /// </summary>
        [DllImport("CERTAPI.dll", EntryPoint = "CERTAPISetUserParameter")]
        private static extern CERTAPI_RESULT SetUserParameter
            (uint certContext, string strOID, byte[] param, uint paramSize, CERTAPI_CODE paramCode);



        // generate a list of revocation certificates
        [DllImport("CERTAPI.dll")]
        public static extern UInt32 CERTAPICreateListRevocationCertificates();

        // close the list
        [DllImport("CERTAPI.dll")]
        public static extern CERTAPI_RESULT CERTAPICloseListRevocationCertificates(ref UInt32 List);

        // get certificate from the list
        [DllImport("CERTAPI.dll", EntryPoint = "CERTAPIFindCertificateInList")]
        private static extern unsafe CERTAPI_RESULT FindCertificateInList(
            UInt32 List,
            sbyte* SerialNumber,
            out UInt32 index);


        // decode the list of revocation series with signature control
        [DllImport("CERTAPI.dll", EntryPoint = "CERTAPIDecodeCertificateList")]
        private static extern unsafe CERTAPI_RESULT DecodeCertificateList(
            UInt32 certContext,
            byte* certificateList,
            UInt32 certificateListSize,
            out PeriodValidity pDate,
            UInt32 list,
            UInt32 keysSignatureContext );

        // add indicated serial number of certificate into the list
        [DllImport("CERTAPI.dll")]
        public static extern CERTAPI_RESULT CERTAPIAddListRevocationCertificates(
            uint certList,
            string serialNumber,
            UInt16 year,
            UInt16 month,
            UInt16 day,
            UInt16 hour,
            UInt16 minute,
            UInt16 second);

        // set CRL number
        [DllImport("CERTAPI.dll", EntryPoint = "CERTAPISetNumberListRevocationCertificates")]
        private static extern CERTAPI_RESULT SetNumberListRevocationCertificates(
            uint certList,
            string crlNumber);

        // make the list
        [DllImport("CERTAPI.dll")]
        public static extern CERTAPI_RESULT CERTAPIMakeCertificateList(
            uint crlContext,
            PeriodValidity pDate,
            uint certList,
            uint keysSignatureContext,
            out UInt32 certificateListSize );

        // get the list
        [DllImport("CERTAPI.dll")]
        public static extern CERTAPI_RESULT CERTAPIGetCertificateList(
            uint crlContext,
            [Out, MarshalAs(UnmanagedType.LPArray)] byte[] crlListBuffer);


        // make certificate
        [DllImport("CERTAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern CERTAPI_RESULT CERTAPIMakeCertificate(
            [In,  MarshalAs(UnmanagedType.LPStr)] string serialNumber,
            UInt32 certIssuerContext, 
            UInt32 certSubjectContext, 
            PeriodValidity pDate, 
            IntPtr keysUserContext, 
            IntPtr extList, 
            IntPtr keysSignatureContext, 
            out UInt32 CertificateSize);

        // get certificate
        [DllImport("CERTAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern CERTAPI_RESULT CERTAPIGetCertificate(
            [In] UInt32 certContext,
            [In, Out, MarshalAs(UnmanagedType.LPArray)] byte[] cert);


        // decode the certificate with signature control
        [DllImport("CERTAPI.dll", EntryPoint = "CERTAPIDecodeCertificate")]
        private static extern unsafe CERTAPI_RESULT DecodeCertificate(
            byte* Certificate,
            UInt32 CertificateSize,
            sbyte* SerialNumber,
            UInt32 certIssuerContext,
            UInt32 certSubjectContext,
            out PeriodValidity pDate,
            UInt32 keysUserContext,
            UInt32 List,
            UInt32 keysSignatureContext);

        // extracting public keys from the certificate
        [DllImport("CERTAPI.dll", EntryPoint = "CERTAPIGetKeysFromCertificate")]
        private static extern unsafe CERTAPI_RESULT GetKeysFromCertificate(
            byte* certificate,
            UInt32 certSize,
            UInt32 keysUserContext);

        // get subject key identifier
        [DllImport("CERTAPI.dll", EntryPoint = "CERTAPIGetSubjectKeyIdentifier", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern CERTAPI_RESULT GetSubjectKeyIdentifier(
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] certificate,
            [In] UInt32 certificateSize,
            [Out, MarshalAs(UnmanagedType.LPArray)] byte[] skeyIdentifier,
            [In, Out] ref UInt32 skeyIdentifierSize);

        // make certification request
        [DllImport("CERTAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern CERTAPI_RESULT CERTAPIMakeCertificationRequest
            ([In] uint certUserContext,
            [In] PeriodValidity pDate,
            [In] IntPtr keysUserContext,
            [In] IntPtr keysSignatureContext,
            out uint certificationRequestSize);

        // get certification request
        [DllImport("CERTAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern CERTAPI_RESULT CERTAPIGetCertificationRequest
            ([In] uint certContext,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] certificationRequest);

        // decode certification request
        [DllImport("CERTAPI.dll", EntryPoint = "CERTAPIDecodeCertificationRequest", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern CERTAPI_RESULT DecodeCertificationRequest
            ([In, MarshalAs(UnmanagedType.LPArray)] byte[] certificationRequest,
            [In] uint certificationRequestSize,
            [In] uint certUserContext,
            [In, Out] ref PeriodValidity pDate,
            [In] IntPtr keysUserContext,
            [In] IntPtr keysSignatureContext);


        // error return
        [DllImport("CERTAPI.dll", EntryPoint = "CERTAPIGetLastError", CallingConvention = CallingConvention.Cdecl)]
        private static extern CERTAPI_RESULT GetLastError
            ([In, MarshalAs(UnmanagedType.LPArray)] byte[] message,
            out uint messageSize);

        /// <summary>
        /// SizeParamIndex=1 ties the marshalled array length to pathSize; CERTAPISetWorkPath passes
        /// UTF-16 bytes together with CERTAPI_UNICODE.
        /// </summary>
        [DllImport("CERTAPI.dll", EntryPoint = "CERTAPISetWorkPath", CallingConvention = CallingConvention.Cdecl)]
        private static extern CERTAPI_RESULT SetWorkPath([In, MarshalAs(UnmanagedType.LPArray,SizeParamIndex=1)] byte[] path, [In] uint pathSize, [In] CERTAPI_CODE code);

        [DllImport("CERTAPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CERTAPI_RESULT CERTAPIResetWorkPath();


        /// <summary>
        /// Kept private despite its prefix; CERTAPIGetCRLNumber wraps it with the size-then-fill
        /// pattern.
        /// </summary>
        [DllImport("CERTAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern CERTAPI_RESULT CERTAPIGetNumberListRevocationCertificates(
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] crl,
            uint crlSize,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] strNumber,
            out uint strNumberSize);
        

        // wrappers
		
		public static unsafe CERTAPI_RESULT CERTAPIGetUserParameter
            (uint certContext, string strOID, out string param, out CERTAPI_CODE paramCode)
        {
            // The status starts as an error so that a failed size query is returned unchanged and
            // param stays null.
            CERTAPI_RESULT sts = CERTAPI_RESULT.CERTAPI_ERROR;
            param = null;
            UInt32 sizeParam;
            // Room for one byte per OID character plus a terminating zero byte.
            byte* byteOid = stackalloc byte[strOID.Length + 1];
            byteOid[strOID.Length] = 0;


            for (int i = 0; i < strOID.Length; i++)
            {
                // Convert.ToByte throws OverflowException for any character above 255, so the OID
                // must consist of 8-bit characters.
                byteOid[i] = Convert.ToByte(strOID[i]);
            }

            // The null buffer makes this a size query; sizeParam and paramCode come back, and
            // nothing is copied.
            sts = GetUserParameter(certContext, byteOid, null, out sizeParam, out paramCode);
            if (sts == CERTAPI_RESULT.CERTAPI_OK)
            {
                // Two extra bytes give room for a two-byte terminator, so the buffer ends
                // correctly whether it is read as 8-bit or 16-bit text. For example, sizeParam 6
                // gives 8 bytes, and bytes 6 and 7 are set to zero.
                byte* byteParam = stackalloc byte[(int)sizeParam + 2];                

                byteParam[sizeParam] = 0;
                byteParam[sizeParam + 1] = 0;
                // This second call overwrites sizeParam and paramCode with the values for the
                // filled buffer.
                sts = GetUserParameter(certContext, byteOid, byteParam, out sizeParam, out paramCode);

                // paramCode decides how the bytes become a string.
                if (paramCode == CERTAPI_CODE.CERTAPI_ASCII)
                {
                    sbyte* sbyteParam = (sbyte*)byteParam;
                    // new string(sbyte*) reads up to the first zero byte and decodes with the
                    // system ANSI code page.
                    param = new string(sbyteParam);
                }
                else
                {
                    char* charParam = (char*)byteParam;
                    // Any code other than CERTAPI_ASCII is read as UTF-16 characters up to the
                    // first zero char, which the two trailing zero bytes provide.
                    param = new string(charParam);
                }
            }

            // On success this is the status of the second native call.
            return sts;
        }

        public static CERTAPI_RESULT CERTAPISetUserParameter
            (uint certContext, string strOID, byte[] param, CERTAPI_CODE paramCode)
        {
            // The size passed is the array length; a null param throws NullReferenceException
            // before any native call.
            return SetUserParameter(certContext, strOID, param, (UInt32)param.Length, paramCode);
        }

        public static unsafe CERTAPI_RESULT CERTAPIFindCertificateInList(UInt32 List, string SerialNumber, out UInt32 index)
        {
            index = 0;
            // Only a 40-character serial number is accepted. Any other length returns
            // CERTAPI_PARAMETER_INCORRECT without calling native code.
            if (SerialNumber.Length != 40)
            {
                return CERTAPI_RESULT.CERTAPI_PARAMETER_INCORRECT;
            }

            // The buffer has one slot beyond the 40 characters, matching the 41-byte serial buffer
            // used by CERTAPIDecodeCertificate.
            sbyte* byteSerialNumber = stackalloc sbyte[41];

            for (int i = 0; i < 40; i++)
            {
                // Convert.ToSByte throws OverflowException for characters above 127, so the serial
                // number must be ASCII.
                byteSerialNumber[i] = Convert.ToSByte(SerialNumber[i]);
            }

            return FindCertificateInList(List, byteSerialNumber, out index);
        }

        public static unsafe CERTAPI_RESULT CERTAPIDecodeCertificateList(
            uint certContext,
            byte[] certificateList,
            out PeriodValidity pDate,
            uint list, 
            uint keysSignatureContext)
        {
            CERTAPI_RESULT sts = CERTAPI_RESULT.CERTAPI_ERROR;

            // Pinning keeps the garbage collector from moving the array while native code holds
            // the pointer.
            fixed (byte* byteCertificateList = certificateList)
            {
                // The length is taken from the array, so the whole array is handed over as the
                // encoded list.
                sts = DecodeCertificateList(certContext, byteCertificateList, (uint)certificateList.Length, out pDate, list, keysSignatureContext);
            }
            

            return sts;
        }

        public static CERTAPI_RESULT CERTAPISetNumberListRevocationCertificates(
            uint certList, 
            string crlNumber)
        {
            // An explicit '\0' is appended to the CRL number before the marshaller adds its own
            // terminator.
            return SetNumberListRevocationCertificates(
                certList,
                crlNumber + '\0');
        }

        public static CERTAPI_RESULT CERTAPIMakeAndGetCertificateList(
            uint crlContext,
            PeriodValidity pDate, 
            uint certList, 
            uint keysSignatureContext,
            out byte[] crlListBuffer)
        {
            // The buffer stays null whenever the size step fails.
            crlListBuffer = null;
            UInt32  certListSize = 0;
            // The size step runs first; its certListSize is the exact length
            // CERTAPIGetCertificateList writes into.
            CERTAPI_RESULT sts = CERTAPIMakeCertificateList(crlContext, pDate, certList, keysSignatureContext, out certListSize);
            if (sts != CERTAPI_RESULT.CERTAPI_OK)
            {
                return sts;
            }
            crlListBuffer = new byte[certListSize];
            // The same crlContext must be used here as in the make call that reported the size.
            sts = CERTAPIGetCertificateList(crlContext, crlListBuffer);

            return sts;
        }

        public static CERTAPI_RESULT CERTAPIMakeAndGetCertificate(
            string serialNumber, 
            uint certIssuerContext, 
            uint certSubjectContext, 
            PeriodValidity pDate, 
            IntPtr keysUserContext, 
            IntPtr extList, 
            IntPtr keysSignatureContext, 
            out byte[] certificate)
        {
            // The output stays null if the make step fails.
            certificate = null;
            CERTAPI_RESULT sts;
            UInt32 certificateSize = 0;

            // Builds the certificate natively and reports its encoded size before anything is
            // copied out.
            sts = CERTAPIMakeCertificate(serialNumber, certIssuerContext, certSubjectContext, pDate, keysUserContext, extList, keysSignatureContext, out certificateSize);
            if (sts != CERTAPI_RESULT.CERTAPI_OK)
            {
                return sts;
            }
            certificate = new byte[certificateSize];
            // The certificate is read back from certIssuerContext, so the issuer context must be
            // the one used in the make call.
            sts = CERTAPIGetCertificate(certIssuerContext, certificate);

            return sts;
        }

        public static unsafe CERTAPI_RESULT CERTAPIDecodeCertificate(
            byte[] Certificate,
            out string SerialNumber,
            uint certIssuerContext,
            uint certSubjectContext,
            out PeriodValidity pDate,
            uint keysUserContext,
            uint keysSignatureContext)
        {
            SerialNumber = null;
            CERTAPI_RESULT sts;

            // Holds the 40-character serial number written by the native decoder, plus one extra
            // slot.
            sbyte* byteSN = stackalloc sbyte[41];

            fixed (byte* byteCertificate = Certificate)
            {
                // The List handle is passed as 0 here, so this wrapper offers no revocation-list
                // argument.
                sts = DecodeCertificate(byteCertificate, (uint)Certificate.Length, byteSN,
                    certIssuerContext, certSubjectContext, out pDate, keysUserContext,
                    0, keysSignatureContext);
            }
            if (sts == CERTAPI_RESULT.CERTAPI_OK)
            {
                // Exactly 40 bytes are decoded as ASCII, so on success the serial number always
                // has 40 characters whatever the native side wrote after them.
                SerialNumber = new string(byteSN,0, 40, System.Text.Encoding.ASCII);
            }

            return sts;
        }

        public static unsafe CERTAPI_RESULT CERTAPIGetKeysFromCertificate(
            byte[] certificate, 
            uint keysUserContext)
        {
            CERTAPI_RESULT sts = CERTAPI_RESULT.CERTAPI_ERROR;
            // A null certificate or a zero context handle is rejected before pinning or calling
            // native code.
            if (certificate == null || keysUserContext == 0)
            {
                return CERTAPI_RESULT.CERTAPI_PARAMETER_INCORRECT;
            }
            fixed (byte* byteCertificate = certificate)
            {
                sts =GetKeysFromCertificate(byteCertificate, (uint)certificate.Length, keysUserContext);
            }

            return sts;
        }

        public static CERTAPI_RESULT CERTAPIGetSubjectKeyIdentifier(byte[] certificate, out byte[] skeyIdentifier)
        {
            skeyIdentifier = null;
            UInt32 skeyIdentifierSize = 0;
            // The first call passes a null buffer with size 0, and the native side returns the
            // required length through the ref argument.
            CERTAPI_RESULT sts = GetSubjectKeyIdentifier(certificate, (uint)certificate.Length, null, ref skeyIdentifierSize);

            if (sts != CERTAPI_RESULT.CERTAPI_OK)
            {
                return sts;
            }
            // The buffer is sized from the first call; the second call may update
            // skeyIdentifierSize again.
            skeyIdentifier = new byte[skeyIdentifierSize];

            sts = GetSubjectKeyIdentifier(certificate, (uint)certificate.Length, skeyIdentifier, ref skeyIdentifierSize);
            
            return sts;
        }

        public static CERTAPI_RESULT CERTAPIMakeAndGetCertificationRequest(
            uint certUserContext,
            PeriodValidity pDate,
            IntPtr keysUserContext,
            IntPtr keysSignatureContext,
            out byte[] certificationRequest)
        {
            certificationRequest = null;
            uint certificationRequestSize=0;
            CERTAPI_RESULT sts = CERTAPIMakeCertificationRequest(certUserContext, pDate, keysUserContext, keysSignatureContext, out certificationRequestSize);
            // A zero size returns early even when the status is CERTAPI_OK, so callers can get OK
            // together with a null request.
            if (sts != CERTAPI_RESULT.CERTAPI_OK || certificationRequestSize == 0)
            {
                return sts;
            }

            certificationRequest = new byte[certificationRequestSize];
            // The request is read from the same certUserContext that produced the size.
            sts = CERTAPIGetCertificationRequest(certUserContext, certificationRequest);

            return sts;
        }

        public static CERTAPI_RESULT CERTAPIDecodeCertificationRequest(
            byte[] certificationRequest,
            uint certUserContext,
            ref PeriodValidity pDate,
            IntPtr keysUserContext,
            IntPtr keysSignatureContext)
        {
            // pDate is passed by ref, so the caller's value goes in and the native result comes
            // back in the same variable.
            return DecodeCertificationRequest(certificationRequest, (uint)certificationRequest.Length, certUserContext, ref pDate, keysUserContext, keysSignatureContext);
        }

        public static CERTAPI_RESULT CERTAPIGetLastError(out string message)
        {
            message = null;
            uint messageSize = 0;
            // The null buffer asks only for the message length in bytes.
            CERTAPI_RESULT sts = GetLastError(null, out messageSize);

            if (sts == CERTAPI_RESULT.CERTAPI_OK)
            {
                byte[] byteMessage = new byte[messageSize];
                sts = GetLastError(byteMessage, out messageSize);

                if (sts == CERTAPI_RESULT.CERTAPI_OK)
                {
                    // The bytes are decoded as UTF-16 little-endian. Any terminating zero bytes
                    // inside messageSize become '\0' characters at the end of the string.
                    message = System.Text.Encoding.Unicode.GetString(byteMessage);
                }
            }

            return sts;
        }

        public static CERTAPI_RESULT CERTAPISetWorkPath(string path)
        {
            // The path is sent as UTF-16 bytes with no terminator, and the byte count goes in
            // pathSize. For example, a 4-character path gives 8 bytes and pathSize 8.
            return CertAPI.SetWorkPath(System.Text.Encoding.Unicode.GetBytes( path), (uint)System.Text.Encoding.Unicode.GetByteCount(path), CERTAPI_CODE.CERTAPI_UNICODE);
        }

        public static CERTAPI_RESULT CERTAPIGetCRLNumber(
            byte[] crl,
            out string crlNumber)
        {
            CERTAPI_RESULT sts = CERTAPI_RESULT.CERTAPI_ERROR;
            // Unlike the other wrappers, the output starts as an empty string, so callers never
            // see null here.
            crlNumber = System.String.Empty;
            uint numberSize = 0;
            try
            {
                // This is a size query with a null number buffer; numberSize returns the byte
                // count needed.
                sts = CERTAPIGetNumberListRevocationCertificates(
                    crl,
                    (uint)crl.Length,
                    null,
                    out numberSize);
                if (sts == CERTAPI_RESULT.CERTAPI_OK)
                {
                    byte[] number = new byte[numberSize];
                    sts = CERTAPIGetNumberListRevocationCertificates(
                        crl,
                        (uint)crl.Length,
                        number,
                        out numberSize);
                    if (sts == CERTAPI_RESULT.CERTAPI_OK)
                    {
                        // The whole buffer is decoded as ASCII, including any trailing zero byte
                        // within numberSize.
                        crlNumber = System.Text.ASCIIEncoding.ASCII.GetString(number);
                    }
                }
            }
            catch
            {
                // Any exception, such as a null crl or a failed DLL load, is turned into
                // CERTAPI_ERROR and not rethrown.
                sts = CERTAPI_RESULT.CERTAPI_ERROR;
            }
            return sts;
        }

    }
}
