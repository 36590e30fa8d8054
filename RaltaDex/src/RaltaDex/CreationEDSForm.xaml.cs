/*
 * Produces digital signatures for a list of files on a background worker and saves them with
 * EDSWorker. The constructor validates the certificate. For data-set operations it also offers to
 * replace an earlier signature made with the same certificate serial number. ExitBeforeLoadForm
 * tells the caller to skip showing the form. Window_Loaded starts the worker; DoWork builds
 * ListFiles, opens one BinaryReader per file and calls CreateEds, which fills ds before
 * RunWorkerCompleted saves it. manualResetEvent and stopStream let Window_Closing pause or stop
 * the reading loop.
 */
using Melnotro.Crypto;
using Melnotro.Cryptography;
using BHSettings;
using EDSWorker;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RaltaDex
{
    /// <summary>
    /// Логика взаимодействия для CreationEDSForm.xaml
    /// </summary>
    public partial class CreationEDSForm : Window, IDisposable
    {
        #region Поля

        BHSettings.BHSettings settings;
        /// <summary>
        /// Set by the constructor whenever the form should not be shown; in that case Window_Loaded
        /// never runs, so the worker never starts.
        /// </summary>
        public bool ExitBeforeLoadForm { get; set; }
        /// <summary>
        /// Set by Window_Closing on cancel. Add checks it after each block, and
        /// bgw_RunWorkerCompleted skips saving when it is true.
        /// </summary>
        private bool stopStream = false;

        AbortableBackgroundWorker bgw;
        MyProgressBar myprogBar;
        MyOptions myOptions;
        MyLogs myLogs;
        /// <summary>
        /// Stays null for SignFiles. For other operations it references myOptions.DataSet1, so
        /// CreateEds can copy the existing Users and Files rows into ds.
        /// </summary>
        DataSet dataSetRead;

        #endregion Поля

        #region Свойства

        /// <summary>
        /// Names relative to PathWorkCatalog. The list is null until bgw_DoWork fills it, and both
        /// BinaryReaderList and CreateEds depend on it having been set first.
        /// </summary>
        private string[] ListFiles { get; set; }

        #endregion Свойства

        #region Конструкторы

        public CreationEDSForm(BHSettings.BHSettings settings, MyOptions myOptions, MyLogs myLogs)
        {
            try
            {
                InitializeComponent();

                this.settings = settings;
                // CreateEds later reads the options back through DataContext on the UI thread.
                this.DataContext = myOptions;//привязка свойств формы
                this.myOptions = myOptions;
                this.myLogs = myLogs;

                bgw = new AbortableBackgroundWorker();
                // DoWork runs CreateEds away from the UI thread, which is why CreateEds updates
                // the label through Dispatcher.Invoke.
                bgw.DoWork += new DoWorkEventHandler(bgw_DoWork);
                bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgw_RunWorkerCompleted);
                bgw.ProgressChanged += new ProgressChangedEventHandler(bgw_ProgressChanged);
                //BackgroundWorker для продвижения ползунка
                bgw.WorkerReportsProgress = true;
                //BackgroundWorker для отмены
                bgw.WorkerSupportsCancellation = true;

                string error = null;
                // The certificate bytes and the option paths are passed in; a false result carries
                // the reason in error, which becomes the start of the message. A missing
                // certificate file throws from ReadAllBytes and goes to the catch below, which
                // sets the same exit flag.
                if (!MyCertificateWork.CheckCOK(out error,
                                                File.ReadAllBytes(myOptions.CertPathNKI),
                                                myOptions.PathCertificateCA,
                                                myOptions.PathCRL,
                                                myOptions.PathRSC,
                                                myOptions.CertSchemasDir,
                                                myOptions.Sign_RSC))
                {
                    MessageBox.Show(error + "Выработка ЭЦП не возможна.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                    ExitBeforeLoadForm = true;
                    return;
                }
                else
                {
                    #region Если работаем с DataSet
                    // For any operation other than SignFiles, the files come from DataSet1, so an
                    // earlier signature by the same certificate must be dealt with before signing.
                    if (myOptions.indexOperation != (int)OperationAuthentification.Operation.SignFiles)
                    {
                        string serialNumber = MyCertificateWork.GetSerialNumberCertificate(myOptions.CertPathNKI);
                        string pathXML = myOptions.PathSaveResultSign;
                        dataSetRead = myOptions.DataSet1;
                        int indexremove;
                        // Matches on serial number; when a Users row already holds this
                        // certificate's serial, indexremove is that row's position.
                        if (CheckPresenceSign(myOptions.DataSet1.Tables["Users"], "SerialNumber", serialNumber, out indexremove))
                        {
                            if (MessageBox.Show("Вами уже был подписан данный файл\nПереподписать?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                            {
                                WriteMessageInLogJob("Замена подписи Имя файла:" + pathXML + " Количество подписей: " + myOptions.DataSet1.Tables["Users"].Rows.Count);

                                //Удаляем подпись пользователя
                                myOptions.DataSet1.Tables["Users"].Rows.RemoveAt(indexremove);
                                // Commits the removal before CreateEds imports the remaining Users
                                // rows, so the replaced signature is not carried over into ds.
                                myOptions.DataSet1.AcceptChanges();
                            }
                            else
                            {
                                // Declining leaves the data unchanged, and the caller skips
                                // showing the form.
                                ExitBeforeLoadForm = true;
                                return;
                            } 
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Any exception during setup stops the operation through the same flag that the
                // failed checks use.
                MessageBox.Show(ex.Message + ".\nДальнейшее выполнение операции подписывания файлов не возможно.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                ExitBeforeLoadForm = true;

                WriteMessageInLogError(ex.Message);
            }
        }

        #endregion Конструкторы

        #region Методы

        /// <summary>
        /// Compares the column's string form in every row with value. When there are duplicates the
        /// last match wins; for example, matches at rows 1 and 4 give index 4. Returns false with
        /// index -1 when nothing matches or the table is empty.
        /// </summary>
        private bool CheckPresenceSign(DataTable tb, string columnName, string value, out int index)
        {
            bool result = false;
            index = -1;

            DataRowCollection rows = tb.Rows;
            for (int i = 0; i < rows.Count; i++)
            {
                if (value == rows[i][columnName].ToString())
                {
                    result = true;
                    index = i;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the FileName of each ListFiles row in table order; these names are later
        /// combined with PathWorkCatalog.
        /// </summary>
        private string[] ReadFileWithDataSet()
        {
            List<string> list = new List<string>();

            foreach (DataRow item in myOptions.DataSet1.Tables["ListFiles"].Rows)
            {
                list.Add(item["FileName"].ToString());
            }

            return list.ToArray();
        }

        private string[] ReadCheckFilesWithTreeView()
        {
            return MyTreeView.ReadCheckFiles();
        }

        /// <summary>
        /// Saves the shared ds built by CreateEds to _fileEDS. The error text from SaveData is
        /// discarded, and only success or failure reaches bgw_RunWorkerCompleted.
        /// </summary>
        private bool WriteEDSFile(string _fileEDS)
        {
            bool result = false;

            EDSWorker.EDSWorker edsworker = new EDSWorker.EDSWorker(ds, settings, _fileEDS);
            string error = null;

            if (edsworker.SaveData(out error))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Collects the Users, ListFiles and Files rows during CreateEds. It is a field so that the
        /// worker thread and the completion handler share it.
        /// </summary>
        DataSet2 ds = new DataSet2();

        /// <summary>
        /// Starts signaled so that reading proceeds. Window_Closing resets it while its prompt is
        /// open, which blocks Add at WaitOne between blocks, and then sets it again. The same event
        /// is also handed to USBStorage and SOLVIZASign.
        /// </summary>
        ManualResetEvent manualResetEvent = new ManualResetEvent(true);

        
        /// <summary>
        /// Keyed by the full lower-cased path, so lookups in CreateEds must normalize the path the
        /// same way.
        /// </summary>
        Dictionary<string, BinaryReader> dicBinaryReaderList = new Dictionary<string, BinaryReader>();//для ускорения подключения к файлу
        /// <summary>
        /// Передзагрузка в словарь данных о пути к файлу и открытия файла для чтения
        /// </summary>
        private void BinaryReaderList()
        {
            string workCatalog = myOptions.PathWorkCatalog + "\\";
            foreach (string item in ListFiles)
            {
                string pathforfile = System.IO.Path.Combine(workCatalog, item);
                // All files are opened before signing starts, so a missing or locked file throws
                // here, fails the worker and is reported through e.Error. The readers stay open
                // until Dispose closes them.
                FileStream fs = new FileStream(pathforfile, FileMode.Open, FileAccess.Read);
                BinaryReader reader = new BinaryReader(fs);

                // A file that appears twice in ListFiles makes Add throw on the duplicate key.
                dicBinaryReaderList.Add(System.IO.Path.GetFullPath(pathforfile).ToLower(), reader);
            }
        }

        /// <summary>
        /// Feeds the reader to signer in chunks of blockSize bytes, and a short read marks the end
        /// of the file. For example, a 2500-byte file with blockSize 1024 gives 1024, 1024 and then
        /// 452 bytes. A 2048-byte file ends with an empty read, which is skipped. Between blocks
        /// the loop waits on ev, and it stops early once stopStream is set.
        /// </summary>
        private void Add(BinaryReader reader, uint blockSize, ManualResetEvent ev, IBHMSignCreate signer)
        {
            do
            {
                byte[] data = reader.ReadBytes((int)blockSize);

                if (data.Length != 0)
                {
                    signer.Add(data);//IBHMSignCreate
                }

                if (data.Length != blockSize)
                    break;
            }
            while ((ev == null ? true : ev.WaitOne()) && !stopStream);
        }

        /// <summary>
        /// Создание ЭЦП
        /// </summary>
        public void CreateEds()
        {
            /*******Получить данные по сертификату********/
            Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() =>
            {
                // DataContext belongs to the window's thread, so it is read through the dispatcher
                // instead of directly from the worker.
                myOptions = this.DataContext as MyOptions;
            }));

            string pathCertificate = myOptions.CertPathNKI;

            string stringResultAllFile = null;

            int numberFile = 1;//номер в списке файлов
            //получить необходимые данные из сертификата

            string serialNumber = MyCertificateWork.GetSerialNumberCertificate(myOptions.CertPathNKI);
            string owner = MyCertificateWork.GetNameUserCertificate(myOptions.CertPathNKI);

            byte[] certificate = System.IO.File.ReadAllBytes(pathCertificate);
            WriteMessageInLogJob("Начала процедуры подписывания файлов Имя пользователя: " + owner);
            // Only data-set operations carry earlier signatures; their Users and Files rows are
            // copied into ds so the saved result keeps them alongside the new one.
            if (dataSetRead != null)
            {
                #region Перемещение элементов в таблицу Users
                foreach (DataRow row in dataSetRead.Tables["Users"].Rows)
                {
                    ds.Users.ImportRow(row);//Перемещение элементов в таблицу Users
                } 
                #endregion

                #region Перемещение элементов в таблицу Files
                foreach (DataRow row in dataSetRead.Tables["Files"].Rows)
                {
                    ds.Files.ImportRow(row);//Перемещение элементов в таблицу Files
                }
                #endregion
            }

            using (IPersonalStorage storage = new USBStorage(myOptions.PathNKI, myOptions.NewSign_Password, manualResetEvent))
            {
                using (IBHMSignCreate signer = new SOLVIZASign(storage, manualResetEvent, ref stopStream))//создаём подпись
                {
                    {
                        //Выработка ЭЦП даты
                        WriteMessageInLogJob("Выработка ЭЦП даты");

                        // The signing time is stored as this text in the user row, and its Unix
                        // timestamp bytes are the first item signed.
                        string dateSign = DateTime.Now.ToString("dd.MM.yyyy H:mm:ss");
                        double unTime = MyConverter.ConvertToUnixTimestamp(dateSign);

                        // sign_ProgressHandler adds 1024 on every call, which matches
                        // BytesProgress here and the 1024-byte blocks read by Add.
                        signer.ProgressHandler += new BlockFinish(sign_ProgressHandler);
                        signer.BytesProgress = 1024;
                        signer.Add(MyConverter.ConvertDoubleToByteArray(unTime));
                        // Each Done call closes one signed item in this sequence: the timestamp,
                        // then each file's name and content, then the combined string.
                        byte[] sign = signer.Done();
                        string signString = MyConverter.BytesToString(sign);
                        //добавляем данные в следующую строку под тегом user.
                        DataSet2.UsersRow userRow = ds.Users.AddUsersRow("", serialNumber, owner, Convert.ToBase64String(certificate), dateSign, signString,"",false);
                        // The bar's total is the sum of the file sizes; for example, files of 3000
                        // and 1000 bytes give 4000.
                        myprogBar.Start(GetIteration(ListFiles));//определяет количество подписываемых файлов

                        Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(()=>{
                            lbCountSign.Content = "Подписано файлов " + 0 + "\\" + ListFiles.Length;
                        }));

                        foreach (string fileName in ListFiles)
                        {
                            WriteMessageInLogJob("Название файла: " + fileName); 
                            //добавляем файлы в лист
                            ds.ListFiles.AddListFilesRow("", fileName, null);

                            // The path is built the same way as in BinaryReaderList, so the
                            // lower-cased lookup below finds the reader opened for this file.
                            string pathFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(myOptions.PathWorkCatalog + "\\", fileName));
                            //подписываем имя файла,заодно получаем stringResult файла
                            signer.Add(MyConverter.StrToByteArray(fileName));
                            string stringResult = MyConverter.BytesToString(signer.Done());

                            WriteMessageInLogJob("Выработка ЭЦП имени файла");
                            BinaryReader read = null;
                            // A missing entry means BinaryReaderList did not open this file; the
                            // exception ends the worker and is reported by bgw_RunWorkerCompleted.
                            if (dicBinaryReaderList.TryGetValue(pathFile.ToLower(), out read))
                            {
                                if (read != null)
                                {
                                    Add(read, 1024, manualResetEvent, signer);
                                }
                            }
                            else
                            {
                                throw new Exception("Ошибка добавления данных для подписи.");
                            }
                            string fileResult = MyConverter.BytesToString(signer.Done());
                            // The 1-based file number is passed as the progress value and becomes
                            // the line prefix in the list view.
                            AddInfoAboutProcessCreateEDS(numberFile, "Подпись файла " + System.IO.Path.GetFileName(pathFile) + ": " + fileResult);
                            // Appends the name signature and the content signature in list order.
                            // Concatenating onto the initial null yields just the added text.
                            stringResultAllFile += stringResult + fileResult;
                            //добавляем данные о файле
                            ds.Files.AddFilesRow(serialNumber, pathFile.Substring(myOptions.PathWorkCatalog.Length),
                                stringResult,
                                fileResult);

                            WriteMessageInLogJob("Выработка ЭЦП файла");
                            Dispatcher.Invoke(DispatcherPriority.Normal, new ThreadStart(() =>
                            {
                                lbCountSign.Content = "Подписано файлов " + numberFile + "\\" + ListFiles.Length;
                            }));

                            numberFile += 1;
                        }
                        //подписываем все данные - файлы и их подпись,сертификат
                        finished = true;
                        // The combined string ends with the timestamp signature and is signed as
                        // the general signature.
                        stringResultAllFile += signString;
                        signer.Add(MyConverter.StringToBytes(stringResultAllFile));
                        string sSignGeneral = MyConverter.BytesToString(signer.Done());

                        WriteMessageInLogJob("Выработка общей ЭЦП");
                        userRow.SignGeneral = sSignGeneral;//Общая подпись
                        ds.AcceptChanges();
                        myprogBar.Finish();

                        WriteMessageInLogJob("Процесс подписывания файлов прошел успешно");
                    }
                }
            }
        }
        #region Action
        /// <summary>
        /// Also set when the worker fails, so the automatic Close after completion does not ask
        /// about cancelling.
        /// </summary>
        bool finished;
        /// <summary>
        /// Обработчик события закрытия формы
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing goes through Window_Closing, which may ask for confirmation or cancel the
            // close.
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // The reading loop is paused first, so it blocks at its next WaitOne while the
                // question is shown. The event is set again after either answer.
                manualResetEvent.Reset();
                if (!finished)
                {
                    if (MessageBox.Show("Вы хотите отменить операцию выработки ЭЦП?", "Запрос!", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // stopStream is set before Abort so that both the reading loop and the
                        // completion handler see the cancellation.
                        stopStream = true;
                        bgw.Abort();
                    }
                    else
                    {
                        // Keeps the window open, and signing resumes once the event is set below.
                        e.Cancel = true;
                    }
                    manualResetEvent.Set();
                }
            }
            catch (Exception ex)
            {
				MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                WriteMessageInLogError(ex.Message);
            }
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The bar must exist before the worker starts, because CreateEds calls
                // myprogBar.Start.
                myprogBar = new MyProgressBar(progressBar1);
                //запускаем процесс выдачи ЭЦП
                bgw.RunWorkerAsync(ListFiles);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                WriteMessageInLogError(ex.Message);
            }
        }
        /// <summary>
        /// Передвигает полоску прогресса
        /// </summary>
        /// <param name="buffer">Байты</param>
        private void sign_ProgressHandler(ulong buffer)
        {
            // The buffer value is ignored, and each notification counts as 1024 bytes.
            myprogBar.Increment(1024);
        }

        private void FocusCheckFiles(int index)
        {
            try
            {
                // ContainerFromIndex returns null for an index that has no generated container,
                // and that case is skipped.
                ListViewItem item = lvFileList.ItemContainerGenerator.ContainerFromIndex(index) as ListViewItem;
                if (item != null)
                    item.Focus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Вывод информации о прогрессе подписания данных
        /// </summary>
        /// <param name="index">Номер элемента списка</param>
        /// <param name="message"></param>
        private void AddInfoAboutProcessCreateEDS(int index, string message)
        {
            // index travels as ProgressPercentage but is used as a line number; 0 produces a line
            // without a number.
            bgw.ReportProgress(index, message);
        }
        /// <summary>
        /// Определяет необходимое количество циклов
        /// </summary>
        /// <param name="fileList"></param>
        /// <returns></returns>
        private ulong GetIteration(string[] fileList)
        {
            // Sums the sizes of the files under PathWorkCatalog. A file whose size cannot be read
            // adds 0 through the inner catch, and an empty list gives 0.
            ulong result = 0;

            try
            {
                System.IO.FileInfo info = null;
                string str = null;
                ulong fullsize = 0;
                foreach (string item in fileList)
                {
                    try
                    {
                        str = myOptions.PathWorkCatalog + "\\" + item;
                        info = new System.IO.FileInfo(str);
                        fullsize += (ulong)info.Length;
                    }
                    catch { }
                }
                result = fullsize;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + ". Операция подписывания файлов прервана.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                WriteMessageInLogError(ex.Message);
            }

            return result;
        }
        /// <summary>
        /// Метод, производящий какую-то работу
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            AddInfoAboutProcessCreateEDS(0, "Формирование списка файлов");
            // SignFiles takes the checked entries from the tree view; every other operation takes
            // the names from the ListFiles table of DataSet1.
            ListFiles = myOptions.indexOperation == (int)OperationAuthentification.Operation.SignFiles ? ReadCheckFilesWithTreeView() : ReadFileWithDataSet();//Сформировать список файлов на подпсиь
            BinaryReaderList();//список BinaryReader

            // Exceptions thrown here are not caught, so they reach bgw_RunWorkerCompleted as
            // e.Error.
            CreateEds();
        }
        /// <summary>
        /// Метод, исполняемый по завершении работы BackgroundWorker
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                string pathSaveEDS = myOptions.PathSaveResultSign;
                // Nothing is saved after a cancel, because ds holds only part of the files.
                if (e.Cancelled || stopStream)//Процесс подписывания отменён пользователем: данные неполные, окно уже закрыто
                    return;
                if (e.Error == null)//Процесс подписывания завершился успешно
                {
                    if (WriteEDSFile(myOptions.PathSaveResultSign))
                    {
                        MessageBox.Show("Подпись файлов произведена успешно.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Ошибка сохранения данных ЭЦП в файл \"" + pathSaveEDS + "\".", "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                        WriteMessageInLogError("Ошибка сохранения данных ЭЦП в файл \"" + pathSaveEDS + "\".");
                    }
                }
                else//Процесс подписывания завершился с ошибкой
                {
                    MessageBox.Show(e.Error.Message + ".\n Дальнейшее выполнение операции подписывания файлов не возможно.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    WriteMessageInLogError(e.Error.Message);
                    // Marks the operation finished so that the Close below does not ask about
                    // cancelling.
                    finished = true;
                }

                btCancel.Content = "Закрыть";
                // After a successful run, CreateEds has already set finished, so this close does
                // not prompt either.
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                WriteMessageInLogError(ex.Message);
            }
        }
        /// <summary>
        /// Вывод информации о работе процесса
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bgw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                string StateInfo = e.UserState.ToString();
                
                // Value 0 adds the plain message; any other value adds a numbered line such as "3.
                // message".
                if (e.ProgressPercentage == 0)
                    lvFileList.Items.Add(StateInfo);
                else
                    lvFileList.Items.Add(e.ProgressPercentage + ". " + StateInfo);

                // Focuses the list item at the reported number; for file n this is line n, since
                // the line at index 0 is the initial message.
                FocusCheckFiles(e.ProgressPercentage);
            }
            catch (Exception ex)
            {
                WriteMessageInLogError(ex.Message);
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion Action
        /// <summary>
        /// Запись в лог операции
        /// </summary>
        /// <param name="message"></param>
        private void WriteMessageInLogJob(string message)
        {
            myLogs.WriteMessageInLogJob(message);
        }
        /// <summary>
        /// Запись в лог ошибки
        /// </summary>
        /// <param name="message"></param>
        private void WriteMessageInLogError(string message)
        {
            myLogs.WriteMessageInLogError(message);
        }

        /// <summary>
        /// Closes each reader opened by BinaryReaderList, which also closes its underlying file.
        /// </summary>
        public void Dispose()
        {
            if (dicBinaryReaderList != null)
            {
                foreach (KeyValuePair<string, BinaryReader> item in dicBinaryReaderList)
                {
                    item.Value.Close();
                }
            }
        }

        #endregion Методы
    }
}
