/*
 * Wraps a native cryptographic library in a managed class with two layers. The static layer
 * declares the Cdecl P/Invoke entry points and adds helpers that work out length arguments, turn
 * null or malformed input into a result code, and read variable-size outputs in two calls: first
 * with a null buffer to get the size, then with an allocated buffer. The instance layer either
 * owns or borrows one native context handle and passes it to the static helpers. It throws
 * BHMCMFException for any result other than OK, except where one specific code is mapped to false.
 * Hashing, signing and GOST work run as Init, AddBlock, Done on the shared context, and their
 * results are read back as public parameters of that context.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CMF30NET
{
    /// <summary>
    /// Holds one native context handle. Every instance method passes that handle to the static
    /// layer, so operations on one object share the native state: parameters stored by one call,
    /// such as a signature or hash, are visible to the next.
    /// </summary>
    [Serializable]
    public class CMF30 : IDisposable
    {
        #region Static part of class

        /// <summary>
        /// The native side writes a new handle into context. The parameterless constructor is the
        /// only caller here, and it turns any result other than OK into an exception.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CALDANIX.CMF30_RESULT CMFInitialize(out IntPtr context);

        /// <summary>
        /// The handle is passed by ref, so the native call can update the caller's variable.
        /// Dispose calls this only for contexts that this object created itself.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CALDANIX.CMF30_RESULT CMFUnInitialize([In, Out] ref IntPtr context);

        /// <summary>
        /// Strings go across as null-terminated ANSI strings. passLen is computed by the public
        /// overload below, so callers never pass it themselves.
        /// </summary>
        [DllImport("BHMCMF.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFContainerCreate(
            [In] IntPtr context,
            [In, MarshalAs(UnmanagedType.LPStr)] string pass,
            [In] uint passLen,
            [In] uint contId);

        /// <summary>
        /// Private and overloaded by name: the public helper with the same name drops passLen and
        /// computes it from the password.
        /// </summary>
        [DllImport("BHMCMF.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFContainerImportFromFile(
            [In] IntPtr context,
            [In, MarshalAs(UnmanagedType.LPStr)] string fileName,
            [In, MarshalAs(UnmanagedType.LPStr)] string pass,
            [In] uint passLen);

        /// <summary>
        /// Public and called directly by ContainerExportToFile; it needs no length arguments.
        /// </summary>
        [DllImport("BHMCMF.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern CALDANIX.CMF30_RESULT CMFContainerExportToFile(
            [In] IntPtr context,
            [In, MarshalAs(UnmanagedType.LPStr)] string fileName);

        /// <summary>
        /// The container id comes back through the out parameter and is valid only when the result
        /// is OK.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CALDANIX.CMF30_RESULT CMFContainerGetId(
            [In] IntPtr context,
            out uint id);

        /// <summary>
        /// Same pattern as CMFContainerCreate: the public overload supplies passLen.
        /// </summary>
        [DllImport("BHMCMF.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFContainerSetPassword(
            [In] IntPtr context,
            [In, MarshalAs(UnmanagedType.LPStr)] string pass,
            [In] uint passLen);

        /// <summary>
        /// paramSize is always set from the managed array length by the public wrapper, which also
        /// rejects a null array before the native call.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFSetPublicParameter(
            [In] IntPtr context,
            [In] CALDANIX.ParametersType pType,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] parameter,
            [In] uint paramSize);

        /// <summary>
        /// The buffer has no size attribute because it is called twice: first with null to learn
        /// paramSize, then with an array of that size.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFGetPublicParameter(
            [In] IntPtr context,
            [In] CALDANIX.ParametersType pType,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] parameter,
            out uint paramSize);

        /// <summary>
        /// description may be null with descrSize 0. The wrapper passes that when no description
        /// text is given.
        /// </summary>
        [DllImport("BHMCMF.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFGenParameter(
            [In] IntPtr context,
            [In] CALDANIX.ParametersType pType,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] description,
            [In] uint descrSize);

        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFSetRandExternal(
            [In] IntPtr context,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] data,
            [In] uint dataSize);

        /// <summary>
        /// The native side fills data. The wrapper sizes it at 32 bytes per requested block before
        /// the call.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFGenRandomData(
            [In] IntPtr context,
            [In] uint countBlocks,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] data);

        /// <summary>
        /// CMFHashInit, CMFHashAddBlock and CMFHashDone must be called in that order on the same
        /// context. Hash shows the full sequence, including cleanup on failure.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CALDANIX.CMF30_RESULT CMFHashInit(
            [In] IntPtr context);

        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFHashAddBlock(
            [In] IntPtr context,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] data,
            [In] uint dataSize);

        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CALDANIX.CMF30_RESULT CMFHashDone(
            [In] IntPtr context);

        /// <summary>
        /// The direction picks making or checking a signature. CMFEdsDone's result then carries the
        /// outcome of a check.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CALDANIX.CMF30_RESULT CMFEdsInit(
            [In] IntPtr context,
            [In] CALDANIX.EDSDirection reqMakeSign);

        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFEdsAddBlock(
            [In] IntPtr context,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] data,
            [In] uint dataSize);

        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CALDANIX.CMF30_RESULT CMFEdsDone(
            IntPtr context);

        /// <summary>
        /// Public with no wrapper; PKeyGenerate forwards aType and keySize unchanged.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CALDANIX.CMF30_RESULT CMFPKeyGenerate(
            [In] IntPtr context,
            [In] CALDANIX.PKEYAuthentifycation aType,
            [In] uint keySize);

        /// <summary>
        /// SizeConst 128 matches the exact length check in the public wrapper, which rejects any
        /// other table size before this call.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFSetCHTable(
            [In] IntPtr context,
            [In] CALDANIX.ParametersType pType,
            [In, MarshalAs(UnmanagedType.LPArray, SizeConst = 128)] byte[] chtable,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] description,
            [In] uint descrSize);

        /// <summary>
        /// Besides mode and direction, this names the stored parameter slots that supply the
        /// substitution table and the key. Both must already be in the context, for example from
        /// SetCHTable or PKeyGenerate.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CALDANIX.CMF30_RESULT CMFGOSTInit(
            [In] IntPtr context,
            [In] CALDANIX.GOSTCryptMode cMode,
            [In] CALDANIX.GOSTDirection direction,
            [In] CALDANIX.ParametersType pTypeCHTable,
            [In] CALDANIX.ParametersType pTypeKey);

        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFGOSTAddBlock(
            [In] IntPtr context,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] data,
            [In] uint dataSize);

        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern CALDANIX.CMF30_RESULT CMFGOSTDone(
            [In] IntPtr context);

        /// <summary>
        /// The token is returned as a native pointer plus a size, not in a managed buffer. The
        /// wrapper copies the bytes out.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe CALDANIX.CMF30_RESULT CMFAuthToken2Create(
            [In] IntPtr context,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] Ra,
            [In] uint RaSize,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] Rb,
            [In] uint RbSize,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] id,
            [In] uint idSize,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] byte[] text2,
            [In] uint text2Size,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 10)] byte[] text3,
            [In] uint text3Size,
            [In, Out] ref byte* token,
            out uint tokenSize);

        /// <summary>
        /// Every length argument is taken from the matching array by the public overload.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFAuthToken2Check(
            [In] IntPtr context,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] Rb,
            [In] uint RbSize,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] id,
            [In] uint idSize,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] token,
            [In] uint tokenSize);

        /// <summary>
        /// Same output convention as CMFAuthToken2Create: a native pointer to the token plus its
        /// size.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe CALDANIX.CMF30_RESULT CMFAuthTokenRandCreate(
            [In] IntPtr context,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] Ra,
            [In] uint RaSize,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] Text,
            [In] uint TextSize,
            [In, Out] ref byte* token,
            out uint tokenSize);

        /// <summary>
        /// No context parameter: the text is read from the token bytes alone. signedText is passed
        /// as 1 or 0.
        /// </summary>
        [DllImport("BHMCMF.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFAuthTokenGetText(
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] token,
            [In] uint tokenSize,
            [In] uint signedText,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] text,
            out uint textSize);

        /// <summary>
        /// The exported name is longer than the managed one, so EntryPoint must stay if this
        /// declaration is renamed.
        /// </summary>
        [DllImport("BHMCMF.dll", EntryPoint = "CMFAuthTokenGetRandomOpponent", CallingConvention = CallingConvention.Cdecl)]
        private static extern CALDANIX.CMF30_RESULT CMFAuthTokenGetRandOpponent(
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] token,
            [In] uint tokenSize,
            [In, MarshalAs(UnmanagedType.LPArray)] byte[] r,
            out uint rSize);

        public static CALDANIX.CMF30_RESULT CMFContainerCreate(IntPtr context, string password, uint contId)
        {
            // The length is the ASCII byte count, one byte per character. For example "abc" gives
            // 3, and a six-letter Cyrillic password also gives 6.
            return CMFContainerCreate(context, password, (uint)Encoding.ASCII.GetByteCount(password), contId);
        }

        public static CALDANIX.CMF30_RESULT CMFContainerImportFromFile(IntPtr context, string fileName, string password)
        {
            // The password length is computed the same way as in CMFContainerCreate; the file name
            // needs no length.
            return CMFContainerImportFromFile(context, fileName, password, (uint)Encoding.ASCII.GetByteCount(password));
        }

        public static CALDANIX.CMF30_RESULT CMFContainerSetPassword(IntPtr context, string password)
        {
            return CMFContainerSetPassword(context, password, (uint)Encoding.ASCII.GetByteCount(password));
        }

        public static CALDANIX.CMF30_RESULT CMFSetPublicParameter(IntPtr context, CALDANIX.ParametersType pType, byte[] parameter)
        {
            // Both checks return a result code without calling native code: null gives
            // CMF_NULL_PARAMETER and PTYPE_UNKNOWN gives CMF_PARAMETER_INCORRECT.
            if (parameter == null)
                return CALDANIX.CMF30_RESULT.CMF_NULL_PARAMETER;
            if (pType == CALDANIX.ParametersType.PTYPE_UNKNOWN)
                return CALDANIX.CMF30_RESULT.CMF_PARAMETER_INCORRECT;
            return CMFSetPublicParameter(context, pType, parameter, (uint)parameter.Length);
        }

        public static CALDANIX.CMF30_RESULT CMFGetPublicParameter(IntPtr context, CALDANIX.ParametersType pType, out byte[] parameter)
        {
            // parameter is cleared first, so it is null on every path that does not reach the
            // second native call.
            parameter = null;
            if (pType == CALDANIX.ParametersType.PTYPE_UNKNOWN)
                return CALDANIX.CMF30_RESULT.CMF_PARAMETER_INCORRECT;

            uint UploadSize;
            // A size query with a null buffer. Any result other than OK, such as
            // CMF_PARAMS_NOT_FOUND, is returned as is with parameter still null.
            CALDANIX.CMF30_RESULT err = CMFGetPublicParameter(context, pType, null, out UploadSize);
            if (err == CALDANIX.CMF30_RESULT.CMF_OK)
            {
                // The array length comes from the first call. The second call fills it and reports
                // the size again through UploadSize.
                parameter = new byte[UploadSize];
                err = CMFGetPublicParameter(context, pType, parameter, out UploadSize);
            }
            return err;
        }

        public static CALDANIX.CMF30_RESULT CMFGenParameter(IntPtr context, CALDANIX.ParametersType pType, String description, Encoding coding)
        {
            // With a null description the native call gets a null array and size 0, and coding is
            // not used.
            uint DescrSize = 0;
            byte[] bDescr = null;
            if (description != null)
            {
                bDescr = coding.GetBytes(description);
                DescrSize = (uint)coding.GetByteCount(description);

                // The limit counts encoded bytes, not characters. For example 126 Cyrillic letters
                // are 126 bytes in code page 1251 and pass, but 252 bytes in UTF-8 and are
                // rejected.
                if (DescrSize > 250)
                    return CALDANIX.CMF30_RESULT.CMF_PARAMETER_INCORRECT;
            }

            return CMFGenParameter(context, pType, bDescr, DescrSize);
        }

        public static CALDANIX.CMF30_RESULT CMFSetRandExternal(IntPtr context, byte[] data)
        {
            if (data == null)
                return CALDANIX.CMF30_RESULT.CMF_NULL_PARAMETER;
            return CMFSetRandExternal(context, data, (uint)data.Length);
        }

        public static CALDANIX.CMF30_RESULT CMFGenRandomData(IntPtr context, uint countBlocks, out byte[] data)
        {
            data = null;

            // A request for zero blocks is rejected before anything is allocated, and data stays
            // null.
            if (countBlocks == 0)
                return CALDANIX.CMF30_RESULT.CMF_PARAMETER_INCORRECT;

            // Each block is 32 bytes (256 bits). For example countBlocks 3 allocates 96 bytes for
            // the native call to fill.
            data = new byte[countBlocks * 32];

            return CMFGenRandomData(context, countBlocks, data);
        }

        public static CALDANIX.CMF30_RESULT CMFHashAddBlock(IntPtr context, byte[] data)
        {
            // A null block gives CMF_NULL_PARAMETER. Hash treats that like any other AddBlock
            // failure.
            if (data == null)
                return CALDANIX.CMF30_RESULT.CMF_NULL_PARAMETER;
            return CMFHashAddBlock(context, data, (uint)data.Length);
        }

        public static CALDANIX.CMF30_RESULT CMFEdsAddBlock(IntPtr context, byte[] data)
        {
            // Same null rule as for hashing. CreateEDS and CheckEDS then close the signature
            // operation and throw.
            if (data == null)
                return CALDANIX.CMF30_RESULT.CMF_NULL_PARAMETER;
            return CMFEdsAddBlock(context, data, (uint)data.Length);
        }

        /// <param name="pType">pTTYPE_CurrentCryptooperation или pTTYPE_CHTable</param>
        public static CALDANIX.CMF30_RESULT CMFSetCHTable(IntPtr context, CALDANIX.ParametersType pType, byte[] chtable, String description, Encoding coding)
        {
            if (chtable == null)
                return CALDANIX.CMF30_RESULT.CMF_NULL_PARAMETER;
            // The table must be exactly 128 bytes. This is checked before the description, so a
            // wrong table length wins over a description that is too long.
            if (chtable.Length != 128)
                return CALDANIX.CMF30_RESULT.CMF_GOST_BAD_PARAMS;

            uint DescrSize = 0;
            byte[] bDescr = null;
            // The description rules are the same as in CMFGenParameter: optional, and at most 250
            // encoded bytes.
            if (description != null)
            {
                bDescr = coding.GetBytes(description);
                DescrSize = (uint)coding.GetByteCount(description);

                if (DescrSize > 250)
                    return CALDANIX.CMF30_RESULT.CMF_PARAMETER_INCORRECT;
            }

            return CMFSetCHTable(context, pType, chtable, bDescr, DescrSize);
        }

        public static CALDANIX.CMF30_RESULT CMFGOSTAddBlock(IntPtr context, byte[] data)
        {
            // A null block gives CMF_NULL_PARAMETER. GOSTCrypt then calls CMFGOSTDone before
            // throwing.
            if (data == null)
                return CALDANIX.CMF30_RESULT.CMF_NULL_PARAMETER;
            return CMFGOSTAddBlock(context, data, (uint)data.Length);
        }

        public unsafe static CALDANIX.CMF30_RESULT CMFAuthToken2Create(IntPtr context, byte[] Ra, byte[] Rb, byte[] Id, String Text2, String Text3, 
            out byte[] token, Encoding coding)
        {
            token = null;
            // Null arrays, a null encoding and null or empty texts all give
            // CMF_PARAMETER_INCORRECT, not CMF_NULL_PARAMETER, and token stays null.
            if (coding == null || Ra == null || Rb == null || Id == null || String.IsNullOrEmpty(Text2) || String.IsNullOrEmpty(Text3))
                return CALDANIX.CMF30_RESULT.CMF_PARAMETER_INCORRECT;

            // Both texts are encoded with the caller's encoding. The reader must decode them with
            // the same encoding in CMFAuthTokenGetText.
            byte[] bText2 = coding.GetBytes(Text2);
            byte[] bText3 = coding.GetBytes(Text3);

            uint TokenSize = 0;
            CALDANIX.CMF30_RESULT err = CALDANIX.CMF30_RESULT.CMF_OK;
            // ptr starts null and is set by the native call to the start of the token bytes.
            byte* ptr = null;

            err = CMFAuthToken2Create(context, 
                Ra, (uint)Ra.Length,
                Rb, (uint)Rb.Length,
                Id, (uint)Id.Length,
                bText2, (uint)bText2.Length,
                bText3, (uint)bText3.Length,
                ref ptr, out TokenSize);

            if (err == CALDANIX.CMF30_RESULT.CMF_OK)
            {
                // TokenSize bytes are copied one at a time into a managed array. After that the
                // caller depends only on token, and the local pointer is cleared.
                token = new byte[TokenSize];
                for (int i = 0; i < TokenSize; i++)
                {
                    token[i] = ptr[i];
                }
                ptr = null;
            }

            return err;
        }

        public static CALDANIX.CMF30_RESULT CMFAuthToken2Check(IntPtr context, byte[] Rb, byte[] Id, byte[] token)
        {
            // Unlike its neighbours this helper checks no arguments, so a null array raises
            // NullReferenceException at .Length instead of returning a result code.
            return CMFAuthToken2Check(context, Rb, (uint)Rb.Length, Id, (uint)Id.Length, token, (uint)token.Length);
        }

        public unsafe static CALDANIX.CMF30_RESULT CMFAuthTokenRandCreate(IntPtr context, byte[] Ra, String Text, 
            out byte[] token, Encoding coding)
        {
            token = null;
            // Empty text counts as invalid here just like null, and every rejection gives
            // CMF_PARAMETER_INCORRECT.
            if (String.IsNullOrEmpty(Text) || coding == null || Ra == null)
                return CALDANIX.CMF30_RESULT.CMF_PARAMETER_INCORRECT;

            byte[] bText = coding.GetBytes(Text);

            uint TokenSize = 0;
            CALDANIX.CMF30_RESULT err = CALDANIX.CMF30_RESULT.CMF_OK;
            byte* ptr = null;

            // Ra and the encoded text go in with their lengths. The token comes back through ptr
            // and TokenSize, as in CMFAuthToken2Create.
            err = CMFAuthTokenRandCreate(context,
                Ra, (uint)Ra.Length, 
                bText, (uint)bText.Length, 
                ref ptr, out TokenSize);


            if (err == CALDANIX.CMF30_RESULT.CMF_OK)
            {
                // Copies the native token bytes into a managed array, as in CMFAuthToken2Create.
                token = new byte[TokenSize];
                for (int i = 0; i < TokenSize; i++)
                {
                    token[i] = ptr[i];
                }
                ptr = null;
            }

            return err;
        }

        public static CALDANIX.CMF30_RESULT CMFAuthTokenGetText(byte[] token, bool signedText, out String text, Encoding coding)
        {
            text = null;
            // Null token or encoding is rejected before any native call, and text stays null.
            if (coding == null || token == null)
                return CALDANIX.CMF30_RESULT.CMF_PARAMETER_INCORRECT;

            uint UploadSize = 0;
            CALDANIX.CMF30_RESULT err = CALDANIX.CMF30_RESULT.CMF_OK;

            // The first pass sends a null buffer to learn the text size. signedText picks which
            // text in the token is read, passed as 1 or 0.
            err = CMFAuthTokenGetText(token, (uint)token.Length, signedText ? 1u : 0u, null, out UploadSize);
            if (err == CALDANIX.CMF30_RESULT.CMF_OK)
            {
                byte[] bText = new byte[UploadSize];
                err = CMFAuthTokenGetText(token, (uint)token.Length, signedText ? 1u : 0u, bText, out UploadSize);
                if (err == CALDANIX.CMF30_RESULT.CMF_OK)
                {
                    // The whole buffer sized by the first call is decoded, so the encoding must
                    // match the one used when the token was created.
                    text = coding.GetString(bText);
                }
            }

            return err;
        }

        public static CALDANIX.CMF30_RESULT CMFAuthTokenGetRandomOpponent(byte[] token, out byte[] R)
        {
            R = null;
            if (token == null)
                return CALDANIX.CMF30_RESULT.CMF_PARAMETER_INCORRECT;

            uint UploadSize = 0;
            // Same two-pass read as CMFGetPublicParameter: a size query, then a fill into an array
            // of that size.
            CALDANIX.CMF30_RESULT err = CMFAuthTokenGetRandOpponent(token, (uint)token.Length, null, out UploadSize);
            if (err == CALDANIX.CMF30_RESULT.CMF_OK)
            {
                R = new byte[UploadSize];
                err = CMFAuthTokenGetRandOpponent(token, (uint)token.Length, R, out UploadSize);
            }

            return err;
        }

        #endregion

        #region Non-static part

        /// <summary>
        /// The native handle that every instance method passes on. It is either created by this
        /// object or supplied by the caller.
        /// </summary>
        IntPtr context;
        /// <summary>
        /// Set once by the first Dispose, so later calls from Close or the finalizer do nothing.
        /// </summary>
        bool m_disposed;
        /// <summary>
        /// True only for contexts created by the parameterless constructor. It decides whether
        /// Dispose releases the handle.
        /// </summary>
        bool needDestroyContext;

        public CMF30()
        {
            // The object owns this context, so Dispose will pass it to CMFUnInitialize. A failed
            // initialization throws from the constructor.
            needDestroyContext = true;
            CALDANIX.CMF30_RESULT error = CMF30.CMFInitialize(out context);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
        }

        public CMF30(IntPtr context)
        {
            // A borrowed handle, for example from another instance's GetContext. Disposing this
            // wrapper leaves the handle alone, so the owner must outlive it.
            needDestroyContext = false;
            this.context = context;
        }

        public void Dispose()
        {
            try
            {
                if (!m_disposed)
                {
                    // The flag is set before CMFUnInitialize, so a failed release is not tried
                    // again by a second Dispose or by the finalizer.
                    m_disposed = true;
                    if (needDestroyContext)
                    {
                        // context is passed by ref, so the native side may update the stored
                        // handle while releasing it.
                        CALDANIX.CMF30_RESULT error = CMFUnInitialize(ref context);
                        if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                            throw new CALDANIX.BHMCMFException(error);
                    }
                }
                // This is skipped when CMFUnInitialize throws. The finalizer then calls Dispose
                // again, which finds m_disposed set and only suppresses finalization.
                GC.SuppressFinalize(this);
            }
            catch (DllNotFoundException)
            {
            }
        }

        /// <summary>
        /// The finalizer swallows BHMCMFException, so a failed release during garbage collection
        /// does not escape the finalizer thread.
        /// </summary>
        ~CMF30()
        {
            try
            {
                Dispose();
            }
            catch (CALDANIX.BHMCMFException)
            {
            }
        }

        public void Close()
        {
            // Same as Dispose, so calling both Close and Dispose is harmless.
            Dispose();
        }

        /// <summary>
        /// Получить указатель на контекст, с которым работает объект
        /// </summary>
        public IntPtr GetContext()
        {
            // Passing this handle to CMF30(IntPtr) gives a second wrapper that shares the same
            // native state but does not own it.
            return context;
        }

        /// <summary>
        /// Создание контейнера
        /// </summary>
        /// <param name="password">Пароль</param>
        /// <param name="contId">ID контейнера</param>
        public void ContainerCreate(string password, uint contId)
        {
            // Each wrapper method below follows this pattern: call the static helper with the
            // stored context and turn any non-OK result into BHMCMFException.
            CALDANIX.CMF30_RESULT error = CMF30.CMFContainerCreate(context, password, contId);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Импортирует параметры контейнера из файла в текущий рабочий контейнер
        /// </summary>
        /// <param name="contFileName">Имя файла, откуда читать контейнер</param>
        /// <param name="password">Пароль, которым закодирован контейнер</param>
        public void ContainerImportFromFile(string contFileName, string password)
        {
            CALDANIX.CMF30_RESULT error = CMF30.CMFContainerImportFromFile(context, contFileName, password);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Экспортирует параметры контейнера в файл
        /// </summary>
        /// <param name="contFileName">Имя файла, в который нужно экспортировать контейнер</param>
        public void ContainerExportToFile(string contFileName)
        {
            CALDANIX.CMF30_RESULT error = CMF30.CMFContainerExportToFile(context, contFileName);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Получить ID текущего рабочего контейнера
        /// </summary>
        public uint ContainerGetId()
        {
            uint id;
            CALDANIX.CMF30_RESULT error = CMF30.CMFContainerGetId(context, out id);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
            return id;
        }

        /// <summary>
        /// Установить пароль контейнера, которым будут шифроваться параметры.<br></br> 
        /// При успешном выполнении операции текущий пароль изменится, и будет использовать в дальнейшем для кодирования параметров контейнера.
        /// </summary>
        /// <param name="password">Новый пароль контейнера</param>
        public void ContainerSetPassword(string password)
        {
            CALDANIX.CMF30_RESULT error = CMF30.CMFContainerSetPassword(context, password);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Попытка получить открытый параметр из контейнера.
        /// </summary>
        /// <param name="pType">Тип параметра. см PublicParametersType</param>
        /// <param name="data">Параметр, возвращается NULL, если операция неудачна или параметры этого типа отсутствуют</param>
        /// <returns>true - параметр получен, false - параметр отсутствует</returns>
        public bool TryGetPublicParameter(CALDANIX.ParametersType pType, out byte[] data)
        {
            // Only CMF_PARAMS_NOT_FOUND means an absent parameter (false with data null). Other
            // failures throw, including CMF_PARAMETER_INCORRECT for PTYPE_UNKNOWN.
            CALDANIX.CMF30_RESULT error = CMF30.CMFGetPublicParameter(context, pType, out data);
            if (error == CALDANIX.CMF30_RESULT.CMF_OK)
                return true;
            else if (error == CALDANIX.CMF30_RESULT.CMF_PARAMS_NOT_FOUND)
                return false;
            else
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Получить открытый параметр из текущего рабочего контейнера.
        /// </summary>
        /// <param name="pType">Тип параметра. см PublicParametersType</param>
        /// <returns>Параметр</returns>
        public byte[] GetPublicParameter(CALDANIX.ParametersType pType)
        {
            byte[] data;
            // Unlike TryGetPublicParameter, a missing parameter throws here too. Hash and
            // CreateEDS use this to read their results.
            CALDANIX.CMF30_RESULT error = CMF30.CMFGetPublicParameter(context, pType, out data);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
            return data;
        }

        /// <summary>
        /// Загрузить параметр в текущий рабочий контейнер
        /// </summary>
        /// <param name="pType">Тип параметра. см PublicParametersType</param>
        /// <param name="data">Параметр</param>
        public void SetPublicParameter(CALDANIX.ParametersType pType, byte[] data)
        {
            // A null array or PTYPE_UNKNOWN fails inside the static helper and surfaces here as
            // BHMCMFException.
            CALDANIX.CMF30_RESULT error = CMF30.CMFSetPublicParameter(context, pType, data);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Генерация блоков параметров, приготовление описания для созданного блока параметров, с последующим сохранением в текущем рабочем контейнере
        /// </summary>
        /// <param name="pType">Тип параметра. см PublicParametersType</param>
        /// <param name="description">Текст описания, до 250 байт в указанной кодировке</param>
        /// <param name="coding">например Encoding.GetEncoding(1251) или Encoding.ASCII</param>
        public void GenParameter(CALDANIX.ParametersType pType, String description, Encoding coding)
        {
            // description may be null. Its encoded length is limited to 250 bytes by the static
            // helper.
            CALDANIX.CMF30_RESULT error = CMF30.CMFGenParameter(context, pType, description, coding);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Копирует все открытые параметры в другой рабочий объект
        /// </summary>
        public void CopyPublicParameters(CMF30 cmfWorker)
        {
            try
            {
                // Each value of PublicParametersType is cast numerically to ParametersType. Absent
                // parameters are skipped, and any other read or write error stops the copy
                // partway, with earlier parameters already copied.
                foreach (var val in Enum.GetValues(typeof(CALDANIX.PublicParametersType)))
                {
                    byte[] data;
                    if (TryGetPublicParameter((CALDANIX.ParametersType)val, out data))
                        cmfWorker.SetPublicParameter((CALDANIX.ParametersType)val, data);
                }
            }
            catch (CALDANIX.BHMCMFException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Передать внешние случайные данные
        /// </summary>
        /// <param name="data">Внешние случайные данные</param>
        public void SetRandExternal(byte[] data)
        {
            CALDANIX.CMF30_RESULT error = CMFSetRandExternal(context, data);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Генерирует случайную последовательность длиной countBlocks блоков
        /// </summary>
        /// <param name="countBlocks">Размер запрашиваемой случайной последовательности в 256 битных блоках</param>
        public byte[] GenRandomData(uint countBlocks)
        {
            byte[] data;
            // Zero blocks throws with CMF_PARAMETER_INCORRECT. Otherwise the array holds 32 bytes
            // per block.
            CALDANIX.CMF30_RESULT error = CMFGenRandomData(context, countBlocks, out data);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
            return data;
        }

        /// <summary>
        /// Рассчитывает хэш данных
        /// </summary>
        /// <returns>Хэш данных в обратном порядке байт</returns>
        public byte[] Hash(byte[] data)
        {
            // The hash sequence runs on the shared context, so it must not interleave with another
            // operation on the same object.
            CALDANIX.CMF30_RESULT error = CMFHashInit(context);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);

            error = CMFHashAddBlock(context, data);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
            {
                // The operation is closed before throwing, and this call's own result is ignored,
                // so the exception carries the AddBlock error. A null data array also lands here.
                CMFHashDone(context);
                throw new CALDANIX.BHMCMFException(error);
            }

            error = CMFHashDone(context);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);

            // The digest is read from the context's PTYPE_HASH parameter. The array is then
            // reversed in place, so bytes 01 02 03 are returned as 03 02 01.
            byte[] hash = GetPublicParameter(CALDANIX.ParametersType.PTYPE_HASH);
            Array.Reverse(hash);
            return hash;
        }

        /// <summary>
        /// Создает ЭЦП
        /// </summary>
        /// <returns>Подпись</returns>
        public byte[] CreateEDS(byte[] data)
        {
            // Same Init, AddBlock, Done sequence as Hash, in signing direction.
            CALDANIX.CMF30_RESULT error = CMFEdsInit(context, CALDANIX.EDSDirection.EDS_MAKE);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);

            error = CMFEdsAddBlock(context, data);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
            {
                CMFEdsDone(context);
                throw new CALDANIX.BHMCMFException(error);
            }

            error = CMFEdsDone(context);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);

            // The signature is read from the PTYPE_EDS parameter, where CheckEDS(data, sign) later
            // puts a signature to verify.
            return GetPublicParameter(CALDANIX.ParametersType.PTYPE_EDS);
        }

        /// <summary>
        /// Проверяет ЭЦП
        /// </summary>
        /// <returns>TRUE - подпись проверена, FALSE - ошибка подписи</returns>
        public bool CheckEDS(byte[] data)
        {
            // Checks data against the signature already stored in PTYPE_EDS, such as one left
            // there by CreateEDS or set by the overload below.
            CALDANIX.CMF30_RESULT error = CMFEdsInit(context, CALDANIX.EDSDirection.EDS_CHECK);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);

            error = CMFEdsAddBlock(context, data);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
            {
                CMFEdsDone(context);
                throw new CALDANIX.BHMCMFException(error);
            }

            error = CMFEdsDone(context);
            // CMF_EDS_SIGN_INCORRECT from the final step means a wrong signature and maps to
            // false. Any other failure throws.
            if (error == CALDANIX.CMF30_RESULT.CMF_OK)
                return true;
            else if (error == CALDANIX.CMF30_RESULT.CMF_EDS_SIGN_INCORRECT)
                return false;
            else
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Проверяет ЭЦП
        /// </summary>
        /// <returns>TRUE - подпись проверена, FALSE - ошибка подписи</returns>
        public bool CheckEDS(byte[] data, byte[] sign)
        {
            // The signature must be stored before the check, because CheckEDS(data) reads it from
            // the context. It stays in the context afterwards.
            SetPublicParameter(CALDANIX.ParametersType.PTYPE_EDS, sign);
            return CheckEDS(data);
        }

        /// <summary>
        /// Генерирует ключ
        /// </summary>
        /// <param name="keySize">Размер ключа</param>
        public void PKeyGenerate(CALDANIX.PKEYAuthentifycation aType, uint keySize)
        {
            // aType and keySize go straight to the native call, with no checks here.
            CALDANIX.CMF30_RESULT error = CMFPKeyGenerate(context, aType, keySize);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Установить таблицу замены и сохранить в контейнере
        /// </summary>
        /// <param name="pType">pTTYPE_CHTable или pTTYPE_CurrentCryptooperation</param>
        public void SetCHTable(byte[] chtable, CALDANIX.ParametersType pType, String description, Encoding coding)
        {
            // chtable must be exactly 128 bytes and the description at most 250 encoded bytes,
            // otherwise this throws with the code from the static helper.
            CALDANIX.CMF30_RESULT error = CMFSetCHTable(context, pType, chtable, description, coding);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Шифрование/Расшифрование данных
        /// </summary>
        /// <param name="cMode">Режим шифрования</param>
        /// <param name="chtable">pTTYPE_CHTable или pTTYPE_CurrentCryptooperation</param>
        /// <param name="key">pTTYPE_Key или pTTYPE_CurrentCryptooperation</param>
        public void GOSTCrypt(byte[] data, CALDANIX.GOSTCryptMode cMode, CALDANIX.GOSTDirection cDirection,
            CALDANIX.ParametersType chtable, CALDANIX.ParametersType key)
        {
            // chtable and key name parameter slots in the context, not raw bytes, so those slots
            // must already be filled.
            CALDANIX.CMF30_RESULT error = CMFGOSTInit(context, cMode, cDirection, chtable, key);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);

            // On AddBlock failure the operation is closed before throwing, as in Hash. The method
            // returns nothing.
            error = CMFGOSTAddBlock(context, data);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
            {
                CMFGOSTDone(context);
                throw new CALDANIX.BHMCMFException(error);
            }

            error = CMFGOSTDone(context);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Создает токен аутентификации
        /// </summary>
        public byte[] CMFAuthToken2Create(byte[] Ra, byte[] Rb, byte[] Id, String Text2, String Text3, Encoding coding)
        {
            byte[] token;
            // Resolves to the static overload with the out token and encoding. The token bytes are
            // copied out of native memory there.
            CALDANIX.CMF30_RESULT error = CMFAuthToken2Create(context, Ra, Rb, Id, Text2, Text3, out token, coding);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
            return token;
        }

        /// <summary>
        /// Проверяет токен аутентификации
        /// </summary>
        /// <returns>TRUE - операция выполнена успешно, FALSE - токен не прошёл проверку</returns>
        public bool CMFAuthToken2Check(byte[] Rb, byte[] Id, byte[] token)
        {
            // CMF_EDS_SIGN_INCORRECT means the token failed the check (false). Other results
            // throw, and null arguments fail with NullReferenceException in the static helper.
            CALDANIX.CMF30_RESULT error = CMFAuthToken2Check(context, Rb, Id, token);
            if (error == CALDANIX.CMF30_RESULT.CMF_OK)
                return true;
            else if (error == CALDANIX.CMF30_RESULT.CMF_EDS_SIGN_INCORRECT)
                return false;
            else
                throw new CALDANIX.BHMCMFException(error);
        }

        /// <summary>
        /// Создает токен для инициирования аутентификации
        /// </summary>
        public byte[] CMFAuthTokenRandCreate(byte[] Ra, String Text, Encoding coding)
        {
            byte[] token;
            // Null or empty Text, a null Ra or a null encoding throws with
            // CMF_PARAMETER_INCORRECT.
            CALDANIX.CMF30_RESULT error = CMFAuthTokenRandCreate(context, Ra, Text, out token, coding);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
            return token;
        }

        /// <summary>
        /// Получает текст сообщения, который шифровался/подписывался удаленной стороной.
        /// </summary>
        public String CMFAuthTokenGetText(byte[] token, bool signedText, Encoding coding)
        {
            String text;
            // The same encoding as at creation is needed, or the returned text is decoded wrongly.
            CALDANIX.CMF30_RESULT error = CMFAuthTokenGetText(token, signedText, out text, coding);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
            return text;
        }

        /// <summary>
        /// Получает случайные данные, которые заготовил для аутентификации удаленный клиент.
        /// </summary>
        public byte[] CMFAuthTokenGetRandomOpponent(byte[] token)
        {
            byte[] R;
            // A null token throws with CMF_PARAMETER_INCORRECT. Otherwise R is filled by the
            // two-pass read.
            CALDANIX.CMF30_RESULT error = CMFAuthTokenGetRandomOpponent(token, out R);
            if (error != CALDANIX.CMF30_RESULT.CMF_OK)
                throw new CALDANIX.BHMCMFException(error);
            return R;
        }

        #endregion

    }
}
