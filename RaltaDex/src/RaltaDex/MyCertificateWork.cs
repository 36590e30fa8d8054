/*
 * Checks a user certificate through BHCertWorker against a CA certificate, a revocation list and,
 * optionally, an extra list file, and reads the serial number and subject CN of certificates.
 * CheckCOK is the entry point for checking: it picks an overload by sign_RSC, each overload reads
 * the needed files from disk and checks at the current time, and ShowInfoAboutCheckCertificate
 * turns the numeric status into a boolean and a message. The reading helpers load a certificate
 * from bytes or a file path and dispose it after use.
 */
using CALDANIX;
using ParserCertificate;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace RaltaDex
{
    public static class MyCertificateWork
    {
        /// <summary>
        /// Only CERT_VALID yields true. Every other listed status gives false with its own message,
        /// and a status not listed leaves state null.
        /// </summary>
        private static bool ShowInfoAboutCheckCertificate(int status, out string state)
        {
            bool result = false;
            string str = null;

            switch (status)
            {
                case (int)CheckCertStatus.CERT_VALID:
                    result = true;
                    state = "Сертификат валиден.";
                    return result;
                case (int)CheckCertStatus.CERT_DATE_INVALID:
                    str = "Дата сертификата пользователя не валидна.";
                    break;
                case (int)CheckCertStatus.CERT_SIGN_INVALID:
                    str = "Подпись сертификата пользователя не валидна.";
                    break;
                case (int)CheckCertStatus.CERT_CA_DATE_INVALID:
                    str = "Дата сертификата УЦ не валидна.";
                    break;
                case (int)CheckCertStatus.CERT_CA_SIGN_INVALID:
                    str = "Подпись сертификата УЦ не валидна.";
                    break;
                case (int)CheckCertStatus.CRL_DATE_INVALID:
                    str = "Период действия СОС не валиден.";
                    break;
                case (int)CheckCertStatus.CRL_SIGN_INVALID:
                    str = "Подпись СОС не валидна.";
                    break;
                case (int)CheckCertStatus.CERT_IN_CRL:
                    str = "Сертификат отозван.";
                    break;
                case (int)CheckCertStatus.CSL_DATE_INVALID:
                    str = "Период действия СПС не валиден.";
                    break;
                case (int)CheckCertStatus.CSL_SIGN_INVALID:
                    str = "Подпись СПС не валидна.";
                    break;
                case (int)CheckCertStatus.CERT_IN_CSL:
                    str = "Сертификат приостановлен.";
                    break;
            }

            state = str;
            

            return result;

        }

        /// <summary>
        /// Reads the CA certificate and revocation list fully into memory and checks at
        /// DateTime.Now; a missing or unreadable file throws here and is handled by CheckCOK. The
        /// enum result is cast to int to match the switch in ShowInfoAboutCheckCertificate.
        /// </summary>
        private static int CheckCertificate(byte[] cert, string certPathCA, string crl, string certSchemasDir)
        {
            byte[] CAcert = File.ReadAllBytes(certPathCA);
            byte[] crlList = File.ReadAllBytes(crl);
            var state = BHCertWorker.CheckCertificate(cert, CAcert, crlList, certSchemasDir, DateTime.Now);
            return (int) state;
        }

        /// <summary>
        /// Same as the other overload, but the bytes of the file at rsc are also passed to the
        /// six-argument BHCertWorker.CheckCertificate.
        /// </summary>
        private static int CheckCertificate(byte[] cert, string certPathCA, string crl, string rsc, string certSchemasDir)
        {
            byte[] CAcert = File.ReadAllBytes(certPathCA);
            byte[] crlList = File.ReadAllBytes(crl);
            byte[] rscArray = File.ReadAllBytes(rsc);
            var state = BHCertWorker.CheckCertificate(cert, CAcert, crlList, rscArray, certSchemasDir, DateTime.Now);
            return (int)state;
        }
            

        public static bool CheckCOK(out string state, byte[] cert, string pathCertificateCA, string pathCRL, string pathRSC, string certSchemasDir, bool sign_RSC)
      {
            bool result = false;
            string stateInfo = "";

            // Any exception from file reading or from the check itself ends in the catch, which
            // returns false with a fixed format message, so callers get no exception from this
            // method.
            try
            {

                if (sign_RSC)
                {
                    int status = CheckCertificate(cert, pathCertificateCA, pathCRL, pathRSC, certSchemasDir);
                    result = ShowInfoAboutCheckCertificate(status, out stateInfo);
                }
                else
                {
                    int status = CheckCertificate(cert, pathCertificateCA, pathCRL, certSchemasDir);
                    result = ShowInfoAboutCheckCertificate(status, out stateInfo);
                }




            }
            catch (Exception)
            {
                state = "Не верный формат входных данных";
                return result;
            }
          
            state = stateInfo;
            return result;

      }







        /// <summary>
        /// The serial is read as a hex string inside the using block, so the certificate is
        /// released as soon as the value is obtained.
        /// </summary>
        public static string GetSerialNumberCertificate(byte[] certCert)
        {
            using (X509Certificate2 cert = new X509Certificate2(certCert))
            {
                return cert.GetSerialNumberString();
            }
        }

        public static string GetSerialNumberCertificate(string pathCertificate)
        {
            using (X509Certificate2 cert = new X509Certificate2(pathCertificate))
            {
                return cert.GetSerialNumberString();
            }
        }

      

        public static string GetNameUserCertificate(byte[] certCert)
        {
            string name = "";

            using (X509Certificate2 cert = new X509Certificate2(certCert))
            {
                // ParserCertificate splits the subject string and only its CN entry is used. When
                // CN is missing, the result is whatever TryGetValue writes to name, which is not
                // necessarily the initial empty string.
                var parserCert = ParserCertificate.ParserCertificate.ParseCertificateSubject(cert.Subject);
           
                parserCert.TryGetValue("CN", out name);
            }
            return name;

        }

        public static string GetNameUserCertificate(string pathCert)
        {
            

            string name = "";
            using (X509Certificate2 cert = new X509Certificate2(pathCert))
            {
                var parserCert = ParserCertificate.ParserCertificate.ParseCertificateSubject(cert.Subject);

                parserCert.TryGetValue("CN", out name);
            }
            return name;
        }



    }
}
