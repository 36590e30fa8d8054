using BHCertAPINET;

namespace CertAPINET
{
    #region Enums

    public enum CERTAPI_CODE
    {
        CERTAPI_ASCII = 0,
        CERTAPI_UNICODE = 1
    }

    #endregion
}
