/*
 * Wraps a native certificate library through P/Invoke and exposes static methods that build,
 * decode and query certificates, certification requests and revocation lists. Most wrappers that
 * return variable-size data use two calls. The first call reports a size, either with a null
 * buffer or through a separate "make" call. The managed side then allocates exactly that many
 * bytes, and a second call fills them. Native objects are referred to by uint or IntPtr handles
 * passed through unchanged, and checked blocks turn an oversized length into an OverflowException
 * instead of a wrapped value.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using BHCertAPINET;

namespace CertAPINET
{
	/// <summary>
	/// Private externs take raw pointers or sized arrays. The public wrappers handle pinning,
	/// buffer sizing and the byte-to-string conversion for each call.
	/// </summary>
	public class CertAPI
	{
		/// <summary>
		/// Each declared calling convention, StdCall or Cdecl, has to match the native export. On
		/// x86 a mismatch leaves the stack unbalanced after the call.
		/// </summary>
		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIInitialize", CallingConvention = CallingConvention.StdCall)]
		public static extern CERTAPI_RESULT CERTAPIInitialize(out uint certContext);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIUnInitialize", CallingConvention = CallingConvention.StdCall)]
		public static extern CERTAPI_RESULT CERTAPIUnInitialize(ref uint certContext);

		/// <summary>
		/// Passing a null param pointer is how CERTAPIGetUserParameter asks only for the size and
		/// encoding code before allocating.
		/// </summary>
		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIGetUserParameter", CallingConvention = CallingConvention.StdCall)]
		private static extern unsafe CERTAPI_RESULT GetUserParameter(uint certContext, byte* strOID, byte* param, out uint paramSize, out CERTAPI_CODE paramCode);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPISetUserParameter", CallingConvention = CallingConvention.StdCall)]
		private static extern CERTAPI_RESULT SetUserParameter([In] uint certContext, [In][MarshalAs(UnmanagedType.LPStr)] string strOID, [In][MarshalAs(UnmanagedType.LPArray)] byte[] param, [In] uint paramSize, [In] CERTAPI_CODE paramCode);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPICreateListRevocationCertificates", CallingConvention = CallingConvention.StdCall)]
		public static extern uint CERTAPICreateListRevocationCertificates();

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPICloseListRevocationCertificates", CallingConvention = CallingConvention.StdCall)]
		public static extern CERTAPI_RESULT CERTAPICloseListRevocationCertificates(ref uint List);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIFindCertificateInList", CallingConvention = CallingConvention.StdCall)]
		private static extern unsafe CERTAPI_RESULT FindCertificateInList(uint List, sbyte* SerialNumber, out uint index);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIDecodeCertificateList", CallingConvention = CallingConvention.StdCall)]
		private static extern unsafe CERTAPI_RESULT DecodeCertificateList(uint certContext, byte* certificateList, uint certificateListSize, out PeriodValidity pDate, uint list, uint keysSignatureContext);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIAddListRevocationCertificates", CallingConvention = CallingConvention.StdCall)]
		public static extern CERTAPI_RESULT CERTAPIAddListRevocationCertificates([In] uint certList, [In][MarshalAs(UnmanagedType.LPStr)] string serialNumber, [In] ushort year, [In] ushort month, [In] ushort day, [In] ushort hour, [In] ushort minute, [In] ushort second);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPISetNumberListRevocationCertificates", CallingConvention = CallingConvention.StdCall)]
		private static extern CERTAPI_RESULT SetNumberListRevocationCertificates([In] uint certList, [In][MarshalAs(UnmanagedType.LPStr)] string crlNumber);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIMakeCertificateList", CallingConvention = CallingConvention.StdCall)]
		public static extern CERTAPI_RESULT CERTAPIMakeCertificateList([In] uint crlContext, [In] PeriodValidity pDate, [In] uint certList, [In] uint keysSignatureContext, out uint certificateListSize);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIGetCertificateList", CallingConvention = CallingConvention.StdCall)]
		public static extern CERTAPI_RESULT CERTAPIGetCertificateList([In] uint crlContext, [In][Out][MarshalAs(UnmanagedType.LPArray)] byte[] crlListBuffer);

		/// <summary>
		/// This call only reports the encoded size. The bytes themselves are read afterwards with
		/// CERTAPIGetCertificate, as CERTAPIMakeAndGetCertificate does.
		/// </summary>
		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIMakeCertificate", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern CERTAPI_RESULT CERTAPIMakeCertificate([In][MarshalAs(UnmanagedType.LPStr)] string serialNumber, [In] uint certIssuerContext, [In] uint certSubjectContext, PeriodValidity pDate, [In] IntPtr keysUserContext, [In] IntPtr extList, [In] IntPtr keysSignatureContext, out uint CertificateSize);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIGetCertificate", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern CERTAPI_RESULT CERTAPIGetCertificate([In] uint certContext, [In][MarshalAs(UnmanagedType.LPArray)] byte[] cert);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIDecodeCertificate", CallingConvention = CallingConvention.StdCall)]
		private static extern unsafe CERTAPI_RESULT DecodeCertificate(byte* Certificate, uint CertificateSize, sbyte* SerialNumber, uint certIssuerContext, uint certSubjectContext, out PeriodValidity pDate, uint keysUserContext, uint List, uint keysSignatureContext);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIGetKeysFromCertificate", CallingConvention = CallingConvention.StdCall)]
		private static extern unsafe CERTAPI_RESULT GetKeysFromCertificate(byte* certificate, uint certSize, uint keysUserContext);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIGetSubjectKeyIdentifier", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern CERTAPI_RESULT GetSubjectKeyIdentifier([In][MarshalAs(UnmanagedType.LPArray)] byte[] certificate, [In] uint certificateSize, [Out][MarshalAs(UnmanagedType.LPArray)] byte[] skeyIdentifier, [In][Out] ref uint skeyIdentifierSize);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIMakeCertificationRequest", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern CERTAPI_RESULT CERTAPIMakeCertificationRequest([In] uint certUserContext, [In] PeriodValidity pDate, [In] IntPtr keysUserContext, [In] IntPtr keysSignatureContext, out uint certificationRequestSize);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIGetCertificationRequest", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern CERTAPI_RESULT CERTAPIGetCertificationRequest([In] uint certContext, [In][MarshalAs(UnmanagedType.LPArray)] byte[] certificationRequest);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIDecodeCertificationRequest", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern CERTAPI_RESULT DecodeCertificationRequest([In][MarshalAs(UnmanagedType.LPArray)] byte[] certificationRequest, [In] uint certificationRequestSize, [In] uint certUserContext, [In][Out] ref PeriodValidity pDate, [In] IntPtr keysUserContext, [In] IntPtr keysSignatureContext);

		/// <summary>
		/// With a null message array, this reports only the message size, which CERTAPIGetLastError
		/// uses to size its buffer.
		/// </summary>
		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIGetLastError", CallingConvention = CallingConvention.Cdecl)]
		private static extern CERTAPI_RESULT GetLastError([In][MarshalAs(UnmanagedType.LPArray)] byte[] message, out uint messageSize);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPISetWorkPath", CallingConvention = CallingConvention.Cdecl)]
		private static extern CERTAPI_RESULT SetWorkPath([In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] path, [In] uint pathSize, [In] CERTAPI_CODE code);

		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIResetWorkPath", CallingConvention = CallingConvention.Cdecl)]
		public static extern CERTAPI_RESULT CERTAPIResetWorkPath();

		/// <summary>
		/// The CERTAPI prefix notwithstanding, this is private. CERTAPIGetCRLNumber is the wrapper
		/// around it.
		/// </summary>
		[DllImport("BHMCERTAPI.dll", EntryPoint = "CERTAPIGetNumberListRevocationCertificates", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern CERTAPI_RESULT CERTAPIGetNumberListRevocationCertificates([In][MarshalAs(UnmanagedType.LPArray)] byte[] crl, [In] uint crlSize, [In][MarshalAs(UnmanagedType.LPArray)] byte[] strNumber, out uint strNumberSize);

		/// <summary>
		/// Copies the OID into a zero-terminated stack buffer and queries the parameter size. It
		/// then allocates that size plus two zero bytes, fetches the value, and reads it as ANSI or
		/// UTF-16 depending on the code returned. If the size query fails, param stays null and
		/// that failure code is returned.
		/// </summary>
		public static unsafe CERTAPI_RESULT CERTAPIGetUserParameter(uint certContext, string strOID, out string param, out CERTAPI_CODE paramCode)
		{
			CERTAPI_RESULT result = CERTAPI_RESULT.CERTAPI_ERROR;
			param = null;
			// The checked context makes Length + 1 overflow throw. A very long OID takes a
			// matching amount of stack.
			byte* oidBuffer = stackalloc byte[checked(strOID.Length + 1)];
			oidBuffer[strOID.Length] = 0;
			checked
			{
				for (int i = 0; i < strOID.Length; i++)
				{
					// Convert.ToByte throws OverflowException for any character above 255, so the
					// OID must be in that range.
					oidBuffer[i] = Convert.ToByte(strOID[i]);
				}
				uint paramSize;
				result = GetUserParameter(certContext, oidBuffer, null, out paramSize, out paramCode);
				if (result == CERTAPI_RESULT.CERTAPI_OK)
				{
					// Two trailing zeros terminate either encoding. For example, with paramSize 6
					// the buffer is 8 bytes and bytes 6 and 7 are zero, so an ASCII value stops
					// after 6 characters and a UTF-16 value stops after 3.
					byte* paramBuffer = stackalloc byte[(int)paramSize + 2];
					paramBuffer[(int)paramSize] = 0;
					paramBuffer[(int)paramSize + 1] = 0;
					result = GetUserParameter(certContext, oidBuffer, paramBuffer, out paramSize, out paramCode);
					// The decision uses the paramCode from the second call, and that call's result
					// is what gets returned.
					if (paramCode == CERTAPI_CODE.CERTAPI_ASCII)
					{
						sbyte* ansiText = (sbyte*)paramBuffer;
						// The string constructor reads bytes up to the first zero byte.
						param = new string(ansiText);
					}
					else
					{
						// Reads 16-bit characters up to the first zero character.
						char* unicodeText = (char*)paramBuffer;
						param = new string(unicodeText);
					}
				}
				return result;
			}
		}

		/// <summary>
		/// The size comes from param.Length, so a null param throws before the native call is
		/// reached.
		/// </summary>
		public static CERTAPI_RESULT CERTAPISetUserParameter(uint certContext, string strOID, byte[] param, CERTAPI_CODE paramCode)
		{
			return SetUserParameter(certContext, strOID, param, (uint)param.Length, paramCode);
		}

		/// <summary>
		/// The serial must be exactly 40 characters. Any other length returns
		/// CERTAPI_PARAMETER_INCORRECT with index left at 0, and no native call is made.
		/// </summary>
		public static unsafe CERTAPI_RESULT CERTAPIFindCertificateInList(uint List, string SerialNumber, out uint index)
		{
			index = 0u;
			if (SerialNumber.Length != 40)
			{
				return CERTAPI_RESULT.CERTAPI_PARAMETER_INCORRECT;
			}
			// The buffer is 41 bytes: the 40 serial characters plus one trailing byte at index 40.
			sbyte* serialBuffer = stackalloc sbyte[41];
			checked
			{
				for (int i = 0; i < 40; i++)
				{
					// Convert.ToSByte throws OverflowException for characters above 127, so only
					// ASCII serials get through.
					serialBuffer[i] = Convert.ToSByte(SerialNumber[i]);
				}
				return FindCertificateInList(List, serialBuffer, out index);
			}
		}

		/// <summary>
		/// The fixed statement pins the array for the duration of the native call, so the pointer
		/// stays valid while the list is decoded. A null array throws at the Length read.
		/// </summary>
		public static unsafe CERTAPI_RESULT CERTAPIDecodeCertificateList(uint certContext, byte[] certificateList, out PeriodValidity pDate, uint list, uint keysSignatureContext)
		{
			CERTAPI_RESULT result = CERTAPI_RESULT.CERTAPI_ERROR;
			uint certificateListSize = (uint)certificateList.Length;
			fixed (byte* listBuffer = certificateList)
			{
				result = DecodeCertificateList(certContext, listBuffer, certificateListSize, out pDate, list, keysSignatureContext);
			}
			return result;
		}

		/// <summary>
		/// Appends a '\0' character to the number before it is marshaled as an ANSI string.
		/// </summary>
		public static CERTAPI_RESULT CERTAPISetNumberListRevocationCertificates(uint certList, string crlNumber)
		{
			return SetNumberListRevocationCertificates(certList, crlNumber + '\0');
		}

		/// <summary>
		/// The make call builds the list and reports its size, and the get call copies it into a
		/// buffer of exactly that size. For example, a reported size of 1200 yields a 1200-byte
		/// array. If the make call fails, crlListBuffer stays null; a size above int.MaxValue
		/// throws inside the checked cast.
		/// </summary>
		public static CERTAPI_RESULT CERTAPIMakeAndGetCertificateList(uint crlContext, PeriodValidity pDate, uint certList, uint keysSignatureContext, out byte[] crlListBuffer)
		{
			crlListBuffer = null;
			CERTAPI_RESULT result = CERTAPIMakeCertificateList(crlContext, pDate, certList, keysSignatureContext, out var certificateListSize);
			if (result != CERTAPI_RESULT.CERTAPI_OK)
			{
				return result;
			}
			checked
			{
				crlListBuffer = new byte[(int)certificateListSize];
				return CERTAPIGetCertificateList(crlContext, crlListBuffer);
			}
		}

		/// <summary>
		/// Follows the same make-then-get order. The encoded certificate is read back through
		/// certIssuerContext, not the subject context.
		/// </summary>
		public static CERTAPI_RESULT CERTAPIMakeAndGetCertificate(string serialNumber, uint certIssuerContext, uint certSubjectContext, PeriodValidity pDate, IntPtr keysUserContext, IntPtr extList, IntPtr keysSignatureContext, out byte[] certificate)
		{
			certificate = null;
			CERTAPI_RESULT result = CERTAPIMakeCertificate(serialNumber, certIssuerContext, certSubjectContext, pDate, keysUserContext, extList, keysSignatureContext, out var CertificateSize);
			if (result != CERTAPI_RESULT.CERTAPI_OK)
			{
				return result;
			}
			checked
			{
				certificate = new byte[(int)CertificateSize];
				return CERTAPIGetCertificate(certIssuerContext, certificate);
			}
		}

		/// <summary>
		/// Decodes without a revocation list, since 0 is passed for List. The serial is written
		/// into a 41-byte stack buffer and converted to a string only when the result is
		/// CERTAPI_OK; otherwise SerialNumber stays null.
		/// </summary>
		public static unsafe CERTAPI_RESULT CERTAPIDecodeCertificate(byte[] Certificate, out string SerialNumber, uint certIssuerContext, uint certSubjectContext, out PeriodValidity pDate, uint keysUserContext, uint keysSignatureContext)
		{
			SerialNumber = null;
			uint certificateSize = (uint)Certificate.Length;
			sbyte* serialBuffer = stackalloc sbyte[41];
			CERTAPI_RESULT result;
			fixed (byte* certificateBuffer = Certificate)
			{
				result = DecodeCertificate(certificateBuffer, certificateSize, serialBuffer, certIssuerContext, certSubjectContext, out pDate, keysUserContext, 0u, keysSignatureContext);
			}
			if (result == CERTAPI_RESULT.CERTAPI_OK)
			{
				// Exactly 40 bytes are decoded as ASCII whatever they contain. Zero bytes inside
				// that range would appear as '\0' characters.
				SerialNumber = new string(serialBuffer, 0, 40, System.Text.Encoding.ASCII);
			}
			return result;
		}

		/// <summary>
		/// A null certificate or a zero keys context is rejected before anything is pinned or
		/// passed to native code.
		/// </summary>
		public static unsafe CERTAPI_RESULT CERTAPIGetKeysFromCertificate(byte[] certificate, uint keysUserContext)
		{
			CERTAPI_RESULT result = CERTAPI_RESULT.CERTAPI_ERROR;
			if (certificate == null || keysUserContext == 0)
			{
				return CERTAPI_RESULT.CERTAPI_PARAMETER_INCORRECT;
			}
			uint certificateSize = (uint)certificate.Length;
			fixed (byte* certificateBuffer = certificate)
			{
				result = GetKeysFromCertificate(certificateBuffer, certificateSize, keysUserContext);
			}
			return result;
		}

		/// <summary>
		/// The first call passes a null buffer and receives the identifier length through the ref
		/// size. The second call fills an array of that length. A null certificate throws at the
		/// Length read.
		/// </summary>
		public static CERTAPI_RESULT CERTAPIGetSubjectKeyIdentifier(byte[] certificate, out byte[] skeyIdentifier)
		{
			skeyIdentifier = null;
			uint skeyIdentifierSize = 0u;
			CERTAPI_RESULT result = GetSubjectKeyIdentifier(certificate, (uint)certificate.Length, null, ref skeyIdentifierSize);
			if (result != CERTAPI_RESULT.CERTAPI_OK)
			{
				return result;
			}
			checked
			{
				skeyIdentifier = new byte[(int)skeyIdentifierSize];
				return GetSubjectKeyIdentifier(certificate, (uint)certificate.Length, skeyIdentifier, ref skeyIdentifierSize);
			}
		}

		/// <summary>
		/// Also returns early when the reported size is zero. In that case the result can be
		/// CERTAPI_OK while certificationRequest is still null, so callers must check both.
		/// </summary>
		public static CERTAPI_RESULT CERTAPIMakeAndGetCertificationRequest(uint certUserContext, PeriodValidity pDate, IntPtr keysUserContext, IntPtr keysSignatureContext, out byte[] certificationRequest)
		{
			certificationRequest = null;
			CERTAPI_RESULT result = CERTAPIMakeCertificationRequest(certUserContext, pDate, keysUserContext, keysSignatureContext, out var certificationRequestSize);
			if (result != CERTAPI_RESULT.CERTAPI_OK || certificationRequestSize == 0)
			{
				return result;
			}
			checked
			{
				certificationRequest = new byte[(int)certificationRequestSize];
				// The request bytes are read back through the same user context that was passed to
				// the make call.
				return CERTAPIGetCertificationRequest(certUserContext, certificationRequest);
			}
		}

		/// <summary>
		/// pDate goes by reference, so the native decoder both reads the caller's value and can
		/// overwrite it.
		/// </summary>
		public static CERTAPI_RESULT CERTAPIDecodeCertificationRequest(byte[] certificationRequest, uint certUserContext, ref PeriodValidity pDate, IntPtr keysUserContext, IntPtr keysSignatureContext)
		{
			uint certificationRequestSize = (uint)certificationRequest.Length;
			return DecodeCertificationRequest(certificationRequest, certificationRequestSize, certUserContext, ref pDate, keysUserContext, keysSignatureContext);
		}

		/// <summary>
		/// The first call gets the message size and the second fills a buffer of that many bytes,
		/// which is decoded as UTF-16. messageSize therefore counts bytes: 10 bytes become 5
		/// characters. Any terminator bytes included in that count end up inside the string.
		/// </summary>
		public static CERTAPI_RESULT CERTAPIGetLastError(out string message)
		{
			message = null;
			CERTAPI_RESULT result = GetLastError(null, out var messageSize);
			if (result == CERTAPI_RESULT.CERTAPI_OK)
			{
				checked
				{
					byte[] messageBuffer = new byte[(int)messageSize];
					result = GetLastError(messageBuffer, out messageSize);
					if (result == CERTAPI_RESULT.CERTAPI_OK)
					{
						// Decoding covers the whole buffer, not just the part up to a zero.
						message = System.Text.Encoding.Unicode.GetString(messageBuffer);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Sends the path as UTF-16 bytes with no terminator, with the size in bytes and the
		/// CERTAPI_UNICODE code. For example, a 4-character path is sent as 8 bytes with pathSize
		/// 8.
		/// </summary>
		public static CERTAPI_RESULT CERTAPISetWorkPath(string path)
		{
			byte[] bytes = System.Text.Encoding.Unicode.GetBytes(path);
			checked
			{
				uint pathSize = (uint)System.Text.Encoding.Unicode.GetByteCount(path);
				return SetWorkPath(bytes, pathSize, CERTAPI_CODE.CERTAPI_UNICODE);
			}
		}

		/// <summary>
		/// Queries the number size with a null buffer and then fetches the number as ASCII. Any
		/// exception, including a null crl or an oversized length, is turned into CERTAPI_ERROR. On
		/// failure crlNumber is the empty string rather than null.
		/// </summary>
		public static CERTAPI_RESULT CERTAPIGetCRLNumber(byte[] crl, out string crlNumber)
		{
			CERTAPI_RESULT result = CERTAPI_RESULT.CERTAPI_ERROR;
			crlNumber = string.Empty;
			try
			{
				result = CERTAPIGetNumberListRevocationCertificates(crl, (uint)crl.Length, null, out var strNumberSize);
				if (result == CERTAPI_RESULT.CERTAPI_OK)
				{
					checked
					{
						byte[] numberBuffer = new byte[(int)strNumberSize];
						result = CERTAPIGetNumberListRevocationCertificates(crl, (uint)crl.Length, numberBuffer, out strNumberSize);
						if (result == CERTAPI_RESULT.CERTAPI_OK)
						{
							// The whole buffer is decoded, so any trailing zero bytes the native
							// call counts in strNumberSize stay in the string as '\0'.
							crlNumber = System.Text.Encoding.ASCII.GetString(numberBuffer);
						}
					}
				}
			}
			catch
			{
				result = CERTAPI_RESULT.CERTAPI_ERROR;
			}
			return result;
		}
	}
}
