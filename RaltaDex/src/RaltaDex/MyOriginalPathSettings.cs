/*
 * Keeps a static snapshot of the settings form's values so they can be put back later:
 * SetOriginPath stores them and GetOriginPath writes them into the given controls. Because it is
 * static, the snapshot is shared across the whole program and holds only the values from the last
 * store call.
 */
using System.Windows.Controls;

namespace RaltaDex
{
    public static class MyOriginalPathSettings
    {
        public static string originCertificateCA;
        public static string originRSC;
        public static string originCRL;
        public static string originLogErrors;
        public static string originLogWork;
        public static bool originPathLogsError;
        public static bool originPathLogsJob;
        public static bool originRSCBool;

        /// <summary>
        /// This method stores the values only and touches no control.
        /// </summary>
        public static void SetOriginPath(string _originCertificateCA, bool _originRSCBool, string _originRSC
            , string _originCRL, string _logErrors, string _logWork, bool _pathLogsError, bool _pathLogsJob)
        {
            originCertificateCA = _originCertificateCA;
            originRSCBool = _originRSCBool;
            originRSC = _originRSC;
            originCRL = _originCRL;
            originLogErrors = _logErrors;
            originLogWork = _logWork;
            originPathLogsError = _pathLogsError;
            originPathLogsJob = _pathLogsJob;

        }

        public static void GetOriginPath(ref TextBox tbCertificateCA, ref CheckBox tbRSCBool, ref TextBox tbRSC, ref TextBox tbCRL, ref TextBox tbLogerrors, ref TextBox tbLogWork, ref CheckBox pathLogsError, ref CheckBox pathLogsJob)
        {
            tbCertificateCA.Text = originCertificateCA;
            tbRSCBool.IsChecked = originRSCBool;
            tbRSC.Text = originRSC;
            tbCRL.Text = originCRL;
            tbLogerrors.Text = originLogErrors;
            tbLogWork.Text = originLogWork;
            pathLogsError.IsChecked = originPathLogsError;
            // The static flags of PathLogsError and PathLogsWork are set along with the check
            // boxes, so those validation rules judge the restored text by the restored check
            // state.
            PathLogsError.cbLogError = originPathLogsError;
            pathLogsJob.IsChecked = originPathLogsJob;
            PathLogsWork.cbLogWork = originPathLogsJob;
            
        }
    }
}
