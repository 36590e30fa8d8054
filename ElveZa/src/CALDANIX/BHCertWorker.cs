/*
 * Validates an end-entity certificate against a root CA certificate, a revocation list and,
 * optionally, a suspension list, using the native CertAPI and CMF30 wrappers. It also offers
 * helpers that extract keys, a CRL number or a CRL validity window. The public CheckCertificate
 * methods drive a private BHCertChecker: it sets the CertAPI work path on construction, keeps
 * native contexts and list handles in its fields as each step runs, and releases them all, plus
 * the work path, in Dispose. The chain stops at the first status other than CERT_VALID, and
 * unexpected native failures become exceptions rather than statuses. The static helpers each set
 * and reset the work path themselves.
 */
using System;
using System.Text;
using CertAPINET;
using CMF30NET;
using CERTAPI_RESULT = BHCertAPINET.CERTAPI_RESULT;
using PeriodValidity = BHCertAPINET.PeriodValidity;

namespace CALDANIX
{
    /// <summary>
    /// Holds no state of its own; all native state lives either in a BHCertChecker instance or in
    /// locals of the static helpers.
    /// </summary>
    public class BHCertWorker
    {
        #region Утилитные функции

        /// <summary>
        /// Every failure path in this class ends here by throwing a plain Exception carrying the
        /// message, so code after a call to Error does not run.
        /// </summary>
        private static void Error(string message)
        {
            throw new Exception(message);
        }

        /// <summary>
        /// When checkLastError is true, CertAPI's own last-error text, if non-empty, is appended
        /// after " Last error: " before throwing.
        /// </summary>
        private static void Error(string message, bool checkLastError)
        {
            if (checkLastError)
            {
                string certapiMessage = null;
                CertAPI.CERTAPIGetLastError(out certapiMessage);
                if (!string.IsNullOrEmpty(certapiMessage))
                {
                    message = message + " Last error: " + certapiMessage;
                }
            }
            
            Error(message);
        }

        /// <summary>
        /// Does nothing on CERTAPI_OK; otherwise throws with a message built as "function result
        /// message", followed by CertAPI's last error. Used only for failures that are not mapped
        /// to a CheckCertStatus.
        /// </summary>
        private static void LogAndCheck(string function, CERTAPI_RESULT certapiRes, string message)
        {
            if (certapiRes != CERTAPI_RESULT.CERTAPI_OK)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(function)
                    .Append(" ")
                    .Append(certapiRes)
                    .Append(" ")
                    .Append(message);

                Error(sb.ToString(), true);
            }
        }
        /// <summary>
        /// CMF30 counterpart: throws on anything but CMF_OK, but does not query CertAPI's last
        /// error because the failing call is not a CertAPI one.
        /// </summary>
        private static void LogAndCheck(string function, CMF30_RESULT cmfRes, string message)
        {
            if (cmfRes != CMF30_RESULT.CMF_OK)
            {
                Error(function + " " + cmfRes + " " + message);
            }
        }

        /// <summary>
        /// Holds the native state of one verification run, and its public methods depend on call
        /// order. LoadRootCaCertificate runs first because later decodes use cmfCA.
        /// CheckSubjectCertificate must precede the list lookups because it fills serialSubj. Each
        /// Load*List call must precede its matching CheckSubjectIn* call because it fills crl or
        /// csl. The instance must be disposed to free its contexts.
        /// </summary>
        private class BHCertChecker : IDisposable
        {
            /// <summary>
            /// The single moment against which every validity period in this run is checked by
            /// CheckPeriod.
            /// </summary>
            DateTime dateNow;

            /// <summary>
            /// CMF context handles. cmfCA is later assigned the same handle as cmfKeysCA, so on
            /// disposal only cmfKeysCA and cmfSubj are uninitialized.
            /// </summary>
            IntPtr cmfKeysCA = IntPtr.Zero;
            IntPtr cmfCA = IntPtr.Zero;
            IntPtr cmfSubj = IntPtr.Zero;

            /// <summary>
            /// Validity windows filled by the decode calls for the CA, the subject, the CRL and the
            /// CSL.
            /// </summary>
            PeriodValidity pCA;
            PeriodValidity pSubj;
            PeriodValidity pCrl;
            PeriodValidity pCsl;

            /// <summary>
            /// serialSubj is filled by CheckSubjectCertificate and is the key looked up in both
            /// lists.
            /// </summary>
            string serialCA;
            string serialSubj;

            /// <summary>
            /// CertAPI context handles, one per decode call; each is created by CERTAPIInitialize
            /// and released in UninitializeCtxs.
            /// </summary>
            uint certapiIssuerCA;
            uint certapiCA;
            uint certapiIssuerSubj;
            uint certapiSubj;
            uint certapiCrl;
            uint certapiCsl;

            /// <summary>
            /// Handles of the decoded revocation and suspension lists; they stay zero until the
            /// matching Load* method runs.
            /// </summary>
            uint crl;
            uint csl;

            /// <summary>
            /// Result shared by the list helpers, which the public wrappers translate to
            /// list-specific CheckCertStatus values.
            /// </summary>
            private enum MyCheckStatus
            {
                VALID,
                DATE_INVALID,
                SIGN_INVALID,
                CERT_IN_LIST
            }

            /// <summary>
            /// Sets the CertAPI work path before anything else. If that fails it throws here, and
            /// since the using block is not yet entered, Dispose does not run.
            /// </summary>
            public BHCertChecker(string workPath, DateTime dateNow)
            {
                CERTAPI_RESULT certapiRes = CertAPI.CERTAPISetWorkPath(workPath);

                LogAndCheck("CERTAPISetWorkPath", certapiRes, "Ошибка при установке рабочего каталога: \"" + workPath + "\"");

                this.dateNow = dateNow;
            }

            /// <summary>
            /// Creates one CMF context, loads the root certificate's keys into it, then decodes the
            /// same certificate with that context as both arguments, so the CA certificate is
            /// checked against its own keys. An incorrect signature yields CERT_CA_SIGN_INVALID,
            /// any other decode failure throws, and a date outside pCA yields CERT_CA_DATE_INVALID.
            /// </summary>
            public CheckCertStatus LoadRootCaCertificate(byte[] rootCaCert)
            {
                CERTAPI_RESULT certapiRes;
                CMF30_RESULT cmfRes;

                cmfRes = CMF30.CMFInitialize(out cmfKeysCA);
                LogAndCheck("CMFInitialize", cmfRes, "Ошибка при инициализации контекста CMF.");
                // The CA context doubles as the verifying context passed to the subject and list
                // decodes.
                cmfCA = cmfKeysCA;

                certapiRes = CertAPI.CERTAPIInitialize(out certapiIssuerCA);
                LogAndCheck("CERTAPIInitialize", certapiRes, "Ошибка при инициализации контекста CertAPI.");

                certapiRes = CertAPI.CERTAPIInitialize(out certapiCA);
                LogAndCheck("CERTAPIInitialize", certapiRes, "Ошибка при инициализации контекста CertAPI.");

                certapiRes = CertAPI.CERTAPIGetKeysFromCertificate(rootCaCert, (uint)(int)cmfKeysCA);
                LogAndCheck("CERTAPIGetKeysFromCertificate", certapiRes, "Ошибка при получении ключей из сертификата корневого УЦ.");

                certapiRes = CertAPI.CERTAPIDecodeCertificate(
                    rootCaCert,
                    out serialCA,
                    certapiIssuerCA,
                    certapiCA,
                    out pCA,
                    (uint)(int)cmfCA,
                    (uint)(int)cmfKeysCA);

                if (certapiRes != CERTAPI_RESULT.CERTAPI_OK)
                {
                    if (certapiRes == CERTAPI_RESULT.CERTAPI_EDS_SIGN_INCORRECT)
                    {
                        return CheckCertStatus.CERT_CA_SIGN_INVALID;
                    }
                    else
                    {
                        LogAndCheck("CERTAPIDecodeCertificate", certapiRes, "Ошибка при декодировании сертификата корневого УЦ.");
                    }
                }

                // The period is checked only after a successful decode, since that call is what
                // fills pCA.
                if (!CheckPeriod(pCA, dateNow))
                {
                    return CheckCertStatus.CERT_CA_DATE_INVALID;
                }

                return CheckCertStatus.CERT_VALID;
            }

            /// <summary>
            /// Shared by CRL and CSL loading. The ref parameters are the caller's fields, so the
            /// created context, list handle and period stay on the checker for later lookups and
            /// disposal.
            /// </summary>
            private MyCheckStatus LoadCertificateList(byte[] clBuffer, ref uint cl, ref uint certapiCl, ref PeriodValidity pCl)
            {
                CERTAPI_RESULT certapiRes;

                 certapiRes = CertAPI.CERTAPIInitialize(out certapiCl);
                 LogAndCheck("CERTAPIInitialize", certapiRes, "Ошибка при инициализации контекста CertAPI.");

                cl = CertAPI.CERTAPICreateListRevocationCertificates();
                // A zero handle means the list could not be created; this throws with CertAPI's
                // last error appended.
                if (cl == 0)
                {
                    Error("CERTAPICreateListRevocationCertificates == 0", true);
                }

                // Decodes the buffer into cl with cmfCA as the CMF context, so
                // LoadRootCaCertificate must have run first.
                certapiRes = CertAPI.CERTAPIDecodeCertificateList(
                    certapiCl,
                    clBuffer,
                    out pCl,
                    cl,
                    (uint)(int)cmfCA);

                if (certapiRes != CERTAPI_RESULT.CERTAPI_OK)
                {
                    if (certapiRes == CERTAPI_RESULT.CERTAPI_EDS_SIGN_INCORRECT)
                    {
                        return MyCheckStatus.SIGN_INVALID;
                    }
                    else
                    {
                        LogAndCheck("CERTAPIDecodeCertificateList", certapiRes, "Ошибка при декодировании списка сертификатов.");
                    }
                }

                if (!CheckPeriod(pCl, dateNow))
                {
                    return MyCheckStatus.DATE_INVALID;
                }

                return MyCheckStatus.VALID;
            }


            /// <summary>
            /// Maps the shared result to CRL statuses. CERT_IN_LIST never comes from
            /// LoadCertificateList, so that value reaches the default branch, which throws.
            /// </summary>
            public CheckCertStatus LoadCertificateRevocationList(byte[] crlBuffer)
            {
                MyCheckStatus checkStatus = LoadCertificateList(crlBuffer, ref crl, ref certapiCrl, ref pCrl);

                switch (checkStatus)
                {
                    case MyCheckStatus.VALID:
                        return CheckCertStatus.CERT_VALID;
                    case MyCheckStatus.DATE_INVALID:
                        return CheckCertStatus.CRL_DATE_INVALID;
                    case MyCheckStatus.SIGN_INVALID:
                        return CheckCertStatus.CRL_SIGN_INVALID;
                    default:
                        // Error always throws; the return only completes the method's return
                        // paths.
                        Error("LoadCertificateRevocationList: Внутренняя ошибка");
                        return CheckCertStatus.CERT_VALID;
                }
            }

            /// <summary>
            /// Same flow as the CRL loader, but it stores into csl, certapiCsl and pCsl and maps to
            /// CSL statuses.
            /// </summary>
            public CheckCertStatus LoadCertificateSuspensionList(byte[] cslBuffer)
            {
                MyCheckStatus checkStatus = LoadCertificateList(cslBuffer, ref csl, ref certapiCsl, ref pCsl);

                switch (checkStatus)
                {
                    case MyCheckStatus.VALID:
                        return CheckCertStatus.CERT_VALID;
                    case MyCheckStatus.DATE_INVALID:
                        return CheckCertStatus.CSL_DATE_INVALID;
                    case MyCheckStatus.SIGN_INVALID:
                        return CheckCertStatus.CSL_SIGN_INVALID;
                    default:
                        Error("LoadCertificateSuspensionList: Внутренняя ошибка");
                        return CheckCertStatus.CERT_VALID;
                }
            }

            /// <summary>
            /// Searches a decoded list for the serial: CERTAPI_OK means found,
            /// CERTAPI_CERTIFICATE_NOT_FOUND means absent, and any other result throws. The
            /// returned flags are not examined.
            /// </summary>
            private MyCheckStatus CheckSubjectInCertificateList(uint certificateList, String serialSubj)
            {
                CERTAPI_RESULT certapiRes;
                uint flags = 0;

                certapiRes = CertAPI.CERTAPIFindCertificateInList(certificateList, serialSubj, out flags);

                if (certapiRes == CERTAPI_RESULT.CERTAPI_OK)
                {
                    return MyCheckStatus.CERT_IN_LIST;
                }

                if (certapiRes != CERTAPI_RESULT.CERTAPI_CERTIFICATE_NOT_FOUND)
                {
                    LogAndCheck("CERTAPIFindCertificateInList", certapiRes, "Ошибка при поиске сертификата в списке.");
                }

                return MyCheckStatus.VALID;
            }

            /// <summary>
            /// Relies on crl from LoadCertificateRevocationList and on serialSubj from
            /// CheckSubjectCertificate.
            /// </summary>
            public CheckCertStatus CheckSubjectInCertificateRevocationList()
            {
                MyCheckStatus checkStatus = CheckSubjectInCertificateList(crl, serialSubj);

                switch (checkStatus)
                {
                    case MyCheckStatus.VALID:
                        return CheckCertStatus.CERT_VALID;
                    case MyCheckStatus.CERT_IN_LIST:
                        return CheckCertStatus.CERT_IN_CRL;
                    default:
                        Error("Внутренняя ошибка");
                        return CheckCertStatus.CERT_VALID;
                }
            }


            /// <summary>
            /// Same as the CRL lookup but against csl, reporting CERT_IN_CSL when the serial is
            /// listed.
            /// </summary>
            public CheckCertStatus CheckSubjectInCertificateSuspensionList()
            {
                MyCheckStatus checkStatus = CheckSubjectInCertificateList(csl, serialSubj);

                switch (checkStatus)
                {
                    case MyCheckStatus.VALID:
                        return CheckCertStatus.CERT_VALID;
                    case MyCheckStatus.CERT_IN_LIST:
                        return CheckCertStatus.CERT_IN_CSL;
                    default:
                        Error("Внутренняя ошибка");
                        return CheckCertStatus.CERT_VALID;
                }
            }

            /// <summary>
            /// Decodes the subject certificate with its own CMF context and passes cmfCA, which
            /// holds the root CA's keys, as the last argument. On success, serialSubj and pSubj are
            /// filled for the later steps; an incorrect signature returns CERT_SIGN_INVALID and
            /// other failures throw.
            /// </summary>
            public CheckCertStatus CheckSubjectCertificate(byte[] subjCert)
            {
                CERTAPI_RESULT certapiRes;

                CMF30.CMFInitialize(out cmfSubj);
                CertAPI.CERTAPIInitialize(out certapiIssuerSubj);
                CertAPI.CERTAPIInitialize(out certapiSubj);

                certapiRes = CertAPI.CERTAPIDecodeCertificate(
                    subjCert,
                    out serialSubj,
                    certapiIssuerSubj,
                    certapiSubj,
                    out pSubj,
                    (uint)(int)cmfSubj,
                    (uint)(int)cmfCA);

                if (certapiRes != CERTAPI_RESULT.CERTAPI_OK)
                {
                    if (certapiRes == CERTAPI_RESULT.CERTAPI_EDS_SIGN_INCORRECT)
                    {
                        return CheckCertStatus.CERT_SIGN_INVALID;
                    }
                    else
                    {
                        LogAndCheck("CERTAPIDecodeCertificate", certapiRes, "Ошибка при декодировании сертификата субъекта.");
                    }
                }

                // The subject's period is checked against the same dateNow as the CA and the
                // lists.
                if (!CheckPeriod(pSubj, dateNow))
                {
                    return CheckCertStatus.CERT_DATE_INVALID;
                }


                return CheckCertStatus.CERT_VALID;

            }          

            /// <summary>
            /// Passes every list and context field to its release call, including fields whose
            /// setting step never ran; those still hold zero.
            /// </summary>
            private void UninitializeCtxs()
            {
                CertAPI.CERTAPICloseListRevocationCertificates(ref crl);
                CertAPI.CERTAPICloseListRevocationCertificates(ref csl);
                CMF30.CMFUnInitialize(ref cmfKeysCA);
                CMF30.CMFUnInitialize(ref cmfSubj);

                CertAPI.CERTAPIUnInitialize(ref certapiIssuerCA);
                CertAPI.CERTAPIUnInitialize(ref certapiCA);
                CertAPI.CERTAPIUnInitialize(ref certapiIssuerSubj);
                CertAPI.CERTAPIUnInitialize(ref certapiSubj);
                CertAPI.CERTAPIUnInitialize(ref certapiCrl);
                CertAPI.CERTAPIUnInitialize(ref certapiCsl);
            }

            /// <summary>
            /// Releases the native handles first, then resets the work path set in the constructor.
            /// </summary>
            public void Dispose()
            {
                UninitializeCtxs();
                CertAPI.CERTAPIResetWorkPath();
            }
        }


        /// <summary>
        /// Compares d against both ends of p, field by field from year down to second, with both
        /// ends inclusive. At each level a value below the begin field (or above the end field)
        /// rejects at once, an equal value falls through to the next finer field, and anything else
        /// satisfies that bound. For example, with year, month and day equal to the begin values
        /// and beginHour 12, d.Hour 11 returns false, while d.Hour 13 passes without looking at
        /// minutes. Milliseconds are ignored.
        /// </summary>
        private static bool CheckPeriod(PeriodValidity p, DateTime d)
        {
            if (d.Year < p.beginYear) { return false; }
            if (d.Year <= p.beginYear)
            {
                if (d.Month < p.beginMonth) { return false; }
                if (d.Month <= p.beginMonth)
                {
                    if (d.Day < p.beginDay) { return false; }
                    if (d.Day <= p.beginDay)
                    {
                        if (d.Hour < p.beginHour) { return false; }
                        if (d.Hour <= p.beginHour)
                        {
                            if (d.Minute < p.beginMinute) { return false; }
                            if (d.Minute <= p.beginMinute)
                            {
                                if (d.Second < p.beginSecond) { return false; }
                            }
                        }
                    }
                }
            }

            // The end bound mirrors the begin bound, so a second equal to endSecond still counts
            // as inside the period.
            if (d.Year > p.endYear) { return false; }
            if (d.Year >= p.endYear)
            {
                if (d.Month > p.endMonth) { return false; }
                if (d.Month >= p.endMonth)
                {
                    if (d.Day > p.endDay) { return false; }
                    if (d.Day >= p.endDay)
                    {
                        if (d.Hour > p.endHour) { return false; }
                        if (d.Hour >= p.endHour)
                        {
                            if (d.Minute > p.endMinute) { return false; }
                            if (d.Minute >= p.endMinute)
                            {
                                if (d.Second > p.endSecond) { return false; }
                            }
                        }
                    }
                }
            }

            return true;
        }
        #endregion

        #region Функции, использующиеся в КриптоПро

        /// <summary>
        /// Loads the keys from cert into the caller's CMF context. On success the work path is
        /// reset at once. On any failure, including setting the work path, CertAPI's last-error
        /// text is thrown as BHMCMFException with code CMF_CERTAPI_MEMORY_ERROR, and the finally
        /// block resets the work path.
        /// </summary>
        public static void GetCertificateKeys(
            byte[] cert,
            IntPtr cmfContext,
            string workDir)
        {
            var res = CertAPI.CERTAPISetWorkPath(workDir);
            // Key extraction runs only if the work path was set.
            if (res == CERTAPI_RESULT.CERTAPI_OK)
                res = CertAPI.CERTAPIGetKeysFromCertificate(cert, (uint)(int)cmfContext);
            if (res == CERTAPI_RESULT.CERTAPI_OK)
                CertAPI.CERTAPIResetWorkPath();


            if (res != CERTAPI_RESULT.CERTAPI_OK)
            {
                // Both throws here are BHMCMFException, which the filter lets pass unchanged. Only
                // an unexpected exception from CERTAPIGetLastError is wrapped, and it is kept as
                // the inner exception.
                try
                {
                    string message = null;
                    res = CertAPI.CERTAPIGetLastError(out message);
                    if (res == CERTAPI_RESULT.CERTAPI_OK)
                    {
                        throw new BHMCMFException(message, CMF30_RESULT.CMF_CERTAPI_MEMORY_ERROR);
                    }
                    throw new BHMCMFException("Не удалось получить сообщение об ошибке SOLVIZACertAPI", CMF30_RESULT.CMF_CERTAPI_MEMORY_ERROR);
                }
                catch (Exception e) when (!(e is BHMCMFException))
                {
                    throw new BHMCMFException("Не удалось получить сообщение об ошибке SOLVIZACertAPI", CMF30_RESULT.CMF_CERTAPI_MEMORY_ERROR, e);
                }
                finally
                {
                    CertAPI.CERTAPIResetWorkPath();
                }
            }
        }


        /// <summary>
        /// Runs the CA, subject, CRL load and CRL lookup steps in that order and returns the first
        /// status other than CERT_VALID. The using block disposes the checker on every return and
        /// exception.
        /// </summary>
        public static CheckCertStatus CheckCertificate(byte[] cert, byte[] certCA, byte[] crl, string workDir, DateTime date)
        {
            using (var ctx = new BHCertChecker(workDir, date))
            {
                CheckCertStatus status;

                status = ctx.LoadRootCaCertificate(certCA);
                if (status != CheckCertStatus.CERT_VALID)
                {
                    return status;
                }

                status = ctx.CheckSubjectCertificate(cert);
                if (status != CheckCertStatus.CERT_VALID)
                {
                    return status;
                }

                status = ctx.LoadCertificateRevocationList(crl);
                if (status != CheckCertStatus.CERT_VALID)
                {
                    return status;
                }
              

                status = ctx.CheckSubjectInCertificateRevocationList();
                if (status != CheckCertStatus.CERT_VALID)
                {
                    return status;
                }

                // Reached only when every step gave CERT_VALID.
                return status;
            }
        }

        /// <summary>
        /// Runs the same chain as the overload without a suspension list, then loads csl and looks
        /// up the subject in it.
        /// </summary>
        public static CheckCertStatus CheckCertificate(byte[] cert, byte[] certCA, byte[] crl, byte[] csl, string workDir, DateTime date)
        {
            using (var ctx = new BHCertChecker(workDir, date))
            {
                CheckCertStatus status;

                status = ctx.LoadRootCaCertificate(certCA);
                if (status != CheckCertStatus.CERT_VALID)
                {
                    return status;
                }

                status = ctx.CheckSubjectCertificate(cert);
                if (status != CheckCertStatus.CERT_VALID)
                {
                    return status;
                }

                status = ctx.LoadCertificateRevocationList(crl);
                if (status != CheckCertStatus.CERT_VALID)
                {
                    return status;
                }


                status = ctx.CheckSubjectInCertificateRevocationList();
                if (status != CheckCertStatus.CERT_VALID)
                {
                    return status;
                }

                status = ctx.LoadCertificateSuspensionList(csl);
                if (status != CheckCertStatus.CERT_VALID)
                {
                    return status;
                }

                status = ctx.CheckSubjectInCertificateSuspensionList();
                if (status != CheckCertStatus.CERT_VALID)
                {
                    return status;
                }

                return status;
            }
        }


        /// <summary>
        /// Writes the CRL number of crl into strCRLNumber. The finally block resets the work path
        /// whether the call succeeded or threw.
        /// </summary>
        public static void GetCRLNumber(byte[] crl, string workDir, ref string strCRLNumber)
        {
            CERTAPI_RESULT res = CERTAPI_RESULT.CERTAPI_OK;
            string strMessage = String.Empty;
            try
            {
                //Инициализация рабочего пути
                res = CertAPI.CERTAPISetWorkPath(workDir);
                if (res != CERTAPI_RESULT.CERTAPI_OK)
                    throw new BHMCMFException("Ошибка при вызове функции");
                res = CertAPI.CERTAPIGetCRLNumber(crl, out strCRLNumber);
                if (res != CERTAPI_RESULT.CERTAPI_OK)
                {
                    // GetLastError throws on every path, so the error surfaces from there with
                    // CertAPI's message.
                    GetLastError(out strMessage);
                    throw new BHMCMFException(strMessage);
                }
            }
            finally
            {
                CertAPI.CERTAPIResetWorkPath();
            }
        }

        /// <summary>
        /// Decodes crl into a temporary list only to read its validity window, then converts it to
        /// DateTime values. It passes 0 as the CMF context, whereas the checker passes cmfCA. The
        /// finally block closes the list, uninitializes the context and resets the work path on
        /// success and failure alike.
        /// </summary>
        public static void GetCRLPeriodValidity(byte[] crl, string workDir, out DateTime crlNotBefore, out DateTime crlNotAfter)
        {
            uint certapiCtx = 0;
            CERTAPI_RESULT result = CERTAPI_RESULT.CERTAPI_OK;
            String strMessage = String.Empty;
            uint certapiListRevocationCertificates = 0;
            PeriodValidity pv = new PeriodValidity();
            try
            {
                result = CertAPI.CERTAPISetWorkPath(workDir);
                if (result != CERTAPI_RESULT.CERTAPI_OK)
                    throw new BHMCMFException("Ошибка при вызове функции");
                result = CertAPI.CERTAPIInitialize(out certapiCtx);
                certapiListRevocationCertificates = CertAPI.CERTAPICreateListRevocationCertificates();
                if (certapiListRevocationCertificates == 0)
                    throw new BHMCMFException("Ошибка при вызове функции CERTAPICreateListRevocationCertificates");
                result = CertAPI.CERTAPIDecodeCertificateList(certapiCtx, crl, out pv, certapiListRevocationCertificates, 0);
                if (result != CERTAPI_RESULT.CERTAPI_OK)
                {
                    GetLastError(out strMessage);
                    throw new BHMCMFException(strMessage);
                }
                // The DateTime constructor throws ArgumentOutOfRangeException if any period field
                // is outside its calendar range, for example a month of 0.
                PeriodValidityToDateTime(pv, out crlNotBefore, out crlNotAfter);
            }
            finally
            {
                CertAPI.CERTAPICloseListRevocationCertificates(ref certapiListRevocationCertificates);
                CertAPI.CERTAPIUnInitialize(ref certapiCtx);
                CertAPI.CERTAPIResetWorkPath();
            }

        }
        /// <summary>
        /// Splits a period into its begin and end moments using the two helpers below.
        /// </summary>
        public static void PeriodValidityToDateTime(PeriodValidity Pv, out DateTime notBefore, out DateTime notAfter)
        {
            notBefore= PVNotBefore(Pv);
            notAfter = PVNotAfter(Pv);
        }
        /// <summary>
        /// Builds a DateTime of unspecified kind from the begin fields; only whole seconds are set,
        /// so milliseconds are zero.
        /// </summary>
        public static DateTime PVNotBefore(PeriodValidity Pv)
        {
            return new DateTime(Pv.beginYear, Pv.beginMonth, Pv.beginDay, Pv.beginHour, Pv.beginMinute, Pv.beginSecond);
        }
        public static DateTime PVNotAfter(PeriodValidity Pv)
        {
            return new DateTime(Pv.endYear, Pv.endMonth, Pv.endDay, Pv.endHour, Pv.endMinute, Pv.endSecond);
        }

        /// <summary>
        /// Always throws a BHMCMFException with code CMF_CERTAPI_MEMORY_ERROR. It carries CertAPI's
        /// last-error text when that can be read and a fixed message otherwise, and any unexpected
        /// exception from the query is kept as the inner exception. The out message therefore never
        /// reaches a caller.
        /// </summary>
        private static void GetLastError(out String message)
        {
            CERTAPI_RESULT res = CERTAPI_RESULT.CERTAPI_ERROR;
            message = String.Empty;
            try
            {
                res = CertAPI.CERTAPIGetLastError(out message);
                if (res == CERTAPI_RESULT.CERTAPI_OK)
                    throw new BHMCMFException(message, CMF30_RESULT.CMF_CERTAPI_MEMORY_ERROR);
                throw new BHMCMFException("Не удалось получить сообщение об ошибке SOLVIZACertAPI", CMF30_RESULT.CMF_CERTAPI_MEMORY_ERROR);
            }
            catch (Exception ex) when (!(ex is BHMCMFException))
            {
                throw new BHMCMFException("Не удалось получить сообщение об ошибке SOLVIZACertAPI", CMF30_RESULT.CMF_CERTAPI_MEMORY_ERROR, ex);
            }
        }
        #endregion
    }
}
