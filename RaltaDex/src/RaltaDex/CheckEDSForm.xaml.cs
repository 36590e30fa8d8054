/*
 * Verifies the electronic signatures of every signer row in a copy of the options' DataSet on a
 * background worker, and shows progress and per-signer results in a WinForms grid hosted in this
 * WPF window. The constructor copies the DataSet, adds result columns to it and builds the grid
 * columns. Window_Loaded then creates the progress bar wrapper and starts the worker. bgw_DoWork
 * opens a CMF context and, for each signer, checks the certificate, then the general signature,
 * each file's name and data signatures and the date signature, writing outcomes into the DataSet
 * rows and into grid cells through the Dispatcher. The context is released in
 * bgw_RunWorkerCompleted or Dispose; closing early asks for confirmation and aborts the worker,
 * and each row's report link builds a report from the same DataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Melnotro.Cryptography;
using BHSettings;

namespace RaltaDex
{
    public partial class CheckEDSForm : System.Windows.Window, IDisposable
    {
        private MyOptions myOptions;
        private MyCheckClass myCheckClass;
        private BHSettings.BHSettings settings;
        /// <summary>
        /// The worker that runs bgw_DoWork; its Abort method is what Window_Closing calls when the
        /// user confirms cancelling.
        /// </summary>
        private AbortableBackgroundWorker bgw;
        /// <summary>
        /// Private copy of the options' DataSet, so the result columns added here and the check
        /// outcomes written into them do not alter myOptions.DataSet1.
        /// </summary>
        private DataSet ds;
        /// <summary>
        /// Set only when the worker has completed, so that closing after that skips the cancel
        /// question in Window_Closing.
        /// </summary>
        private bool ExitWithoutShowDialog;
        /// <summary>
        /// Created in Window_Loaded just before the worker starts and null before then; bgw_DoWork
        /// and sign_ProgressHandler both drive it.
        /// </summary>
        private MyProgressBar myprogressBar;
        private MyLogs myLogs;
        /// <summary>
        /// Passed by reference to every file-data check and set to true when the user confirms
        /// cancelling in Window_Closing.
        /// </summary>
        private bool stopStream;
        /// <summary>
        /// Built over the copied Users and Files tables; CheckGeneralEDS uses it to list a signer's
        /// file rows.
        /// </summary>
        private WorkWithDataDs workWitnDataSet;
        /// <summary>
        /// Opened at the start of bgw_DoWork and shared by every signature check; Zero means no
        /// context is held, which CMFUnInitialize and Dispose test before releasing.
        /// </summary>
        private IntPtr cmfContext = IntPtr.Zero;

        /// <summary>
        /// Set by the constructor when initialisation throws, so the code that created the form can
        /// read it.
        /// </summary>
        public bool ExitBeforeLoadForm { get; set; }

        /// <summary>
        /// Starts signalled; Window_Closing resets it while the cancel question is shown and sets
        /// it again if the user declines. Every signature checker is given this event.
        /// </summary>
        private ManualResetEvent manualResetEvent = new ManualResetEvent(true);

        public CheckEDSForm(BHSettings.BHSettings settings, MyOptions myOptions, MyLogs myLogs)
        {
            InitializeComponent();

            this.settings = settings;
            this.settings = settings;

            this.DataContext = myOptions;
            // DataSet.Copy copies both schema and rows, so the signer and file rows iterated by
            // the worker are this copy's rows, not the options' rows.
            this.ds = myOptions.DataSet1.Copy();
            this.myOptions = myOptions;
            this.myLogs = myLogs;

            try
            {
                // The worker is wired first, then result columns are added to the copy, then grid
                // columns; the worker only writes into those columns after Window_Loaded starts
                // it.
                InitializeBGW();
                InitializeDataSet();
                InitializeDataGridView();

                this.myCheckClass = new MyCheckClass(myOptions);
                workWitnDataSet = new WorkWithDataDs(ds.Tables["Users"], ds.Tables["Files"]);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
                // Only exceptions that escape the steps above land here; InitializeDataSet and
                // InitializeDataGridView catch and report their own errors.
                this.ExitBeforeLoadForm = true;
            }
        }

        /// <summary>
        /// Sums the on-disk sizes of the user's files under catalogCheck to size the progress bar.
        /// A file that cannot be measured (for example missing, since FileInfo.Length throws
        /// FileNotFoundException) adds nothing: files of 3000 and 5000 bytes plus one missing file
        /// give 8000.
        /// </summary>
        ulong GetIterationCheck(DataRow rowUser, string catalogCheck)
        {
            System.IO.FileInfo fileInfo = null;
            ulong _iteration = 0;

            try
            {
                foreach (DataRow rowFiles in rowUser.GetChildRows("FK_Users_Files"))
                {
                    try
                    {
                        fileInfo = new System.IO.FileInfo(System.IO.Path.Combine(catalogCheck, rowFiles["FileName"].ToString()));
                        _iteration += (ulong)fileInfo.Length;
                    }
                    catch { }
                }
            }
            catch { }

            return _iteration;
        }

        /// <summary>
        /// Decodes a Base64 certificate string; input that is not valid Base64 yields null instead
        /// of throwing, and that null is passed on to MyCertificateWork.CheckCOK.
        /// </summary>
        private byte[] CheckCertificate(string certificate)
        {
            try
            {
                return Convert.FromBase64String(certificate);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Picks the certificate for a signer. When myOptions.dicPathCert has an entry for the row
        /// index, the file at that path is read and Base64-encoded, so callers handle it exactly
        /// like the row's Certificate column; e.g. with an entry only for index 1, row 1 uses the
        /// file and rows 0 and 2 use their own column.
        /// </summary>
        private string GetSelectCertificate(DataRow rowUser, int index)
        {
            // Если вышестоящее - несуществует
            Dictionary<int, string> _dicPathCert = myOptions.dicPathCert;
            if (_dicPathCert == null)
            {
                return rowUser["Certificate"].ToString();
            }

            // Если вышестоящее - существует            
            string _path;
            if (_dicPathCert.TryGetValue(index, out _path))
            {
                // Если есть такое исключение, то вышестоящее,возвращаемое значение перетареться            
                _path = Convert.ToBase64String(System.IO.File.ReadAllBytes(_path));
                return _path;
            }

            // Если такого исключения нету
            {
                return rowUser["Certificate"].ToString();
            }
        }

        /// <summary>
        /// Opens a new CMF context and returns its handle; any result other than CMF_OK is turned
        /// into an exception carrying that result code.
        /// </summary>
        private IntPtr CMFInitialize()
        {
            IntPtr _contextMF;
            CALDANIX.CMF30_RESULT _cmfResult = CMF30NET.CMF30.CMFInitialize(out _contextMF);
            if (_cmfResult != CALDANIX.CMF30_RESULT.CMF_OK)
            {
                throw new Exception(string.Format("Ошибка инициализации контекста CMF ({0}).", _cmfResult));
            }

            return _contextMF;
        }

        /// <summary>
        /// Releases the context only when one is held; a failure code from the library is thrown as
        /// an exception.
        /// </summary>
        private void CMFUnInitialize()
        {
            if (cmfContext != IntPtr.Zero)
            {
                CALDANIX.CMF30_RESULT _cmfResult = CMF30NET.CMF30.CMFUnInitialize(ref cmfContext);
                if (_cmfResult != CALDANIX.CMF30_RESULT.CMF_OK)
                {
                    throw new Exception(string.Format("Ошибка удаления контекста CMF ({0}).", _cmfResult));
                }
            }
        }

        /// <summary>
        /// Loads key material from the decoded certificate into the shared CMF context, using the
        /// configured schemas directory.
        /// </summary>
        private void GetCertificateKeys(byte[] cert)
        {
            CALDANIX.BHCertWorker.GetCertificateKeys(cert, this.cmfContext, myOptions.CertSchemasDir);
        }

        private void InitializeBGW()
        {
            this.bgw = new AbortableBackgroundWorker();
            this.bgw.DoWork += new System.ComponentModel.DoWorkEventHandler(bgw_DoWork);
            this.bgw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(bgw_RunWorkerCompleted);
            this.bgw.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(bgw_ProgressChanged);
            // ReportProgress throws InvalidOperationException unless this flag is set, and
            // bgw_DoWork reports after every file.
            this.bgw.WorkerReportsProgress = true;
            this.bgw.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// Shows processed files over the user's total file count, e.g. "3\5" after the third of
        /// five files; runs on the window thread, where the worker was created.
        /// </summary>
        private void bgw_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            lbCountCheckFiles.Content = e.ProgressPercentage + @"\" + e.UserState;
        }

        /// <summary>
        /// Worker body: checks each signer row in table order, using the loop index both as the key
        /// into dicPathCert and as the grid row index, since each pass adds exactly one grid row.
        /// </summary>
        private void bgw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // The context lives for the whole run; if opening fails, the exception ends the worker
            // and RunWorkerCompleted sees it in e.Error.
            cmfContext = CMFInitialize();

            myLogs.WriteMessageInLogJob("Загружен файл ЭЦП " + "Имя файла ЭЦП: " + myOptions.pathFileEDS + " " + "Количество подписей: " + ds.Tables["Users"].Rows.Count);

            string reasonFileCok = null;

            string certSchemasDir = myOptions.CertSchemasDir;
            string catalog = myOptions.PathWorkCatalog;

            // Index of the current signer; it must be incremented on every path through the loop,
            // including the early continue, so grid rows and DataSet rows stay aligned.
            int numberRow = 0;
            foreach (DataRow rowUser in ds.Tables["Users"].Rows)
            {
                // The bar is started with the summed file size, or 1024 when the sum is 0 (no
                // files, or none found), so the bar always has a non-zero range.
                myLogs.WriteMessageInLogJob("Начало проверки ЭЦП");
                // Если файла нет,пот просто они будут проигнорированы
                ulong progress_bar_value = GetIterationCheck(rowUser, catalog);

                // Устанавливаем прогресс бар
                myprogressBar.Start(progress_bar_value == 0 ? 1024 : progress_bar_value);

                // Resets the label to 0 of this user's file count before any file is checked.
                bgw.ReportProgress(0, rowUser.GetChildRows("FK_Users_Files").Length);

                // заполнили DataGridView для просмотра текущего процесса проверки ЭЦП по одному юзеру.
                FillDataGridView(numberRow + 1, rowUser["UserName"].ToString(), rowUser["Datetime"].ToString(), "");

                // Выбираем сертификат для проверки ЭЦП
                string certStr = GetSelectCertificate(rowUser, numberRow);

                // A certificate that is not valid Base64 becomes null here; CheckCOK then decides
                // the outcome for that null input.
                byte[] cert = this.CheckCertificate(certStr);

                //---Проверяем сертификат---               
                if (MyCertificateWork.CheckCOK(out reasonFileCok, cert, myOptions.PathCertificateCA, myOptions.PathCRL, myOptions.PathRSC, myOptions.CertSchemasDir, myOptions.Sign_RSC))
                {
                    // Serial number and owner name are read only for the log line below.
                    string serial = MyCertificateWork.GetSerialNumberCertificate(Convert.FromBase64String(certStr));
                    string userName = MyCertificateWork.GetNameUserCertificate(Convert.FromBase64String(certStr));

                    myLogs.WriteMessageInLogJob("Загружен СОК " + "Имя владельца: " + userName + " " + "Серийный номер: " + serial);
                    rowUser["CertificateCheck"] = "Валиден";
                    myLogs.WriteMessageInLogJob("Результат проверки СОК - Валиден");
                }
                else
                {
                    myLogs.WriteMessageInLogJob("Загрузка СОК");
                    // Certificate rejected: the row is marked invalid, the rejection reason from
                    // CheckCOK is stored, the bar is finished and the report link is shown, and no
                    // signature of this user is checked.
                    SetDataGridViewValue("ResultOperationCheck", numberRow, "Не валидна");
                    rowUser["CertificateCheck"] = reasonFileCok;
                    myprogressBar.Finish();
                    SetDataGridViewValue("Report", numberRow, "Отчет");
                    myLogs.WriteMessageInLogJob("Результат проверки СОК - Не валиден. Проверка ЭЦП закончена.");
                    // Kept before continue so the next signer writes to its own grid row.
                    numberRow++;
                    continue;
                }

                //  Явно проверяем по сертификату
                string valueSignature = rowUser["SignGeneral"].ToString();
                // Counts successful steps: 1 for the general signature, and for each found file 1
                // for existing, 1 for its name signature and 1 for its data signature, plus 1 for
                // the date signature; the total is compared after the file loop.
                int check_count_iteration = 0;

                //Копируем открытый ключ сертификата
                GetCertificateKeys(cert);

                // Проверяем ЭЦП совокупности имен и данных файлов
                bool file_sign = CheckGeneralEDS(rowUser, null, valueSignature, certSchemasDir, manualResetEvent);

                if (file_sign)
                    check_count_iteration++;

                // File counter for the progress label, starting at 1 so that after the last of N
                // files it shows N of N; it is advanced for missing files too.
                int numberRowFile = 1;
                myLogs.WriteMessageInLogJob("Начало проверки ЭЦП файлов");
                foreach (DataRow rowFiles in rowUser.GetChildRows("FK_Users_Files"))
                {
                    string pathFile = rowFiles["FileName"].ToString();
                    // If FileName is an absolute path, Path.Combine returns it unchanged and the
                    // catalog is ignored.
                    string pathFileCrypt = System.IO.Path.Combine(catalog + @"\", pathFile);

                    //---Проверяем существует ли файл если нет ставим соотв. результат в БД---
                    bool exists_file = CheckExistsFile(pathFileCrypt);
                    myLogs.WriteMessageInLogJob("Проверка файла: " + pathFile);
                    myLogs.WriteMessageInLogJob("Проверка на существование файла: " + pathFile);

                    // A missing file gets neither of its two signature checks and contributes
                    // nothing to check_count_iteration, so the user's overall result cannot come
                    // out valid.
                    if (!exists_file)
                    {
                        rowFiles["FileExists"] = "Файл не найден";
                        myLogs.WriteMessageInLogJob("Результат проверки: Файл не найден");
                        bgw.ReportProgress(numberRowFile, rowUser.GetChildRows("FK_Users_Files").Length);
                        numberRowFile++;
                        continue;
                    }

                    check_count_iteration++;
                    rowFiles["FileExists"] = "Файл найден";
                    myLogs.WriteMessageInLogJob("Результат проверки: Файл найден");

                    #region --Проверяем ЭЦП имени файла--                    
                    string param_sign = rowFiles["SignName"].ToString();
                    myLogs.WriteMessageInLogJob("Проверка ЭЦП имени файла");

                    // The certificate argument is null for this check and for the data and date
                    // checks below; all of them use the shared cmfContext after GetCertificateKeys
                    // has been called with this user's certificate.
                    file_sign = CheckFileNameEDS(null, pathFile, param_sign, certSchemasDir, manualResetEvent);

                    if (file_sign)
                    {
                        check_count_iteration++;
                        rowFiles["SignNameCheck"] = "Валидна";
                        myLogs.WriteMessageInLogJob("Результат проверки: Валидна");
                    }
                    else
                    {
                        rowFiles["SignNameCheck"] = "Не валидна";
                        myLogs.WriteMessageInLogJob("Результат проверки: Не валидна");
                    }
                    #endregion

                    #region --Проверяем ЭЦП файла--
                    param_sign = rowFiles["SignData"].ToString();
                    myLogs.WriteMessageInLogJob("Проверка ЭЦП файла");

                    // The file is streamed from disk by path, with stopStream passed by reference.
                    file_sign = CheckFileEDS(cmfContext, null, pathFileCrypt, param_sign, certSchemasDir, manualResetEvent);

                    if (file_sign)
                    {
                        check_count_iteration++;
                        rowFiles["SignDataCheck"] = "Валидна";
                        myLogs.WriteMessageInLogJob("Результат проверки: Валидна");
                    }
                    else
                    {
                        rowFiles["SignDataCheck"] = "Не валидна";
                        myLogs.WriteMessageInLogJob("Результат проверки: Не валидна");
                    }
                    #endregion   
                 
                    // Reports the file just finished so the label advances after each found file.
                    bgw.ReportProgress(numberRowFile, rowUser.GetChildRows("FK_Users_Files").Length);
                    numberRowFile++;
                }

                #region --Проверяем ЭЦП даты--
                myLogs.WriteMessageInLogJob("Проверка ЭЦП даты");
                string param_dateTime = rowUser["DateTime"].ToString();
                string param_sign_dateTime = rowUser["DateTimeSign"].ToString();

                // The date is checked against DateTimeSign using the stored DateTime text
                // converted by CheckDateTimeEDS.
                bool file_sign1 = CheckDateTimeEDS(null, param_dateTime, param_sign_dateTime, certSchemasDir, manualResetEvent);

                if (file_sign1)
                {
                    check_count_iteration++;
                    rowUser["DateTimeCheck"] = "Валидна";
                    myLogs.WriteMessageInLogJob("Результат проверки: Валидна");
                }
                else
                {
                    rowUser["DateTimeCheck"] = "Не валидна";
                    myLogs.WriteMessageInLogJob("Результат проверки: Не валидна");
                }
                #endregion

                // The overall result is valid only when the count equals three per row of the
                // ListFiles table plus two; e.g. with 2 ListFiles rows it must reach 8, that is 1
                // general + 2 × 3 file steps + 1 date.
                myLogs.WriteMessageInLogJob("Процесс проверки ЭЦП завершен");

                // Если общий итог не равен размеру то операция не успешна.
                if (check_count_iteration == ds.Tables["ListFiles"].Rows.Count * 3 + 2)
                {
                    SetDataGridViewValue("ResultOperationCheck", numberRow, "Валидна");
                    rowUser["SignGeneralCheck"] = "Валидна";
                    myLogs.WriteMessageInLogJob("Общий результат проверки ЭЦП: Валидна");
                }
                else
                {
                    SetDataGridViewValue("ResultOperationCheck", numberRow, "Не валидна");
                    rowUser["SignGeneralCheck"] = "Не валидна";
                    myLogs.WriteMessageInLogJob("Общий результат проверки ЭЦП: Не валидна");
                }

                // Puts the link text into the Report column, enabling the report for this row.
                SetDataGridViewValue("Report", numberRow, "Отчет");
                numberRow++;

                myprogressBar.Finish();
            }

            myLogs.WriteMessageInLogJob("Процесс проверки ЭЦП завершен");
        }

        /// <summary>
        /// Runs on the window thread after the worker ends; e.Error is non-null when bgw_DoWork
        /// threw, for example from CMFInitialize or a certificate file that could not be read.
        /// </summary>
        private void bgw_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                System.Windows.MessageBox.Show("Проверка закончена.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show("Ошибка проверки подписей.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Releases the context opened by the worker before the form is allowed to close
            // without the question.
            CMFUnInitialize();

            ExitWithoutShowDialog = true;
            btClose.Content = "Закрыть";
        }

        /// <summary>
        /// Checks the user's general signature, which is computed over the SignName and SignData
        /// values of each of the user's file rows in turn, followed by DateTimeSign. Any exception,
        /// including bad signature text, yields false.
        /// </summary>
        bool CheckGeneralEDS(DataRow user, string certificate, string eds, string certSchemasDir, ManualResetEvent manualResetEvent)
        {
            bool _ret = false;
            byte[] _cert = null;
            try
            {
                // bgw_DoWork passes null here, so _cert is null and the checker relies on the
                // shared cmfContext.
                _cert = !string.IsNullOrEmpty(certificate) ? Convert.FromBase64String(certificate) : null;

                // Данные ЭЦП
                var _eds = MyConverter.StringToBytes(eds);

                // The using block disposes the checker even when Done throws.
                using (Melnotro.Crypto.IBHMSignCheck _sign = new Melnotro.Crypto.SOLVIZASign(this.cmfContext, _cert, _eds, certSchemasDir, manualResetEvent))
                {
                    _sign.ProgressHandler += sign_ProgressHandler;
                    // Progress callbacks are requested every 1024 bytes, matching the fixed 1024
                    // step in sign_ProgressHandler.
                    _sign.BytesProgress = 1024;

                    // Добавляем подписи имен и данных файлов
                    foreach (var _row in this.workWitnDataSet.GetChildRowsFiles(user))
                    {
                        // The parts must be added in the same order in which the general signature
                        // was produced: name signature then data signature per file, and the date
                        // signature last.
                        _sign.Add(MyConverter.StringToBytes(_row["SignName"].ToString()));
                        _sign.Add(MyConverter.StringToBytes(_row["SignData"].ToString()));
                    }

                    // Добавляем дату и время
                    _sign.Add(MyConverter.StringToBytes(user["DateTimeSign"].ToString()));

                    // Done returns the verification outcome after all parts have been fed in.
                    _ret = _sign.Done();
                }
            }
            catch (Exception)
            {
                _ret = false;
            }

            return _ret;
        }

        /// <summary>
        /// Verifies a file's data signature by streaming the file at pathFile into the checker; the
        /// context is passed in rather than read from the field. Any exception yields false.
        /// </summary>
        bool CheckFileEDS(IntPtr cmfContext, byte[] cert, string pathFile, string edsFile, string certSchemasDir, ManualResetEvent manualResetEvent)
        {
            var _ret = false;

            try
            {
                // Данные ЭЦП
                var _eds = MyConverter.StringToBytes(edsFile);

                using (Melnotro.Crypto.IBHMSignCheck _sign = new Melnotro.Crypto.SOLVIZASign(cmfContext, cert, _eds, certSchemasDir, manualResetEvent))
                {
                    _sign.ProgressHandler += sign_ProgressHandler;
                    _sign.BytesProgress = 1024;

                    // stopStream is passed by reference, so the value set by Window_Closing
                    // reaches this call while it runs.
                    _sign.Add(pathFile, ref this.stopStream);

                    _ret = _sign.Done();
                }
            }
            catch (Exception)
            {
                _ret = false;
            }

            return _ret;
        }

        /// <summary>
        /// Verifies the signature over the file name text as stored in the Files row, not over the
        /// full path. Any exception yields false.
        /// </summary>
        bool CheckFileNameEDS(byte[] cert, string fileName, string edsFileName, string certSchemasDir, ManualResetEvent manualResetEvent)
        {
            bool _ret = false;

            try
            {
                // Данные ЭЦП
                var _edsFileName = MyConverter.StringToBytes(edsFileName);

                // Данные файла
                var _fileName = MyConverter.StrToByteArray(fileName);

                using (Melnotro.Crypto.IBHMSignCheck _sign = new Melnotro.Crypto.SOLVIZASign(this.cmfContext, cert, _edsFileName, certSchemasDir, manualResetEvent))
                {
                    _sign.ProgressHandler += sign_ProgressHandler;
                    _sign.BytesProgress = 1024;

                    // The name bytes come from StrToByteArray, whereas the signature text is
                    // decoded with StringToBytes; the two converters are not interchangeable here.
                    _sign.Add(_fileName);

                    _ret = _sign.Done();
                }
            }
            catch (Exception)
            {
                _ret = false;
            }

            return _ret;
        }

        /// <summary>
        /// Path existence test used before any signature check of a file.
        /// </summary>
        bool CheckExistsFile(string pathFile)
        {
            return System.IO.File.Exists(pathFile);
        }

        /// <summary>
        /// Verifies the date signature over the date converted to a Unix timestamp and then to the
        /// byte form of a double, not over its text. A date string that fails conversion throws
        /// inside the try and yields false.
        /// </summary>
        bool CheckDateTimeEDS(byte[] cert, string dateTime, string edsDateTime, string certSchemasDir, ManualResetEvent manualResetEvent)
        {
            bool _ret = false;

            try
            {
                //Данные ЭЦП
                var _edsFileName = MyConverter.StringToBytes(edsDateTime);

                using (Melnotro.Crypto.IBHMSignCheck _sign = new Melnotro.Crypto.SOLVIZASign(this.cmfContext, cert, _edsFileName, certSchemasDir, manualResetEvent))
                {
                    _sign.ProgressHandler += sign_ProgressHandler;
                    _sign.BytesProgress = 1024;

                    // The stored DateTime text is first turned into a Unix timestamp, then into
                    // the byte form of that double, which is the data fed to the checker.
                    _sign.Add(MyConverter.ConvertDoubleToByteArray(MyConverter.ConvertToUnixTimestamp(dateTime)));

                    _ret = _sign.Done();
                }
            }
            catch (Exception)
            {
                _ret = false;
            }

            return _ret;
        }

        /// <summary>
        /// Appends one grid row for the signer being checked; called from the worker thread, so the
        /// grid is touched only through the Dispatcher.
        /// </summary>
        void FillDataGridView(int number, string userName, string dateTime, string resultOperation)
        {
            try
            {
                // Dispatcher.Invoke blocks the worker until the row is added, so
                // SetDataGridViewValue calls that follow can address it by index.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate()
                {
                    dgvCheckEDS.Rows.Add(number.ToString(), userName, dateTime, resultOperation);                    
                }));
            }
            catch (Exception err)
            {
                // The error is shown and logged on the window thread as well; the worker then
                // continues with this signer.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate()
                {
                    System.Windows.MessageBox.Show(err.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                    myLogs.WriteMessageInLogError(err.Message);
                }));
            }
        }

        // ячейки таблицы проверки меняются только в потоке окна
        void SetDataGridViewValue(string columnName, int rowIndex, string value)
        {
            // rowIndex must refer to a row already added by FillDataGridView, and columnName must
            // match a Name set in InitializeDataGridView.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.ThreadStart(delegate()
            {
                dgvCheckEDS[columnName, rowIndex].Value = value;
            }));
        }

        /// <summary>
        /// Builds the five grid columns. Their Name values are what SetDataGridViewValue looks up,
        /// so ResultOperationCheck and Report must keep these names.
        /// </summary>
        void InitializeDataGridView()
        {
            try
            {
                DataGridViewColumn column1 = new DataGridViewTextBoxColumn();
                column1.DataPropertyName = "Number";
                column1.Name = "Number";
                column1.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                column1.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCellsExceptHeader;
                dgvCheckEDS.Columns.Add(column1);

                DataGridViewColumn column2 = new DataGridViewTextBoxColumn();
                column2.DataPropertyName = "UserName";
                column2.Name = "UserName";
                column2.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                dgvCheckEDS.Columns.Add(column2);

                DataGridViewColumn column3 = new DataGridViewTextBoxColumn();
                column3.DataPropertyName = "DateTime";
                column3.Name = "DateTime";
                column3.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                dgvCheckEDS.Columns.Add(column3);

                DataGridViewColumn column4 = new DataGridViewTextBoxColumn();
                column4.DataPropertyName = "ResultOperationCheck";
                column4.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                column4.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                column4.Name = "ResultOperationCheck";
                dgvCheckEDS.Columns.Add(column4);

                // Link column; a click on its cell is what dgvCheckEDS_CellContentClick turns into
                // a report.
                DataGridViewLinkColumn column5 = new DataGridViewLinkColumn();
                column5.DataPropertyName = "Report";
                column5.Name = "Report";
                column5.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                dgvCheckEDS.Columns.Add(column5);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Adds the string result columns written by bgw_DoWork: three to Users and three to Files.
        /// Columns.Add throws if a name already exists or the table is absent, and the first
        /// failure skips the remaining columns.
        /// </summary>
        void InitializeDataSet()
        {
            try
            {
                // для метода  Create
                DataColumn column1 = new DataColumn();
                column1.ColumnName = "CertificateCheck";
                column1.DataType = Type.GetType("System.String");
                ds.Tables["Users"].Columns.Add(column1);

                // для метода  Create
                DataColumn column2 = new DataColumn();
                column2.ColumnName = "DateTimeCheck";
                column2.DataType = Type.GetType("System.String");
                ds.Tables["Users"].Columns.Add(column2);

                // для метода  Check
                DataColumn column3 = new DataColumn();
                column3.ColumnName = "SignGeneralCheck";
                column3.DataType = Type.GetType("System.String");
                ds.Tables["Users"].Columns.Add(column3);

                // для метода  Check
                DataColumn column4 = new DataColumn();
                column4.ColumnName = "FileExists";
                column4.DataType = Type.GetType("System.String");
                ds.Tables["Files"].Columns.Add(column4);

                // для метода  Create
                DataColumn column5 = new DataColumn();
                column5.ColumnName = "SignNameCheck";
                column5.DataType = Type.GetType("System.String");
                ds.Tables["Files"].Columns.Add(column5);

                // для метода  Create
                DataColumn column6 = new DataColumn();
                column6.ColumnName = "SignDataCheck";
                column6.DataType = Type.GetType("System.String");
                ds.Tables["Files"].Columns.Add(column6);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Starts checking only once the window has loaded, so the grid and the progress bar
        /// control exist.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Must be created before RunWorkerAsync, because the worker calls myprogressBar at
                // the start of the first signer.
                myprogressBar = new MyProgressBar(progressBar1);
                bgw.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Asks for confirmation while the worker may still be running; declining cancels the
        /// close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // After completion the form closes without the question.
                if (ExitWithoutShowDialog)
                {
                    return;
                }

                // Reset while the question is shown, and set again only if the user declines.
                manualResetEvent.Reset();

                if (System.Windows.MessageBox.Show("Вы хотите отменить операцию проверки ЭЦП?", "Запрос!", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    // stopStream is set before Abort so the file check running at that moment also
                    // receives the stop value.
                    stopStream = true;
                    bgw.Abort();
                }
                else
                {
                    // Resumes the event and keeps the window open.
                    manualResetEvent.Set();
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Closing goes through Window_Closing, which asks for confirmation unless the worker has
        /// already completed.
        /// </summary>
        private void btClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Builds the report for the clicked signer. The grid row index is used directly as the
        /// index into the Users table, which holds because rows are added in the same order the
        /// worker walks that table.
        /// </summary>
        private void dgvCheckEDS_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                //Проверяем на клик по кнопке
                if (dgvCheckEDS[e.ColumnIndex, e.RowIndex].GetType() == typeof(DataGridViewLinkCell))
                {
                    //Проверяем на клик по кнопке отчет для необходимого подписывающего
                    MyReport myReport = new MyReport(this.myOptions, ds);

                    // The same certificate choice as during checking is used, including any
                    // dicPathCert entry; invalid Base64 throws and is shown and logged below.
                    string certificate = GetSelectCertificate(ds.Tables["Users"].Rows[e.RowIndex], e.RowIndex);
                    myReport.GenCertificate(Convert.FromBase64String(certificate), "");
                    // The report data is taken from the copied DataSet, so it includes the result
                    // columns filled by the worker.
                    DataSet dataSet = myReport.GetNewReportData_OperationCheckEDS(e.RowIndex);
                    myReport.StartGenReportSign(dataSet);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Advances the bar by a fixed 1024 on every callback, matching the BytesProgress of 1024
        /// set on each checker; the bytes argument is not used.
        /// </summary>
        private void sign_ProgressHandler(ulong bytes)
        {
            // Уведомляем о прибавлении
            myprogressBar.Increment(1024);
        }

        /// <summary>
        /// Releases the CMF context if it is still held, e.g. when the form is disposed without
        /// RunWorkerCompleted having run.
        /// </summary>
        public void Dispose()
        {
            if (this.cmfContext != IntPtr.Zero)
            {
                this.CMFUnInitialize();
            }
        }        
    }
}
