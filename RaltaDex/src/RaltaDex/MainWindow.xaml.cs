/*
 * Code-behind for a WPF window with five tabs that work on signature files with the .sign
 * extension and on certificates. The new-signature tab shows a Windows Forms tree of a working
 * folder. Folders are read only when first expanded, and FileSystemWatchers keep the tree in step
 * with the disk. The add-signature and check-signature tabs load a .sign file through EDSWorker
 * into a DataSet, bind its "Users" and "ListFiles" tables to two grids, and mark each listed file
 * as found or missing in a chosen catalog. The certificate tab checks one certificate on a
 * BackgroundWorker, and the settings tab saves paths and flags through BHSettings, with unsaved
 * edits tracked by EnabledCancelSave. Each operation button runs the same gate before handing
 * myOptions to a dialog: CheckLogs, the form paths, the CA and CRL files, then the optional RSC
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.ComponentModel;
using System.Windows.Media;
using BHSettings;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;
using System.Diagnostics;
using System.Threading;
using Microsoft.VisualBasic.FileIO;
using EDSWorker;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Control = System.Windows.Controls.Control;
using TreeView = System.Windows.Forms.TreeView;
using Image = System.Drawing.Image;


namespace RaltaDex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Replaced, never merged, each time FillingFormCheckSign reads the .sign file on the check
        /// tab. Its "Users" table backs dgvCheck_Sign and its "ListFiles" table backs
        /// dgvCheck_SignFiles. The check button also hands it to myOptions.DataSet1 before the
        /// check form opens.
        /// </summary>
        private DataSet dsCheckSign = new DataSet();
        /// <summary>
        /// The add-signature counterpart of dsCheckSign, refilled by FillingFormDataAddSign. It is
        /// passed as myOptions.DataSet1 to the authentication dialog so the new signature covers
        /// the files it lists.
        /// </summary>
        private DataSet dsAddSign = new DataSet();
        /// <summary>
        /// Persistent key/value store read with GetValue and written with SetValue. The keys are
        /// the control names, for example "cbPathLogsError" or "tbSettings_PathCRL".
        /// </summary>
        private BHSettings.BHSettings settings;
        /// <summary>
        /// When true, Window_Loaded switches on operationStartSystem to open a tab or prefill a
        /// path. When false, the window starts on its default tab.
        /// </summary>
        private bool autostart;
        private MyLogs myLogs;
        /// <summary>
        /// Shared with myOptions and set as the cancel button's DataContext. It is true while the
        /// settings tab holds unsaved edits, and SaveSettingsExitForm reads it to decide whether to
        /// ask about saving.
        /// </summary>
        private EnabledCancelSave enabledCancelSave;
        /// <summary>
        /// Built from myOptions. Used for the CA/CRL and RSC existence checks and for
        /// EqualsDirectory when matching watcher paths.
        /// </summary>
        private MyCheckClass myCheckClass;
        /// <summary>
        /// Window DataContext and the option bag shared with the dialogs. Handlers write
        /// PathSaveResultSign, PathWorkCatalog, Sign_RSC, indexOperation, DataSet1, pathFileEDS and
        /// dicPathCert into it just before a dialog or form reads them.
        /// </summary>
        private MyOptions myOptions;
        private OperationStartSystem operationStartSystem;
        /// <summary>
        /// One watcher per folder node that has been expanded, with no two watching the same
        /// folder, as InitialFileSystemWatcher checks through EqualsDirectory. The list is emptied
        /// whenever the working catalog changes.
        /// </summary>
        private List<FileSystemWatcher> fileSystemWatcherList = new List<FileSystemWatcher>();
        /// <summary>
        /// Path supplied by the caller for context-menu starts. Window_Loaded copies it into the
        /// sign-path box of the new-signature or check tab, so it must be set after construction
        /// and before the window loads.
        /// </summary>
        public string fileEDSContextMenu { get; set; }
        /// <summary>
        /// Full file paths to tick in the tree on a context-menu start. The folder of the first
        /// entry becomes the working catalog.
        /// </summary>
        public List<string> fileList { get; set; }
        /// <summary>
        /// Maps a dgvCheck_Sign row index to the .der file the user picked for that signer. Keys
        /// are row positions, so the map is cleared whenever a different .sign file or the check
        /// tab is chosen.
        /// </summary>
        private Dictionary<int, string> dicPathCert = new Dictionary<int, string>();
        /// <summary>
        /// Result text of the last successful certificate check. btRepotr_Click passes it into the
        /// report.
        /// </summary>
        private string stateCheckCertificate;
        /// <summary>
        /// Node whose icon was switched to the remove icon while a delete runs. Its original image
        /// index is kept in its Tag so completion or cancel can restore it.
        /// </summary>
        private System.Windows.Forms.TreeNode trDeleteNode;
        /// <summary>
        /// Delete worker started by the latest menuItemDelete_Click. A new one replaces it on each
        /// delete, and btCancelDelete_Click aborts it.
        /// </summary>
        private AbortableBackgroundWorker worker;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="autostart">Bool value, autostart or not.</param>
        /// <param name="settings">HIstory settings</param>
        /// <param name="operationStartSystem">Enum, for different operation.</param>
        public MainWindow(bool autostart, BHSettings.BHSettings settings, OperationStartSystem operationStartSystem)
        {
            // Construction order matters: myLogs exists before the catch can use it, myOptions
            // needs enabledCancelSave, MyCheckClass needs myOptions, and the stored options are
            // loaded before myOptions becomes the DataContext.
            try
            {
                this.InitializeComponent();
                this.settings = settings;
                this.autostart = autostart;
                this.operationStartSystem = operationStartSystem;
                fileList = new List<string>();
                // Built from the same settings object the settings tab edits. ChangePathLogsJob
                // and ChangePathLogsError rebuild it after saving so new log paths take effect.
                myLogs = new MyLogs(settings);
                enabledCancelSave = new EnabledCancelSave();
                // Bindings on the cancel button resolve against this object, so changing Enabled
                // reaches that button and no other control.
                btCancel.DataContext = enabledCancelSave;
                tbNewSign_PathSaveResultSign.Text = this.fileEDSContextMenu;
                myOptions = new MyOptions(settings, enabledCancelSave);
                myCheckClass = new MyCheckClass(myOptions);
                // Loaded before the DataContext is assigned so the bindings created by the
                // DataContext assignment read stored values rather than defaults.
                myOptions.LoadSettings();
                this.DataContext = myOptions;
                // Grid columns are created once here. Later fills only swap DataSource, and the
                // DataPropertyName of each column links it to a table column.
                InitializationDataGridViewsFormsCheckEDS();
                InitialDataGridViewNewSign();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }
        /// <summary>
        /// Observable flag for the settings tab's unsaved state. Every set raises PropertyChanged,
        /// even when the value does not change.
        /// </summary>
        public class EnabledCancelSave : System.ComponentModel.INotifyPropertyChanged
        {
            private bool enabled;

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Raises PropertyChanged for the given property name only when at least one handler,
            /// such as a WPF binding, has subscribed.
            /// </summary>
            private void NotifyPropertyChanged(String info)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
                }
            }
            /// <summary>
            /// The only property. Bindings follow it through the "Enabled" notification raised in
            /// its setter.
            /// </summary>
            public bool Enabled
            {
                get { return enabled; }
                set
                {
                    enabled = value;
                    NotifyPropertyChanged("Enabled");
                }
            }
        }

        /// <summary>
        /// Returns the folder of the first entry in fileList with a trailing backslash, or null
        /// when the list is empty. For example, "C:\data\a.txt" gives "C:\data\". A drive root such
        /// as "C:\" has no parent directory, so it also gives null.
        /// </summary>
        private string GetDirectoryRoot()
        {
            string rootDirectory = null;
            if (fileList.Count > 0)
            {
                rootDirectory = System.IO.Path.GetDirectoryName(fileList[0]);
            }
            return rootDirectory == null ? null : rootDirectory + @"\";
        }

        /// <summary>
        /// Search all files and select in treeview, if files is founded.
        /// </summary>
        private void SearchFilesAndSelect()
        {
            // A null root means fileList is empty, and then nothing is selected and the tree is
            // left alone.
            string rootDirectory = GetDirectoryRoot();
            if (rootDirectory == null)
                return;

            // Assigning the catalog text raises its TextChanged handler, which rebuilds the tree
            // for this folder. That is why Nodes[0] can be used on the next line.
            tbNewSign_PathWorkCatalog.Text = rootDirectory;
            // Expanding the root raises BeforeExpand, which fills the placeholder folder with real
            // children and starts a watcher. FoundName can only match nodes that exist.
            trViewSelectFilesAndFolder.Nodes[0].Expand();
            // With a backslash separator, node.FullPath reads as a Windows path and can be
            // compared with the entries of fileList.
            trViewSelectFilesAndFolder.PathSeparator = @"\";
            FoundName(trViewSelectFilesAndFolder.Nodes[0]);
        }


        /// <summary>
        /// Recursion, search files in treeview TreeNodeCollection and select, if it is founded.
        /// </summary>
        /// <param name="tr">TreeNode.</param>
        private void FoundName(System.Windows.Forms.TreeNode tr)
        {
            // For every file, the whole populated subtree is walked. A folder that was never
            // expanded holds only its empty placeholder child, so files inside it are not found.
            foreach (string file in fileList)
            {
                foreach (System.Windows.Forms.TreeNode node in tr.Nodes)
                {
                    // Both sides must be absolute and use the same case, because GetFullPath
                    // normalises only separators and dot segments and the comparison is
                    // case-sensitive.
                    if (file == System.IO.Path.GetFullPath(node.FullPath))
                    {
                        // Setting Checked raises AfterCheck. When the matched node is a folder
                        // with children, AfterCheck ticks its children too.
                        node.Checked = true;
                    }
                    FoundName(node);
                }
            }
        }

        /// <summary>
        /// Initializate journal.
        /// </summary>
        /// <returns>True, if no errors.</returns>
        private bool CheckLogs()
        {
            // Returns true when the logs started, or when the user agreed to turn off the logs
            // that failed. It returns false only when the user refuses, and every operation button
            // then stops.
            bool result = true;
            bool isErrorLog;
            bool isJobLog;
            // A non-empty state describes the failure. The out flags say which log failed; a true
            // flag means that log started.
            string state = myLogs.InitialLogs(out isErrorLog, out isJobLog);
            if (!String.IsNullOrEmpty(state))
            {
                // On Yes, only the logs whose flag is false are switched off. A working log stays
                // enabled.
                if (MessageBox.Show("Ошибка инициализации журналов:" + state + "\n" + "Отключить журналы и продолжить работу программы без них?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // A failed error log is turned off in four places that must stay equal: the
                    // checkbox, its path controls, the static flag used by validation, and the
                    // stored setting.
                    if (!isErrorLog)
                    {
                        cbPathLogsError.IsChecked = false;
                        tbSettings_PathLogsError.IsEnabled = false;
                        btSettings_SekectPathLogsError.IsEnabled = false;
                        PathLogsError.cbLogError = false;
                        settings.SetValue("cbPathLogsError", false);
                    }
                    // Same treatment for the work log, stored under "cbPathLogsJob".
                    if (!isJobLog)
                    {
                        cbPathLogsJob.IsChecked = false;
                        tbSettings_PathLogsWork.IsEnabled = false;
                        btSettings_SelectPathLogsWork.IsEnabled = false;
                        PathLogsWork.cbLogWork = false;
                        settings.SetValue("cbPathLogsJob", false);
                    }
                }
                else
                {
                    // The user chose to keep logging, so the caller must abort its operation.
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Reload journal.
        /// </summary>
        private void ChangePathLogsError(object sender, EventArgs e)
        {
            try
            {
                // Recreates the logger from the settings just saved, so the next error is written
                // to the new path. btSettings_SaveSettings_Click calls it after SaveSettings.
                myLogs = new MyLogs(settings);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Reload journal.
        /// </summary>
        private void ChangePathLogsJob(object sender, EventArgs e)
        {
            try
            {
                // Same rebuild as ChangePathLogsError. A failure here is only shown, not written
                // to a log.
                myLogs = new MyLogs(settings);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checked all files in DataSet on disk and sets icon - warning and check.
        /// </summary>
        /// <param name="ds">DataSet.</param>
        /// <param name="catalog">Path in string.</param>
        /// <returns>True, if path no empty and file exists.</returns>
        private bool CheckExistsFileAndColouringDataGridView(DataSet ds, string catalog)
        {
            // A null DataSet or one without tables gives false and nothing is coloured. This is
            // the state before any .sign file has been read.
            if (ds == null || ds.Tables.Count == 0)
                return false;
            bool result = true;
            // Both icons are converted to bytes once per call and then shared by all rows. The
            // ResultExistsFile image column draws these bytes as pictures.
            Byte[] warning = MyConverter.ConvertBitmapToBytes(Properties.Resources.warning);
            Byte[] check = MyConverter.ConvertBitmapToBytes(Properties.Resources.check2);
            // Column 1 of "ListFiles" holds the file name relative to the catalog, and column 2
            // receives the status icon.
            for (int i = 0; i < ds.Tables["ListFiles"].Rows.Count; i++)
            {
                // Example: catalog "C:\work" and name "a.txt" are tested as "C:\work\a.txt". An
                // empty catalog marks every row missing whether the file exists or not, which is
                // how callers reset the marks.
                if (!File.Exists(System.IO.Path.Combine(catalog + @"\", ds.Tables["ListFiles"].Rows[i][1].ToString())) || string.IsNullOrEmpty(catalog))
                {
                    result = false;
                    // A single missing file is enough to make the method return false, but the
                    // loop keeps going so every row gets its own icon.
                    ds.Tables["ListFiles"].Rows[i][2] = warning;

                }
                else
                {
                    ds.Tables["ListFiles"].Rows[i][2] = check;
                }
            }
            // Accepting the changes stops the icon writes from counting as pending edits in the
            // bound table.
            ds.AcceptChanges();
            return result;
        }

        /// <summary>
        /// Offer error massage in control, when is error validation control.
        /// </summary>
        private void PathErrorsInTextBox(object sender, ValidationErrorEventArgs e)
        {

            // Validation.Error handler for the path text boxes. An Added error puts the message in
            // the tooltip and outlines the box in red; when the error is removed the tooltip and
            // outline are cleared.
            if (e.Action == ValidationErrorEventAction.Added)
            {
                (sender as Control).ToolTip = e.Error.ErrorContent.ToString();
                // Passing true here means "has an error", so the border becomes red.
                EnabledSelectOperationButton((sender as System.Windows.Controls.TextBox).Name, true);
                return;
            }
            (sender as Control).ToolTip = null;
            EnabledSelectOperationButton((sender as System.Windows.Controls.TextBox).Name, false);
        }

        /// <summary>
        /// Maps a text box name to its surrounding Border and sets a red brush for an error or no
        /// brush otherwise. Names without a branch are ignored, so a new validated text box needs
        /// its own branch here.
        /// </summary>
        private void EnabledSelectOperationButton(string nameControl, bool error)
        {
            // A new brush per call. Only the error branches use it.
            SolidColorBrush SolidBrush = new SolidColorBrush();
            if (String.IsNullOrEmpty(nameControl))
            {
                return;
            }
            if (nameControl == tbNewSign_PathSaveResultSign.Name)
            {
                if (error == true)
                {
                    SolidBrush.Color = Colors.Red;
                    this.bordertbNewSign_PathSaveResultSign.BorderBrush = SolidBrush;
                    return;
                }
                this.bordertbNewSign_PathSaveResultSign.BorderBrush = null;
                return;
            }
            if (nameControl == tbNewSign_PathWorkCatalog.Name)
            {
                if (error == true)
                {
                    SolidBrush.Color = Colors.Red;
                    this.bordertbNewSign_PathWorkCatalog.BorderBrush = SolidBrush;
                    return;
                }
                this.bordertbNewSign_PathWorkCatalog.BorderBrush = null;
                return;
            }
            if (nameControl == tbAddSign_PathSaveResult.Name)
            {
                if (error == true)
                {
                    SolidBrush.Color = Colors.Red;
                    this.bordertbAddSign_PathSaveResult.BorderBrush = SolidBrush;
                    return;
                }
                this.bordertbAddSign_PathSaveResult.BorderBrush = null;
                return;
            }
            if (nameControl == tbAddSign_PathWorkCatalogs.Name)
            {
                if (error == true)
                {
                    SolidBrush.Color = Colors.Red;
                    this.bordertbAddSign_PathWorkCatalogs.BorderBrush = SolidBrush;
                    return;
                }
                this.bordertbAddSign_PathWorkCatalogs.BorderBrush = null;
                return;
            }
            if (nameControl == tbCheckSign_PathCheckSign.Name)
            {
                if (error == true)
                {
                    SolidBrush.Color = Colors.Red;
                    this.bordertbCheckSign_PathCheckSign.BorderBrush = SolidBrush;
                    return;
                }
                this.bordertbCheckSign_PathCheckSign.BorderBrush = null;
                return;
            }
            if (nameControl == tbCheckSignWorkCatalog.Name)
            {
                if (error == true)
                {
                    SolidBrush.Color = Colors.Red;
                    this.bordertbCheckSignWorkCatalog.BorderBrush = SolidBrush;
                    return;
                }
                this.bordertbCheckSignWorkCatalog.BorderBrush = null;
                return;
            }
            if (nameControl == tbCheckCertificate_PathForCheckCertificate.Name)
            {
                if (error == true)
                {
                    SolidBrush.Color = Colors.Red;
                    this.bordertbCheckCertificate_PathForCheckCertificate.BorderBrush = SolidBrush;
                    return;
                }
                this.bordertbCheckCertificate_PathForCheckCertificate.BorderBrush = null;
                return;
            }
            if (nameControl == tbSettings_PathCertificateCA.Name)
            {
                if (error == true)
                {
                    SolidBrush.Color = Colors.Red;
                    this.bordertbSettings_PathCertificateCA.BorderBrush = SolidBrush;
                    return;
                }
                this.bordertbSettings_PathCertificateCA.BorderBrush = null;
                return;
            }
            if (nameControl == tbSettings_PathCRL.Name)
            {
                if (error == true)
                {
                    SolidBrush.Color = Colors.Red;
                    this.bordertbSettings_PathCRL.BorderBrush = SolidBrush;
                    return;
                }
                this.bordertbSettings_PathCRL.BorderBrush = null;
                return;
            }
            if (nameControl == tbSettings_PathRSC.Name)
            {
                if (error == true)
                {
                    SolidBrush.Color = Colors.Red;
                    this.bordertbSettings_PathRSC.BorderBrush = SolidBrush;
                    return;
                }
                this.bordertbSettings_PathRSC.BorderBrush = null;
                return;
            }
            if (nameControl == tbSettings_PathLogsError.Name)
            {
                if (error == true)
                {
                    SolidBrush.Color = Colors.Red;
                    this.bordertbSettings_PathLogsError.BorderBrush = SolidBrush;
                    return;
                }
                this.bordertbSettings_PathLogsError.BorderBrush = null;
                return;
            }
            if (nameControl == tbSettings_PathLogsWork.Name)
            {
                if (error == true)
                {
                    SolidBrush.Color = Colors.Red;
                    this.bordertbSettings_PathLogsWork.BorderBrush = SolidBrush;
                    return;
                }
                this.bordertbSettings_PathLogsWork.BorderBrush = null;
                return;
            }
        }

        /// <summary>
        /// Check on filling path for files and path to work catalog.
        /// </summary>
        /// <param name="tbPathSaveResultSign">Path for files.</param>
        /// <param name="tbPathWorkCatalog">Path to work catalog.</param>
        /// <returns>True, if path no empty and Directory exists.</returns>
        private bool CheckFillingFormNewSign(string tbPathSaveResultSign, string tbPathWorkCatalog)
        {
            // Shared by the new, add and check tabs. Both paths must be non-empty, the folder of
            // the file path must exist, and the catalog must exist. The file itself may still be
            // missing.
            string pathFileSave = tbPathSaveResultSign;
            string pathDirectory = tbPathWorkCatalog;
            if (String.IsNullOrEmpty(pathFileSave) || String.IsNullOrEmpty(pathDirectory))
                return false;
            // A path with no folder part, such as ".sign", gives an empty directory name.
            // Directory.Exists rejects it, so the form counts as incomplete.
            if (!Directory.Exists(System.IO.Path.GetDirectoryName(pathFileSave)) || !Directory.Exists(pathDirectory))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Initilization FileSystemWatcher. Settting properties.
        /// </summary>
        /// <param name="path">Catalog for FileSystemWatcher.</param>
        private void InitialFileSystemWatcher(string path)
        {
            // Creates a watcher for a folder unless an existing watcher already covers it
            // according to EqualsDirectory. BeforeExpand calls this on the first expansion of each
            // folder node.
            if (fileSystemWatcherList == null)
            {
                return;
            }
            foreach (FileSystemWatcher item in fileSystemWatcherList)
            {
                if (myCheckClass.EqualsDirectory(item.Path,path))
                {
                    return;
                } 
            }
            
            // IncludeSubdirectories keeps its default of false, so each watcher sees only direct
            // children. Deeper folders get their own watchers when they are expanded.
            FileSystemWatcher fs = new FileSystemWatcher(path);
            // Only name-level changes are reported: create, delete and rename of files and
            // folders. Content and attribute changes are not.
            fs.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName;
            fs.Changed += new FileSystemEventHandler(fileSystemWatcher_Changed);
            fs.Created += new FileSystemEventHandler(fileSystemWatcher_Created);
            fs.Deleted += new FileSystemEventHandler(fileSystemWatcher_Deleted);
            fs.Renamed += new RenamedEventHandler(fileSystemWatcher_Renamed);
            fs.Error += new ErrorEventHandler(fileSystemWatcher_Error);
            // Events are raised on pool threads, which is why each handler marshals its tree work
            // through Dispatcher.Invoke.
            fs.EnableRaisingEvents = true;
            fileSystemWatcherList.Add(fs);
        }

        /// <summary>
        /// Error in FileSystemWatcher handler.
        /// </summary>
        private void fileSystemWatcher_Error(object sender, ErrorEventArgs e)
        { 
            
        }


        /// <summary>
        /// In case creating in FileSystemWatcher , adding new file in treenode. 
        /// </summary>
        private void fileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Invoke waits until the UI thread has run the delegate, so the tree is changed
                // only on the thread that owns it.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
                        {
                            // Folder nodes are matched with a trailing backslash (see
                            // SearchNodes), so the parent's path gets one here. If the parent is
                            // not in the tree, the event is dropped.
                            TreeNode tr = SearchTreeView(trViewSelectFilesAndFolder, System.IO.Path.GetDirectoryName(e.FullPath) + @"\");
                            if (tr == null)
                                return;
                            // A new folder gets the folder icon and an empty placeholder child.
                            // The node then shows an expander, and BeforeExpand reads its contents
                            // only when it is opened.
                            if (Directory.Exists(e.FullPath))
                            {
                                TreeNode trChild = new TreeNode(e.Name, 0, 0);
                                tr.Nodes.Insert(tr.Nodes.Count, trChild);
                                trChild.Nodes.Add("");
                            }
                            else
                            {
                                // A new file is appended with its full path as the node key, its
                                // name as the text, and the file icon at index 1.
                                tr.Nodes.Insert(tr.Nodes.Count, e.FullPath, e.Name, 1, 1);
                            }
                        }));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// In case creating in FileSystemWatcher , deleting file in treenode.
        /// </summary>
        private void fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
                        {
                            // The deleted item no longer exists, so SearchNodes adds no trailing
                            // backslash even for a folder, and its node path matches e.FullPath
                            // directly.
                            TreeNode tr = SearchTreeView(trViewSelectFilesAndFolder, e.FullPath);
                            if (tr == null)
                                return;
                            // Removing the node also drops its subtree, including any nodes of
                            // folders inside it.
                            tr.Remove();
                        }));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// In case creating in FileSystemWatcher , renaming file in treenode.
        /// </summary>
        private void fileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
                        {
                            // The node is found by its old path. That path no longer exists on
                            // disk, so the match needs no trailing backslash.
                            TreeNode tr = SearchTreeView(trViewSelectFilesAndFolder, e.OldFullPath);
                            if (tr == null)
                                return;
                            // Label editing is allowed only for the moment needed to change the
                            // text, then turned off again.
                            trViewSelectFilesAndFolder.LabelEdit = true;
                            tr.BeginEdit();
                            // e.Name is relative to the watched folder. The watcher is not
                            // recursive, so this is the plain new name.
                            tr.Text = e.Name;
                            tr.EndEdit(false);
                            trViewSelectFilesAndFolder.LabelEdit = false;
                        }));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// In case creating in FileSystemWatcher , changing file in treenode.
        /// </summary>
        private void fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {

        }

        /// <summary>
        /// Searching for text in all treenode's and child's.
        /// </summary>
        private TreeNode SearchNodes(TreeNodeCollection nodes, String fullPath)
        {
            // Depth-first search over the nodes. It returns the first node whose full path
            // matches, or null. Every visited node costs a Directory.Exists call on disk.
            TreeNode trr = null;
            string newText = null;
            foreach (TreeNode tr in nodes)
            {
                // Relies on the tree's PathSeparator being a backslash, set in
                // SearchFilesAndSelect, so FullPath reads as a file-system path.
                string nodePath = tr.FullPath;
                // true == folder
                if (Directory.Exists(nodePath))
                {
                    // An existing folder gets a trailing backslash. For example, the node
                    // "C:\w\sub" matches a search for "C:\w\sub\" but not for "C:\w\sub".
                    newText = nodePath + @"\";
                }
                else
                {
                    newText = nodePath;
                }
                // If this node does not match, its children are searched. The first hit anywhere
                // below stops the loop.
                trr = (System.IO.Path.GetFullPath(newText) == System.IO.Path.GetFullPath(fullPath)) ? tr : SearchNodes(tr.Nodes, fullPath);
                if (trr != null)
                {
                    return trr;
                }
            }
            return trr;
        }

        /// <summary>
        /// Enumeration in treeview's.
        /// </summary>
        /// <param name="view">TreeView.</param>
        /// <param name="text">String for searching.</param>
        /// <returns></returns>
        private TreeNode SearchTreeView(TreeView view, String text)
        {
            // Entry point that searches from the top-level nodes of the given tree.
            return SearchNodes(view.Nodes, text);
        }

        /// <summary>
        /// Event waeking focus, initialization workCatalog. 
        /// </summary>
        private void tbNewSign_PathSaveResultSign_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Fills the working catalog only when it is still empty, so a catalog the user
                // chose is never overwritten. Both operands are simple null-or-empty tests.
                if (!string.IsNullOrEmpty(tbNewSign_PathSaveResultSign.Text) & string.IsNullOrEmpty(tbNewSign_PathWorkCatalog.Text))
                    try
                    {
                        // A malformed path can make GetDirectoryName throw. The inner catch
                        // ignores that and leaves the catalog empty.
                        string pathDirectory = System.IO.Path.GetDirectoryName(tbNewSign_PathSaveResultSign.Text);
                        if (Directory.Exists(pathDirectory))
                        {
                            // Assigning the catalog raises its TextChanged handler, which builds
                            // the tree for this folder.
                            tbNewSign_PathWorkCatalog.Text = pathDirectory;
                        }
                    }
                    catch
                    {

                    }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Create treeview.
        /// </summary>
        /// <param name="pathFolder">Path to create treeview</param>
        private void CreateTree(string pathFolder)
        {
            // All tree construction goes through MyTreeView.CreateTree. This window only chooses
            // the root folder.
            MyTreeView.CreateTree(trViewSelectFilesAndFolder, pathFolder);
        }

        /// <summary>
        /// Event BeforeExpand.
        /// </summary>
        private void trViewSelectFilesAndFolder_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            try
            {
                // An empty-text first child is the placeholder for a folder that has not been read
                // yet.
                if (e.Node.Nodes[0].Text == "")
                {
                    // Only the first expansion starts a watcher and copies the parent's check
                    // state to the new children. On later expansions the folder is only read
                    // again.
                    if (e.Node.Nodes.Count == 1)//check if it was already expanded
                    {
                        InitialFileSystemWatcher(e.Node.FullPath);
                        MyTreeView.EnumerateDirectory(e.Node);
                        MyTreeView.CheckAllChildren(e.Node, e.Node.Checked);
                    }
                    else
                    {
                        MyTreeView.EnumerateDirectory(e.Node);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
                // Cancelling keeps a folder that could not be read, for example because access was
                // denied, collapsed instead of opened empty.
                e.Cancel = true;
            }

        }
        /// <summary>
        /// Event AfterCheck.
        /// </summary>
        private void trViewSelectFilesAndFolder_AfterCheck(object sender, TreeViewEventArgs e)
        {
            try
            {
                // Only nodes with children pass their check state down. Leaf files need nothing
                // further.
                if (e.Node.Nodes.Count > 0)
                {
                    MyTreeView.CheckAllChildren(e.Node, e.Node.Checked);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }



        }

        /// <summary>
        /// Event SelectPathWorkCatalog_NewSign. Creating TreeView. FileSystemWatcher is created in BeforeExpand.
        /// </summary>
        private void btNewSign_SelectWorkCatalog_Click(object sender, RoutedEventArgs e)
        {
            // Picks a new working catalog and always rebuilds the tree, even when the chosen path
            // equals the current text.
            try
            {
                string pathDirectory = null;
                System.Windows.Forms.FolderBrowserDialog folder = new System.Windows.Forms.FolderBrowserDialog();
                // The dialog starts at the parent of the current catalog; see
                // InitialDirectoryFolder for how a trailing backslash changes this.
                InitialDirectoryFolder(tbNewSign_PathWorkCatalog.Text, folder);
                if (folder.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Stored with a trailing backslash, for example "C:\work\", to match the form
                    // used by the tree and by SearchNodes.
                    pathDirectory = System.IO.Path.GetFullPath(folder.SelectedPath + @"\");
                    tbNewSign_PathWorkCatalog.Text = pathDirectory;
                    // A pending delete is cancelled before the tree it points into is replaced.
                    btCancelDelete_Click(this, new RoutedEventArgs());
                    // Assigning the same text again raises no TextChanged event, so the tree is
                    // rebuilt here explicitly.
                    CreateTree(pathDirectory);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Clear FileSystemWatcher, in ChangeWorkCatalogDirectory event.
        /// </summary>
        private void ClearFilesSystemWatcher()
        {
            // Events are switched off before Dispose so no callback can reach the tree while the
            // watcher is being released.
            if (fileSystemWatcherList != null)
            {
                foreach (FileSystemWatcher item in fileSystemWatcherList)
                {
                    item.EnableRaisingEvents = false;
                    item.Dispose();
                }
            }
            // Emptied so InitialFileSystemWatcher creates fresh watchers for folders of the new
            // tree.
            fileSystemWatcherList.Clear();
        }
       
        /// <summary>
        /// ChangeWorkCatalogDirectory - designed to redraw all files in treeview when change main directory.
        /// </summary>
        private void tbNewSign_PathWorkCatalog_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs whenever the catalog text changes, whether the user typed it or code set it. It
            // resets everything tied to the old tree before building the new one.
            try
            {
                // Cancelled first, because a finishing delete would restore icons on a node of the
                // old tree.
                btCancelDelete_Click(this, new RoutedEventArgs());
                ClearFilesSystemWatcher();
                // Any text that is not an existing folder, including a partly typed path, just
                // empties the tree.
                if(!Directory.Exists(tbNewSign_PathWorkCatalog.Text))
                {
                    trViewSelectFilesAndFolder.Nodes.Clear();
                    return;
                }

                // Normalised to an absolute path with a trailing backslash: "C:\work" becomes
                // "C:\work\".
                string directoryPath = System.IO.Path.GetFullPath(tbNewSign_PathWorkCatalog.Text + @"\");
                if (Directory.Exists(directoryPath))
                {
                    CreateTree(directoryPath);
                }
                else
                {
                    trViewSelectFilesAndFolder.Nodes.Clear();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// SignFiles_NewSign Event.
        /// </summary>
        private void btNewSign_SignFiles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Adds the extension before validation so the box shows the name that will be
                // written. "C:\out\a" becomes "C:\out\a.sign".
                tbNewSign_PathSaveResultSign.Text = FileAddExtensionSign(tbNewSign_PathSaveResultSign.Text);
                // INITIALISATION LOGS
                if (!CheckLogs())
                    return;
                // CHECK FORM
                if (!CheckFillingFormNewSign(tbNewSign_PathSaveResultSign.Text, tbNewSign_PathWorkCatalog.Text))
                {
                    MessageBox.Show("Необходимо заполнить форму.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Adding the extension again changes nothing, because the text already ends in
                // ".sign".
                myOptions.PathSaveResultSign = FileAddExtensionSign(tbNewSign_PathSaveResultSign.Text);
                myOptions.PathWorkCatalog = tbNewSign_PathWorkCatalog.Text;
                // CHECK SELECTED FILES
                if (!MyTreeView.CheckChooseFiles())
                {
                    MessageBox.Show("Необходимо выбрать файлы для подписи.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // CHECK EXISTS CERTIFICATE
                string state;
                // When a file is missing, state lists what is missing for the message.
                if (!myCheckClass.ExistsCertificateCAAndCertificateCRL(settings, out state))
                {
                    MessageBox.Show("Отсутствуют:" + "" + state + "" + "\n" + "Необходимо проверить в настройках пути к указанным файлам.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // CHECK EXITS RSC
                if (!myCheckClass.ExistsRSC(settings))
                {
                    // The RSC file is optional: without it Sign_RSC is false and the user may
                    // continue. When it exists, Sign_RSC becomes true, so the flag always matches
                    // the files found.
                    myOptions.Sign_RSC = false;
                    MessageBoxResult m = System.Windows.MessageBox.Show("Отсутствует список приостановленных сертификатов." + "\n" + "Продолжить?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (m == MessageBoxResult.No)
                    {
                        return;
                    }
                }
                else
                {
                    myOptions.Sign_RSC = true;
                }
                // Tells the shared authentication dialog which operation to run with the options
                // set above.
                myOptions.indexOperation = (int)OperationAuthentification.Operation.SignFiles;
                // The dialog is modal and owned by this window, and the using block disposes it as
                // soon as it closes.
                using (AuthentificationDialog authentificationDialog = new AuthentificationDialog(settings, myOptions, myLogs))
                {
                    authentificationDialog.Owner = this;
                    authentificationDialog.ShowDialog();
                }
                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Initialization directory in text files.
        /// </summary>
        private void InitialDirectoryFile(string path, OpenFileDialog openFileDialog)
        {
            try
            {
                // Sets the open dialog's starting folder to the folder of the current path. "
                // C:\out\a.sign " is trimmed and gives "C:\out". Errors from malformed paths are
                // ignored.
                if (!string.IsNullOrEmpty(path))
                {
                    path = path.Trim();
                    string pathDirectory = System.IO.Path.GetDirectoryName(path);
                    if (Directory.Exists(pathDirectory))
                    {
                        openFileDialog.InitialDirectory = pathDirectory;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Initialization directory in text files.
        /// </summary>
        private void InitialDirectoryFile(string path, SaveFileDialog saveFile)
        {
            try
            {
                // Same rule as the OpenFileDialog overload, applied to a SaveFileDialog.
                if (!string.IsNullOrEmpty(path))
                {
                    path = path.Trim();
                    string pathDirectory = System.IO.Path.GetDirectoryName(path);
                    if (Directory.Exists(pathDirectory))
                    {
                        saveFile.InitialDirectory = pathDirectory;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Initialization directory in text files.
        /// </summary>
        private void InitialDirectoryFolder(string pathDirectory, FolderBrowserDialog folder)
        {
            // Preselects the parent folder of the given path.
            try
            {
                if (!string.IsNullOrEmpty(pathDirectory))
                {
                    pathDirectory = pathDirectory.Trim();
                    // A trailing backslash moves the result down one level: "C:\w\" gives "C:\w",
                    // while "C:\w" gives "C:\".
                    string fullPath = System.IO.Path.GetFullPath(pathDirectory);
                    string pathDirectoryNew = System.IO.Path.GetDirectoryName(fullPath);
                    if (Directory.Exists(pathDirectoryNew))
                    {
                        folder.SelectedPath = pathDirectoryNew;
                    }
                }
            }
            catch
            {

            }

        }

        /// <summary>
        /// Event SelectPathSaveResultSign_NewSign.
        /// </summary>
        private void btNewSign_SelectPathSaveResultSign_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save dialog limited to .sign files. The file need not exist yet, since it is
                // about to be created.
                SaveFileDialog folder = new System.Windows.Forms.SaveFileDialog();
                folder.CheckFileExists = false;
                folder.DefaultExt = ".sign";
                folder.Filter = "Sign files (*.sign)|*.sign";
                string pathDirectory = tbNewSign_PathSaveResultSign.Text;
                InitialDirectoryFile(pathDirectory, folder);
                if (folder.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    tbNewSign_PathSaveResultSign.Text = folder.FileName;
                    // Runs the focus-lost logic at once, so an empty catalog is filled from the
                    // chosen file's folder.
                    tbNewSign_PathSaveResultSign_LostFocus(this, new RoutedEventArgs());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        private string FileAddExtensionSign(string fileName)
        {
            // The comparison is case-sensitive: "a.sign" is kept, "a.SIGN" becomes "a.SIGN.sign",
            // and an empty name becomes ".sign", which CheckFillingFormNewSign then rejects.
            string extension = System.IO.Path.GetExtension(fileName);
            if (extension != ".sign")
                fileName += ".sign";
            return fileName;
        }

        /// <summary>
        /// Event SelectPathWorkCatalog_AddSign.
        /// </summary>
        private void btAddSign_SelectWorkCatalogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Picks the catalog that holds the files listed in the .sign file. The text is
                // stored as chosen, and its TextChanged handler normalises it.
                System.Windows.Forms.FolderBrowserDialog folder = new System.Windows.Forms.FolderBrowserDialog();
                InitialDirectoryFolder(tbAddSign_PathWorkCatalogs.Text, folder);
                if (folder.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Assigning the text raises tbAddSign_PathWorkCatalogs_TextChanged, which
                    // recolours the file grid for this catalog.
                    tbAddSign_PathWorkCatalogs.Text = folder.SelectedPath;

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Event SelectPathSaveResult_AddSign.
        /// </summary>
        private void btAddSign_SelectPathSaveResult_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Picks an existing .sign file. Assigning the text raises
                // tbAddSign_PathSaveResult_TextChanged, which reads the file into the grids.
                string pathDirectory = null;
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.Filter = "Sign Files (*.sign)|*.sign";
                openFileDialog.Title = "Выбрать файл c электронной цифровой подписью.";
                InitialDirectoryFile(tbAddSign_PathSaveResult.Text, openFileDialog);
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    pathDirectory = openFileDialog.FileName;
                    tbAddSign_PathSaveResult.Text = pathDirectory;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Event changing TextChanged_AddSign.
        /// </summary>
        private void tbAddSign_PathWorkCatalogs_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // An empty or missing catalog marks every listed file as missing by passing an empty
            // catalog.
            try
            {
                //Добавление папки не меняет путь к EDS файлу
                if (string.IsNullOrEmpty(tbAddSign_PathWorkCatalogs.Text) || !Directory.Exists(tbAddSign_PathWorkCatalogs.Text + @"\"))
                {
                    CheckExistsFileAndColouringDataGridView(dsAddSign, "");
                    return;
                }
                string pathSignSave = tbAddSign_PathSaveResult.Text;
                // Normalised with a trailing backslash, for example "C:\w" to "C:\w\", before the
                // files are looked up.
                string catalog = System.IO.Path.GetFullPath(tbAddSign_PathWorkCatalogs.Text + @"\");
                // Recolouring needs a chosen .sign file and a loaded DataSet with tables. Without
                // them there are no rows to mark.
                if (string.IsNullOrEmpty(pathSignSave))
                    return;
                if (dsAddSign == null)
                    return;
                if (dsAddSign.Tables.Count == 0)
                    return;
                CheckExistsFileAndColouringDataGridView(dsAddSign, catalog);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Event LostFocus_PathSaveResult_AddSign.
        /// </summary>
        private void tbAddSign_PathSaveResult_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // When the catalog is empty, leaving the path box fills it with the folder of the
                // .sign file.
                DefaultAddDirectoryCatalog();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Initialization work catalog from path to files
        /// </summary>
        /// <returns>True, if work catalog is filling.</returns>
        private bool DefaultAddDirectoryCatalog()
        {
            // Returns true only when it actually filled the catalog. That needs an empty catalog,
            // a non-empty path with the exact extension ".sign", and an existing folder. The
            // locals only copy the text of the two boxes.
            bool result = false;
            string tbAddSign_PathWorkCatalogs = this.tbAddSign_PathWorkCatalogs.Text;
            string tbAddSign_PathSaveResult = this.tbAddSign_PathSaveResult.Text;
            // Both operands are plain null-or-empty tests, so evaluating both with the
            // non-short-circuit & has no side effect.
            if (string.IsNullOrEmpty(tbAddSign_PathWorkCatalogs) & !string.IsNullOrEmpty(tbAddSign_PathSaveResult))
            {
                try
                {
                    string pathWorkCatalogsPath = System.IO.Path.GetDirectoryName(tbAddSign_PathSaveResult);
                    if (Directory.Exists(pathWorkCatalogsPath) & System.IO.Path.GetExtension(tbAddSign_PathSaveResult) == ".sign")
                    {
                        // Example: "C:\s\doc.sign" sets the catalog to "C:\s\". That assignment
                        // raises the catalog's TextChanged handler, which colours the file grid.
                        this.tbAddSign_PathWorkCatalogs.Text = System.IO.Path.GetFullPath(pathWorkCatalogsPath + @"\");
                        result = true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Event TextChanged_PathSaveResult_AddSign.
        /// </summary>
        private void tbAddSign_PathSaveResult_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                // Reloads the grids whenever the sign path changes, and clears them when the path
                // is not an existing file or the read fails.
                string state = null;
                string pathSignSave = tbAddSign_PathSaveResult.Text;
                string catalog = tbAddSign_PathWorkCatalogs.Text;
                if (File.Exists(pathSignSave))
                {

                    // A non-null state means the file could not be read as signature data. The
                    // method stops and the grids are not recoloured.
                    FillingFormDataAddSign(out state);
                    if (state != null)
                        return;
                    // When the catalog was just filled, its own TextChanged handler has already
                    // coloured the rows. Otherwise the catalog captured above is still current and
                    // is used here.
                    if (!DefaultAddDirectoryCatalog())
                    {
                        CheckExistsFileAndColouringDataGridView(dsAddSign, catalog);
                    }
                    
                }
                else
                {
                    // No file, no rows: both grids are unbound so nothing from an earlier file
                    // stays visible.
                    this.dgvAddSign_Sign.DataSource = null;
                    this.dgvAddSign_SignFiles.DataSource = null;

                }
            }
            catch (Exception ex)
            {
                this.dgvAddSign_Sign.DataSource = null;
                this.dgvAddSign_SignFiles.DataSource = null;
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Filling dataset from file's Edsname.der and Edsfiles.list.
        /// </summary>
        /// <param name="state">Result filling form, it value = 'Формат данных введен неверно. Выберите корректный!'</param>
        private void FillingFormDataAddSign(out string state)
        {
            // Builds a fresh DataSet2 and EDSWorker for each read, so nothing carries over from
            // the previous file.
            DataSet2 ds2 = new DataSet2();
            EDSWorker.EDSWorker work = new EDSWorker.EDSWorker(ds2, settings, tbAddSign_PathSaveResult.Text);
            // dsAddSign is replaced by the new result, which may be null. Any earlier
            // found/missing marks are gone until the rows are coloured again.
            dsAddSign = work.GetDataSign(out state);

            // On a null result the grids keep their previous bindings.
            if (dsAddSign != null)
            {
                dgvAddSign_Sign.DataSource = dsAddSign.Tables["Users"];
                dgvAddSign_SignFiles.DataSource = dsAddSign.Tables["ListFiles"];
            }
        }
        private void SetWaitCursor()
        {
            // Invoke runs the delegate on the UI thread. Called from that thread, it runs straight
            // away.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            }));

        }
        private void SetArrowCursor()
        {
            // Restores the arrow cursor through the dispatcher, like SetWaitCursor.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
             {
                 System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Arrow;
             }));

        }
        /// <summary>
        /// SignFiles_AddSign Event.
        /// </summary>
        private void btAddSign_SignFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reads the .sign file again before anything else so the file list in dsAddSign
                // matches the file on disk.
                SetWaitCursor();
                string state = null;
//это необходимо для того, чтобы подгрузить все имена файлов в подпись, но систему загружать для манимальной проверки цифровой подписи
                FillingFormDataAddSign(out state);
                string pathSignSave = tbAddSign_PathSaveResult.Text;
                // Setting a different text and then the original raises TextChanged twice. Setting
                // the same text alone raises nothing, so this is how the path handler is made to
                // run again.
                tbAddSign_PathSaveResult.Text = tbAddSign_PathSaveResult.Text + " ";
                tbAddSign_PathSaveResult.Text = pathSignSave;
                // When the file could not be read, the cursor is restored and the operation ends
                // before any log or form check.
                if (state != null)
                {
                    SetArrowCursor();
                    return;
                }
                // INITIALISATION LOGS
                if (!CheckLogs())
                    return;
                // CHECK FORM
                if (!CheckFillingFormNewSign(tbAddSign_PathSaveResult.Text, tbAddSign_PathWorkCatalogs.Text))
                {
                    MessageBox.Show("Заполните форму.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // CHECK EXISTS FILES IN WORKING CATALOG
                if (!CheckExistsFileAndColouringDataGridView(dsAddSign, tbAddSign_PathWorkCatalogs.Text))
                {
                    // Every file listed in the signature must exist in the catalog. The check also
                    // colours each row.
                    MessageBox.Show("Подписываемые файлы не найдены. Выберите другой каталог для поиска данных файлов.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // CHECK EXISTS CERTIFICATE
                if (!myCheckClass.ExistsCertificateCAAndCertificateCRL(settings, out state))
                {
                    // The same CA/CRL gate as the other operations.
                    MessageBox.Show("Отсутствуют:" + "" + state + "" + "\n" + "Проверьте в настройках пути к данным файлам.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // CHECK EXITS RSC
                if (!myCheckClass.ExistsRSC(settings))
                {
                    // Same optional RSC rule as the new-signature button.
                    myOptions.Sign_RSC = false;
                    MessageBoxResult m = System.Windows.MessageBox.Show("Отсутствует список приостановленных сертификатов." + "\n" + "Продолжить?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (m == MessageBoxResult.No)
                    {
                        return;
                    }
                }
                else
                {
                    myOptions.Sign_RSC = true;
                }
                // Selects the add-signature operation in the shared authentication dialog.
                myOptions.indexOperation = (int)OperationAuthentification.Operation.AddSignFiles;
                // The dialog receives the DataSet just checked, so it works on the same file list
                // that was verified.
                myOptions.DataSet1 = dsAddSign;
                using (AuthentificationDialog authentificationDialog = new AuthentificationDialog(settings, myOptions, myLogs))
                {
                    authentificationDialog.Owner = this;
                    // The arrow is restored before the modal dialog blocks this handler.
                    SetArrowCursor();
                    authentificationDialog.ShowDialog();
                }
                // After the dialog closes, the same text round trip reads the .sign file into the
                // grids again.
                pathSignSave = tbAddSign_PathSaveResult.Text;
                tbAddSign_PathSaveResult.Text = tbAddSign_PathSaveResult.Text + " ";
                tbAddSign_PathSaveResult.Text = pathSignSave;
                
                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Initialization dataGridViews.
        /// </summary>
        private void InitialDataGridViewNewSign()
        {
            // Columns for the add-signature grids. DataPropertyName links each one to a column of
            // the "Users" or "ListFiles" table; Name is what click handlers use to find cells.
            try
            {
                System.Windows.Forms.DataGridViewColumn ColumnNumber = new System.Windows.Forms.DataGridViewTextBoxColumn();
                ColumnNumber.DataPropertyName = "Number";
                ColumnNumber.CellTemplate.Style.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopCenter;
                ColumnNumber.Name = "Number";
                ColumnNumber.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCellsExceptHeader;
                this.dgvAddSign_Sign.Columns.Add(ColumnNumber);

                System.Windows.Forms.DataGridViewColumn ColumnUserName = new System.Windows.Forms.DataGridViewTextBoxColumn();
                ColumnUserName.DataPropertyName = "UserName";
                ColumnUserName.Name = "UserName";
                ColumnUserName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
                this.dgvAddSign_Sign.Columns.Add(ColumnUserName);

                System.Windows.Forms.DataGridViewColumn ColumnDateTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
                ColumnDateTime.DataPropertyName = "DateTime";
                ColumnDateTime.Name = "DateTime";
                ColumnDateTime.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
                this.dgvAddSign_Sign.Columns.Add(ColumnDateTime);

                // Not bound to data, so every row shows the fixed image set below. Clicking that
                // image opens the row's certificate (see dgvAddSign_Sign_CellContentClick).
                System.Windows.Forms.DataGridViewImageColumn ColumnResultCheckGeneralEDS = new System.Windows.Forms.DataGridViewImageColumn();
                ColumnResultCheckGeneralEDS.HeaderText = "Общий результат проверки";
                ColumnResultCheckGeneralEDS.Name = "ResultCheckGeneralEDS";
                // The 1x1 bitmap is replaced further down by the certificate icon, which is the
                // image that ends up on the column.
                ColumnResultCheckGeneralEDS.Image = new System.Drawing.Bitmap(1, 1);
                ColumnResultCheckGeneralEDS.ImageLayout = System.Windows.Forms.DataGridViewImageCellLayout.Zoom;
                ColumnResultCheckGeneralEDS.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
                ColumnResultCheckGeneralEDS.Image = RaltaDex.Properties.Resources.certificate_information;
                this.dgvAddSign_Sign.Columns.Add(ColumnResultCheckGeneralEDS);

                System.Windows.Forms.DataGridViewColumn ColumnNumber1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
                ColumnNumber1.DataPropertyName = "Number";
                ColumnNumber1.CellTemplate.Style.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopCenter;
                ColumnNumber1.Name = "Number";
                ColumnNumber1.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCellsExceptHeader;
                this.dgvAddSign_SignFiles.Columns.Add(ColumnNumber1);

                System.Windows.Forms.DataGridViewColumn ColumnFileName = new System.Windows.Forms.DataGridViewTextBoxColumn();
                ColumnFileName.DataPropertyName = "FileName";
                ColumnFileName.Name = "FileName";
                ColumnFileName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
                this.dgvAddSign_SignFiles.Columns.Add(ColumnFileName);

                // Bound to "ResultExistsFile", the third ListFiles column, which
                // CheckExistsFileAndColouringDataGridView fills with icon bytes.
                System.Windows.Forms.DataGridViewImageColumn ColumnResultExistsFile = new System.Windows.Forms.DataGridViewImageColumn();
                ColumnResultExistsFile.HeaderText = "РезультатПроверки";
                ColumnResultExistsFile.DataPropertyName = "ResultExistsFile";
                ColumnResultExistsFile.Name = "ResultExistsFile";
                ColumnResultExistsFile.ImageLayout = System.Windows.Forms.DataGridViewImageCellLayout.Zoom;
                // This image shows only in rows whose icon column has no value yet, that is,
                // before the rows are checked.
                ColumnResultExistsFile.Image = RaltaDex.Properties.Resources.certificate_information;
                ColumnResultExistsFile.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
                this.dgvAddSign_SignFiles.Columns.Add(ColumnResultExistsFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Show certificate in operative system.
        /// </summary>
        private void ShowCertificate(string directoryTempFile, int indexRow, DataSet ds)
        {
            // Writes the certificate of one signer row to a fixed file and opens it with the
            // program the shell associates with .der files.
            try
            {
                // The same file name is used for every row, and FileMode.Create overwrites it, so
                // only the last certificate opened stays on disk.
                string pathText = System.IO.Path.Combine(directoryTempFile, "Certificate.der");
                if (!Directory.Exists(directoryTempFile))
                    
                    Directory.CreateDirectory(directoryTempFile);

                using (System.IO.FileStream fs = new FileStream(pathText, FileMode.Create))
                {
                    // The "Certificate" column holds base64 text. A value that is not valid base64
                    // makes FromBase64String throw, and the catch reports it.
                    string Cert = ds.Tables["Users"].Rows[indexRow]["Certificate"].ToString();
                    Byte[] bytesCert = Convert.FromBase64String(Cert);
                    fs.Write(bytesCert, 0, bytesCert.Length);
                    fs.Flush();
                    fs.Close();
                }
                // In the .NET Framework, Process.Start with a file path uses the shell, which
                // picks the associated viewer.
                Process.Start(pathText);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        private void dgvAddSign_Sign_CellContentClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {

            try
            {
                // Reacts to clicks on the image column. Its ValueType is Image, unlike the text
                // columns.
                int ColumnIndex = e.ColumnIndex;
                int RowIndex = e.RowIndex;

                Type type = null;
                type = dgvAddSign_Sign.Rows[RowIndex].Cells[ColumnIndex].ValueType;
                if (type == typeof(System.Drawing.Image))
                {
                    // Each certificate is written under the user's local application data folder,
                    // in a "Certificate" subfolder.
                    ShowCertificate(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Certificate"), RowIndex, dsAddSign);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Event changing TextChanged_CheckSign.
        /// </summary>
        private void tbCheckSign_PathCheckSign_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Check-tab counterpart of tbAddSign_PathSaveResult_TextChanged. A failed read also
            // unbinds both grids.
            string state = null;
            try
            {
                string pathSign = tbCheckSign_PathCheckSign.Text;
                string catalog = tbCheckSignWorkCatalog.Text;
                if (File.Exists(pathSign))
                {
                    FillingFormCheckSign(out state);
                    // The grids are cleared so rows from an earlier file are not shown next to a
                    // read error.
                    if (state != null)
                    {
                        dgvCheck_SignFiles.DataSource = null;
                        dgvCheck_Sign.DataSource = null;
                        return;
                    }
                    // When the catalog is filled by default, its TextChanged handler colours the
                    // rows. Otherwise the rows are coloured here against the catalog already
                    // entered.
                    if (!DefaultAddCatalogCheckSign())
                    {
                        CheckExistsFileAndColouringDataGridView(dsCheckSign, catalog);
                    }
                }
                else
                {
                    dgvCheck_SignFiles.DataSource = null;
                    dgvCheck_Sign.DataSource = null;
                }

            }
            catch (Exception ex)
            {
                dgvCheck_SignFiles.DataSource = null;
                dgvCheck_Sign.DataSource = null;
                myLogs.WriteMessageInLogError(ex.Message);
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Event SelectPathCheckSign_CheckSign.
        /// </summary>
        private void btCheckSign_SelectPathCheckSign_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Picks the .sign file to check. Assigning the text reads it into the grids
                // through tbCheckSign_PathCheckSign_TextChanged.
                string pathDirectory = null;
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.Filter = "Sign Files (*.sign)|*.sign";
                openFileDialog.Title = "Выбрать файл c электронной цифровой подписью.";
                InitialDirectoryFile(tbCheckSign_PathCheckSign.Text, openFileDialog);
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    pathDirectory = openFileDialog.FileName;
                    tbCheckSign_PathCheckSign.Text = pathDirectory;
                    // Moving focus into the box means the next focus loss runs
                    // DefaultAddCatalogCheckSign.
                    tbCheckSign_PathCheckSign.Focus();
                    // Row indexes of a new file have nothing to do with the certificates picked
                    // for the old rows, so the map is emptied.
                    if (dicPathCert != null)
                    {
                        dicPathCert.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Initialization work catalog from path to files
        /// </summary>
        /// <returns>True, if work catalog is filling.</returns>
        private bool DefaultAddCatalogCheckSign()
        {
            // Same rule as DefaultAddDirectoryCatalog, applied to the check tab's boxes. The
            // locals keep the add-tab names but read tbCheckSignWorkCatalog and
            // tbCheckSign_PathCheckSign.
            bool result = false;
            string tbAddSign_PathWorkCatalogs = this.tbCheckSignWorkCatalog.Text;
            string tbAddSign_PathSaveResult = this.tbCheckSign_PathCheckSign.Text;
            if (string.IsNullOrEmpty(tbAddSign_PathWorkCatalogs) & !string.IsNullOrEmpty(tbAddSign_PathSaveResult))
            {
                try
                {
                    string pathWorkCatalogsPath = System.IO.Path.GetDirectoryName(tbAddSign_PathSaveResult);
                    if (Directory.Exists(pathWorkCatalogsPath) & System.IO.Path.GetExtension(tbAddSign_PathSaveResult) == ".sign")
                    {
                        // Example: "C:\s\doc.sign" with an empty catalog gives "C:\s\". The
                        // catalog's TextChanged handler then colours the rows.
                        this.tbCheckSignWorkCatalog.Text = System.IO.Path.GetFullPath(pathWorkCatalogsPath + @"\");
                        result = true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
        private void tbCheckSign_PathCheckSign_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // When the catalog is empty, leaving the sign-path box fills it from the file's
                // folder.
                DefaultAddCatalogCheckSign();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Event changing TextChanged_CheckSignWorkCatalog.
        /// </summary>
        private void tbCheckSignWorkCatalog_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Check-tab counterpart of tbAddSign_PathWorkCatalogs_TextChanged.
            try
            {
                if (string.IsNullOrEmpty(tbCheckSignWorkCatalog.Text) || !Directory.Exists(tbCheckSignWorkCatalog.Text + @"\"))
                {
                    // An empty catalog marks every file missing, so the rows never show results
                    // from an earlier catalog.
                    CheckExistsFileAndColouringDataGridView(dsCheckSign, "");
                    return;
                }
                string pathCheckSign = tbCheckSign_PathCheckSign.Text;
                // Normalised with a trailing backslash before the file lookups.
                string catalog = System.IO.Path.GetFullPath(tbCheckSignWorkCatalog.Text + @"\");
                if (string.IsNullOrEmpty(pathCheckSign))
                    return;
                if (dsCheckSign == null)
                    return;
                if (dsCheckSign.Tables.Count == 0)
                    return;
                CheckExistsFileAndColouringDataGridView(dsCheckSign, catalog);

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Event SelectPathWorkCatalog_CheckSign.
        /// </summary>
        private void btCheckSign_SelectPathWorkCatalog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Picks the catalog that holds the signed files. The TextChanged handler recolours
                // the grid.
                System.Windows.Forms.FolderBrowserDialog folder = new System.Windows.Forms.FolderBrowserDialog();
                InitialDirectoryFolder(tbCheckSignWorkCatalog.Text, folder);
                if (folder.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    tbCheckSignWorkCatalog.Text = folder.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Initialization dateGridViews.
        /// </summary>
        private void InitializationDataGridViewsFormsCheckEDS()
        {
            // Columns for the check-signature grids. The signer grid has one more column than on
            // the add tab: a checkbox to check a signer against a chosen certificate.
            try
            {
                System.Windows.Forms.DataGridViewColumn ColumnNumber = new System.Windows.Forms.DataGridViewTextBoxColumn();
                ColumnNumber.DataPropertyName = "Number";
                ColumnNumber.CellTemplate.Style.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopCenter;
                
                ColumnNumber.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCellsExceptHeader;
                ColumnNumber.Name = "Number";
                this.dgvCheck_Sign.Columns.Add(ColumnNumber);

                System.Windows.Forms.DataGridViewColumn ColumnUser = new System.Windows.Forms.DataGridViewTextBoxColumn();
                ColumnUser.DataPropertyName = "UserName";
                ColumnUser.Name = "UserName";
                ColumnUser.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
                this.dgvCheck_Sign.Columns.Add(ColumnUser);

                System.Windows.Forms.DataGridViewColumn ColumnDateTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
                ColumnDateTime.DataPropertyName = "DateTime";
                ColumnDateTime.Name = "DateTime";
                ColumnDateTime.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
                this.dgvCheck_Sign.Columns.Add(ColumnDateTime);

                // Unbound image column with the certificate icon. dgvCheck_Sign_CellContentClick
                // treats a click on it as a request to show the certificate.
                System.Windows.Forms.DataGridViewImageColumn ColumnResultCheckGeneralEDS = new System.Windows.Forms.DataGridViewImageColumn();
                ColumnResultCheckGeneralEDS.HeaderText = "Общий результат проверки";
                ColumnResultCheckGeneralEDS.Name = "ResultCheckGeneralEDS";
                ColumnResultCheckGeneralEDS.ImageLayout = System.Windows.Forms.DataGridViewImageCellLayout.Zoom;
                ColumnResultCheckGeneralEDS.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
                ColumnResultCheckGeneralEDS.Image = RaltaDex.Properties.Resources.certificate_information;
                this.dgvCheck_Sign.Columns.Add(ColumnResultCheckGeneralEDS);

                // Bound to the "CheckChangeCert" column of "Users". Clicking it picks or drops a
                // certificate file for that signer in dicPathCert.
                System.Windows.Forms.DataGridViewCheckBoxColumn ColumnCheckCheckboxCertificate = new System.Windows.Forms.DataGridViewCheckBoxColumn();
                ColumnCheckCheckboxCertificate.HeaderText = "Проверка";
                ColumnCheckCheckboxCertificate.DataPropertyName = "CheckChangeCert";
                ColumnCheckCheckboxCertificate.Name = "CheckChangeCert";
                // New cells start unticked until the bound table supplies a value.
                ColumnCheckCheckboxCertificate.CellTemplate.Value = false;
                ColumnCheckCheckboxCertificate.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
                ColumnCheckCheckboxCertificate.FlatStyle = System.Windows.Forms.FlatStyle.Standard;
                this.dgvCheck_Sign.Columns.Add(ColumnCheckCheckboxCertificate);

                System.Windows.Forms.DataGridViewColumn ColumnNumber1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
                ColumnNumber1.DataPropertyName = "Number";
                ColumnNumber1.Name = "Number";
                ColumnNumber1.CellTemplate.Style.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopCenter;
                ColumnNumber1.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCellsExceptHeader;
                this.dgvCheck_SignFiles.Columns.Add(ColumnNumber1);

                System.Windows.Forms.DataGridViewColumn ColumnFilename = new System.Windows.Forms.DataGridViewTextBoxColumn();
                ColumnFilename.DataPropertyName = "FileName";
                ColumnFilename.Name = "FileName";
                ColumnFilename.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
                this.dgvCheck_SignFiles.Columns.Add(ColumnFilename);

                System.Windows.Forms.DataGridViewImageColumn ColumnResultExistsFile = new System.Windows.Forms.DataGridViewImageColumn();
                // A 1x1 image makes rows that have not been checked look empty instead of showing
                // the default missing-image glyph.
                ColumnResultExistsFile.Image = new System.Drawing.Bitmap(1, 1);
                ColumnResultExistsFile.HeaderText = "Результат проверки существования файла";
                ColumnResultExistsFile.DataPropertyName = "ResultExistsFile";
                ColumnResultExistsFile.Name = "ResultExistsFile";
                ColumnResultExistsFile.ImageLayout = System.Windows.Forms.DataGridViewImageCellLayout.Zoom;
                ColumnResultExistsFile.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
                this.dgvCheck_SignFiles.Columns.Add(ColumnResultExistsFile);


            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Handles clicks on the signer grid. A checkbox cell toggles a per-row certificate choice,
        /// and an image cell opens that row's certificate.
        /// </summary>
        private void dgvCheck_Sign_CellContentClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {
            try
            {
                int ColumnIndex = e.ColumnIndex;
                int RowIndex = e.RowIndex;

                Type type = null;
                // Column type decides the action: bool means the CheckChangeCert checkbox, Image
                // means the certificate icon.
                type = dgvCheck_Sign.Rows[RowIndex].Cells[ColumnIndex].ValueType;
                if (type == typeof(bool))
                {
                    // A ticked box is cleared and the row's entry is removed from dicPathCert. An
                    // unticked box asks for a certificate file first.
                    if (Convert.ToBoolean(dgvCheck_Sign.Rows[RowIndex].Cells["CheckChangeCert"].Value) == true)
                    {
                        // Column names are looked up without regard to case in a DataGridView, so
                        // "checkChangeCert" reaches the "CheckChangeCert" column.
                        dgvCheck_Sign.Rows[RowIndex].Cells["checkChangeCert"].Value = false;
                        dicPathCert.Remove(e.RowIndex);
                    }
                    else
                    {
                        // Cancelling this dialog leaves the row unticked and dicPathCert
                        // unchanged.
                        System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                        openFileDialog.Filter = "Der Files (*.der)|*.der|All Files (*.*)|*.*";
                        openFileDialog.Title = "Выбрать сертификат для проверки.";
                        if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // A row holds at most one file: any earlier entry is removed first, so
                            // Add cannot throw on a duplicate key.
                            if (dicPathCert.ContainsKey(e.RowIndex) == true)
                                dicPathCert.Remove(e.RowIndex);

                            dicPathCert.Add(e.RowIndex, openFileDialog.FileName);
                            // The grid row index is used as the table row index. That holds only
                            // while the bound DefaultView is not sorted or filtered.
                            dsCheckSign.Tables["Users"].Rows[RowIndex]["CheckChangeCert"] = true;
                            // Accepted at once so the tick is not left as a pending edit.
                            dsCheckSign.Tables["Users"].AcceptChanges();
                        }
                    }
                    // myOptions gets the same dictionary object, so later changes to dicPathCert
                    // are visible there too.
                    myOptions.dicPathCert = dicPathCert;
                }
                // A click on the certificate icon shows the certificate from dsCheckSign for that
                // row.
                if (type == typeof(System.Drawing.Image))
                {
                    ShowCertificate(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Certificate"), RowIndex, dsCheckSign);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Event CheckSign_CheckSign.
        /// </summary>
        private void btCheckSign_CheckSign_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reads the .sign file again first, so the DataSet handed to the check form
                // matches the file on disk.
                SetWaitCursor();
                string state = null;
                //нажатие на кнопку подтверждения проверки файлов осуществляется на второй клавише формируется dataset
                FillingFormCheckSign(out state);
                string pathCheckSign = tbCheckSign_PathCheckSign.Text;
                // The text round trip raises TextChanged, because assigning the same text alone
                // raises nothing. That rebinds the grids to the new DataSet.
                tbCheckSign_PathCheckSign.Text = tbCheckSign_PathCheckSign.Text + " ";
                tbCheckSign_PathCheckSign.Text = pathCheckSign;
                // Colours the rows before a read error is reported, so the file grid is up to date
                // even when the check stops.
                CheckExistsFileAndColouringDataGridView(dsCheckSign, tbCheckSignWorkCatalog.Text);
                if (state != null)
                {
                    SetArrowCursor();
                    return;
                }
                // Reloading cleared the ticks, so the rows that have a certificate in dicPathCert
                // are ticked again.
                foreach (KeyValuePair<int, string> datasource in dicPathCert)
                {
                    dgvCheck_Sign.Rows[datasource.Key].Cells["checkChangeCert"].Value = true;
                }
                // The check form reads the DataSet through myOptions.
                myOptions.DataSet1 = dsCheckSign;

                // INITIALISATION LOGS
                if (!CheckLogs())
                    return;
                // The check form gets the path of the .sign file being checked.
                myOptions.pathFileEDS = tbCheckSign_PathCheckSign.Text;
                // CHECK FORM
                if (!CheckFillingFormNewSign(tbCheckSign_PathCheckSign.Text, tbCheckSignWorkCatalog.Text))
                {
                    MessageBox.Show("Необходимо заполнить форму.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // CHECK EXISTS CERTIFICATE
                if (!myCheckClass.ExistsCertificateCAAndCertificateCRL(settings, out state))
                {
                    MessageBox.Show("Отсутствуют:" + "" + state + "" + "\n" + "Необходимо проверить в настройках пути к указанным файлам.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // CHECK EXITS RSC
                if (!myCheckClass.ExistsRSC(settings))
                {
                    myOptions.Sign_RSC = false;
                    MessageBoxResult m = System.Windows.MessageBox.Show("Отсутствует список приостановленных сертификатов." + "\n" + "Продолжить?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (m == MessageBoxResult.No)
                    {
                        return;
                    }
                }
                else
                {
                    myOptions.Sign_RSC = true;
                }
                
                // The form may decide while it is being built that it has nothing to show and set
                // ExitBeforeLoadForm. Then it is not shown.
                CheckEDSForm form = new CheckEDSForm(settings, myOptions, myLogs);
                form.Owner = this;
                // The arrow is restored before the modal form takes over.
                SetArrowCursor();
                if (!form.ExitBeforeLoadForm)
                    form.ShowDialog();
                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Event changing TextChanged_CheckCertificate.
        /// </summary>
        private void tbCheckCertificate_PathForCheckCertificate_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // A null e means the call came from code, such as a tab change, and the previous
            // result is kept. A real text change clears it.
            try
            {
                // путь изменён вручную: прежний результат проверки к нему не относится
                if (e != null)
                {
                    tbCheckCertificate_ResultCheckSign.Clear();
                }
                // This first setting is overridden by
                // tbCheckCertificate_ResultCheckSign_TextChanged, which is called right after it.
                if (File.Exists(tbCheckCertificate_PathForCheckCertificate.Text))
                {
                    btRepotr.IsEnabled = true;
                }
                else
                {
                    btRepotr.IsEnabled = false;
                }
                // The final button state comes from the result rule: a result text and an existing
                // certificate file.
                tbCheckCertificate_ResultCheckSign_TextChanged(this, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Event changing TextChanged_ResultCheckCertificate.
        /// </summary>
        private void tbCheckCertificate_ResultCheckSign_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The report button needs both a check result and an existing certificate file. An
            // empty result disables it whatever the path.
            if (string.IsNullOrEmpty(tbCheckCertificate_ResultCheckSign.Text))
            {
                btRepotr.IsEnabled = false;
                return;
            }
            if (File.Exists(tbCheckCertificate_PathForCheckCertificate.Text))
            {
                btRepotr.IsEnabled = true;
                return;
            }
            btRepotr.IsEnabled = false;
        }

        /// <summary>
        /// Event SelectPathForCheckSigns_CheckCertificate.
        /// </summary>
        private void btCheckCertificate_SelectPathForCheckSigns_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Picks the certificate file to check. Its result box is cleared, so the report
                // stays disabled until a new check runs.
                string pathDirectory = null;
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.Filter = "Der Files (*.der)|*.der|All Files (*.*)|*.*";
                openFileDialog.Title = "Выбрать сертификат для проверки.";
                InitialDirectoryFile(tbCheckCertificate_PathForCheckCertificate.Text, openFileDialog);
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    pathDirectory = openFileDialog.FileName;
                    tbCheckCertificate_PathForCheckCertificate.Text = pathDirectory;
                    tbCheckCertificate_ResultCheckSign.Clear();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Event Repotr_CheckCertificate.
        /// </summary>
        private void btRepotr_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Builds a report from the certificate bytes and the stored check result. It shows
                // a message instead when GenCertificate returns false.
                SetWaitCursor();
                // A fresh DataSet2 is passed to both the MyReport constructor and
                // StartGenReportCertificate, so the report reads the data GenCertificate fills in.
                DataSet2 ds = new DataSet2();
                MyReport report = new MyReport(myOptions, ds);
                // The file is read again here, so the report uses what is on disk now, together
                // with the result text of the last check.
                bool state = report.GenCertificate(File.ReadAllBytes(tbCheckCertificate_PathForCheckCertificate.Text),stateCheckCertificate);
                if (state)
                    report.StartGenReportCertificate(ds);
                else
                    MessageBox.Show("Ошибка создания отчета.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                SetArrowCursor();
            }
            catch (Exception ex)
            {
                SetArrowCursor();
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Filling dataset from file's Edsname.der and Edsfiles.list.
        /// </summary>
        /// <param name="state">Result filling form, it value = 'Формат данных введен неверно. Выберите корректный!'</param>
        private void FillingFormCheckSign(out string state)
        {
            DataSet2 ds2 = new DataSet2();
            EDSWorker.EDSWorker work = new EDSWorker.EDSWorker(ds2, settings, tbCheckSign_PathCheckSign.Text);
            dsCheckSign = work.GetDataSign(out state);
            if (dsCheckSign != null)
            {
                dgvCheck_Sign.DataSource = dsCheckSign.Tables["Users"].DefaultView;
                dgvCheck_SignFiles.DataSource = dsCheckSign.Tables["ListFiles"].DefaultView;
            }
        }

        /// <summary>
        /// Background worker for the certificate check. It is created again for each click of the
        /// check button.
        /// </summary>
        BackgroundWorker workerCheckCertificate;
        /// <summary>
        /// Initilization BackgroundWorkers MyThreadWork->CheckCertificate
        /// </summary>
        private void InitializeBWForCheckCertificate()
        {
            // A new worker per click means handlers never pile up on one instance, and
            // RunWorkerAsync is never called on a worker that is still busy.
            workerCheckCertificate = new BackgroundWorker();
            workerCheckCertificate.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerCheckCertificate_RunWorkerCompleted);
            workerCheckCertificate.DoWork += new DoWorkEventHandler(workerCheckCertificate_DoWork);

        }

        /// <summary>
        /// Runs on a pool thread. It reads only its argument and myOptions, never the UI controls.
        /// </summary>
        private void workerCheckCertificate_DoWork(object sender, DoWorkEventArgs e)
        {
            string pathcert = e.Argument.ToString();
            byte[] data = File.ReadAllBytes(pathcert);
            string state;
            // The CA, CRL, RSC and schema paths come from myOptions. Sign_RSC was set by the
            // button handler just before the worker started.
            MyCertificateWork.CheckCOK(out state, data, myOptions.PathCertificateCA, myOptions.PathCRL, myOptions.PathRSC, myOptions.CertSchemasDir, myOptions.Sign_RSC);
            // The text result is handed to RunWorkerCompleted. An exception here, for example an
            // unreadable file, arrives there as e.Error.
            e.Result = state;
        }

        /// <summary>
        /// Shows the check result on the UI thread. The worker was started from the UI thread, so
        /// its completion event is raised there too.
        /// </summary>
        private void workerCheckCertificate_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Only a result that exactly equals the success text is shown in green. Any other
                // text, or an exception, is shown in red.
                if (e.Error == null)
                {
                    SolidColorBrush SolidBrush = new SolidColorBrush();
                    if (e.Result.ToString() == "Сертификат валиден.")
                    {
                        SolidBrush.Color = Colors.Green;
                    }
                    else
                    {
                        SolidBrush.Color = Colors.Red;
                    }
                    tbCheckCertificate_ResultCheckSign.Foreground = SolidBrush;
                    tbCheckCertificate_ResultCheckSign.Text = e.Result.ToString();
                    // Stored only for a completed check. After an exception it keeps its previous
                    // value.
                    stateCheckCertificate = e.Result.ToString();
                }
                else
                {
                    // The exception message takes the result's place, in red.
                    SolidColorBrush SolidBrush = new SolidColorBrush(Colors.Red);
                    tbCheckCertificate_ResultCheckSign.Foreground = SolidBrush;
                    tbCheckCertificate_ResultCheckSign.Text = e.Error.Message;
                }
                // Enabled last, after assigning the text has already run the report-button rule
                // through TextChanged.
                btRepotr.IsEnabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Event CheckCertificate_CheckCertificate.
        /// </summary>
        private void btCheckCertificate_CheckCertificate_Click(object sender, RoutedEventArgs e)
        {
            // Clears the old result, which also disables the report button through its TextChanged
            // handler, then runs the usual gate and starts the background check.
            try
            {
                tbCheckCertificate_ResultCheckSign.Clear();
                // INITIALISATION LOGS
                if (!CheckLogs())
                    return;
                // INITIALISATION BACKGROUND WORKER
                InitializeBWForCheckCertificate();
                // Read on the UI thread and passed as the worker's argument, so DoWork does not
                // touch the text box.
                string pathcert = tbCheckCertificate_PathForCheckCertificate.Text;
                string state;
                // CHECK EXISTS CERTIFICATE
                if (!myCheckClass.ExistsCertificateCAAndCertificateCRL(settings, out state))
                {
                    MessageBox.Show("Отсутствуют:" + "" + state + "" + "\n" + "Необходимо проверить в настройках пути к указанным файлам.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // CHECK EXITS RSC
                if (!myCheckClass.ExistsRSC(settings))
                {
                    myOptions.Sign_RSC = false;
                    MessageBoxResult m = System.Windows.MessageBox.Show("Отсутствует список приостановленных сертификатов." + "\n" + "Продолжить?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (m == MessageBoxResult.No)
                    {
                        return;
                    }
                }
                else
                {
                    myOptions.Sign_RSC = true;
                }

                // The worker reads the certificate and reports back through
                // workerCheckCertificate_RunWorkerCompleted.
                workerCheckCertificate.RunWorkerAsync(pathcert);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Save History Settings.
        /// </summary>
        public void SaveSettings()
        {
            // Save path certificate_
            if (!string.IsNullOrEmpty(tbSettings_PathCertificateCA.Text))
            {
                // Five path settings are stored under the names of their text boxes. An empty box
                // is stored as an empty string.
                settings.SetValue("tbSettings_PathCertificateCA", tbSettings_PathCertificateCA.Text);
            }
            else
            {
                settings.SetValue("tbSettings_PathCertificateCA", "");
            }
            // Save path CRL
            if (!string.IsNullOrEmpty(tbSettings_PathCRL.Text))
            {
                settings.SetValue("tbSettings_PathCRL", tbSettings_PathCRL.Text);
            }
            else
            {
                settings.SetValue("tbSettings_PathCRL", "");
            }


            // Save path RSC
            if (!string.IsNullOrEmpty(tbSettings_PathRSC.Text))
            {
                settings.SetValue("tbSettings_PathRSC", tbSettings_PathRSC.Text);
            }
            else
            {
                settings.SetValue("tbSettings_PathRSC", "");
            }

            // Save path Logs Job
            if (!string.IsNullOrEmpty(tbSettings_PathLogsWork.Text))
            {
                settings.SetValue("tbSettings_PathLogsWork", tbSettings_PathLogsWork.Text);
            }
            else
            {
                settings.SetValue("tbSettings_PathLogsWork", "");
            }

            // Save path Logs Error
            if (!string.IsNullOrEmpty(tbSettings_PathLogsError.Text))
            {
                settings.SetValue("tbSettings_PathLogsError", tbSettings_PathLogsError.Text);
            }
            else
            {
                settings.SetValue("tbSettings_PathLogsError", "");
            }


            // Save path cbPathLogsJob
            if ((cbPathLogsJob.IsChecked == true))
            {
                // Checkbox settings are stored as true, or as false when the box is unticked or
                // indeterminate.
                settings.SetValue("cbPathLogsJob", cbPathLogsJob.IsChecked);
            }
            else
            {
                settings.SetValue("cbPathLogsJob", false);
            }


            // Save path cbPathLogsError
            if ((cbPathLogsError.IsChecked == true))
            {
                settings.SetValue("cbPathLogsError", cbPathLogsError.IsChecked);
            }
            else
            {
                settings.SetValue("cbPathLogsError", false);
            }


            // Save path cbRSC
            if ((cbRSC.IsChecked == true))
            {
                settings.SetValue("cbRSC", cbRSC.IsChecked);
            }
            else
            {
                settings.SetValue("cbRSC", false);
            }

        }

        /// <summary>
        /// Event ChangingTextBox_Settings.
        /// </summary>
        private void tbSettings_PathCertificateCA_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The text-changed handlers of the settings paths mark unsaved changes only while the
            // settings tab is selected. Values set while another tab is selected are not counted
            // as edits.
            if (tabItemSettings.IsSelected)
            {
                // Enabling the cancel button and the save button together keeps both in step with
                // the unsaved state.
                enabledCancelSave.Enabled = true;
                btSettings_SaveSettings.IsEnabled = true;
            }
        }

        /// <summary>
        /// Event ChangingTextBox_Settings.
        /// </summary>
        private void tbSettings_PathCRL_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (tabItemSettings.IsSelected)
            {
                enabledCancelSave.Enabled = true;
                btSettings_SaveSettings.IsEnabled = true;
            }
        }

        /// <summary>
        /// Event Changind_Checkbox_Settings.
        /// </summary>
        private void cbRSC_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The static flag is updated first, because the validation of the RSC path box
                // reads it.
                PathRSC.cbRSC = cbRSC.IsChecked.Value;
                // Pushing the text through its binding again reruns validation with the new flag,
                // so the red border matches the checkbox state.
                tbSettings_PathRSC.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                if (tabItemSettings.IsSelected)
                {
                    enabledCancelSave.Enabled = true;
                    btSettings_SaveSettings.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Event ChangingTextBox_Settings.
        /// </summary>
        private void tbSettings_PathRSC_TextChanged(object sender, TextChangedEventArgs e)
        {

            if (tabItemSettings.IsSelected)
            {
                enabledCancelSave.Enabled = true;
                btSettings_SaveSettings.IsEnabled = true;
            }
        }

        /// <summary>
        /// Event ChangingTextBox_Settings.
        /// </summary>
        private void tbSettings_PathLogsWork_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (tabItemSettings.IsSelected)
            {
                enabledCancelSave.Enabled = true;
                btSettings_SaveSettings.IsEnabled = true;
            }
        }

        /// <summary>
        /// Event ChangingTextBox_Settings.
        /// </summary>
        private void tbSettings_PathLogsError_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (tabItemSettings.IsSelected)
            {
                enabledCancelSave.Enabled = true;
                btSettings_SaveSettings.IsEnabled = true;
            }
        }

        /// <summary>
        /// Event Checked_Settings.
        /// </summary>
        private void cbPathLogsJob_Checked(object sender, RoutedEventArgs e)
        {
            // Path controls of the work log are enabled only while that log is switched on.
            tbSettings_PathLogsWork.IsEnabled = true;
            btSettings_SelectPathLogsWork.IsEnabled = true;
        }

        /// <summary>
        /// Event Unhecked_Settings.
        /// </summary>
        private void cbPathLogsJob_Unchecked(object sender, RoutedEventArgs e)
        {
            // Turning the work log off locks its path box and browse button.
            tbSettings_PathLogsWork.IsEnabled = false;
            btSettings_SelectPathLogsWork.IsEnabled = false;
        }

        /// <summary>
        /// Event Unchecked_Settings.
        /// </summary>
        private void cbPathLogsError_Unchecked(object sender, RoutedEventArgs e)
        {
            // Turning the error log off locks its path box and browse button.
            tbSettings_PathLogsError.IsEnabled = false;
            btSettings_SekectPathLogsError.IsEnabled = false;
        }

        /// <summary>
        /// Event Checked_Settings.
        /// </summary>
        private void cbPathLogsError_Checked(object sender, RoutedEventArgs e)
        {
            // Path controls of the error log are enabled only while that log is switched on.
            tbSettings_PathLogsError.IsEnabled = true;
            btSettings_SekectPathLogsError.IsEnabled = true;
        }



        /// <summary>
        /// Event Checking_Checkbox_Settings.
        /// </summary>
        private void cbPathLogsJob_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same order as cbRSC_Click: update the flag, then revalidate the path box.
                PathLogsWork.cbLogWork = cbPathLogsJob.IsChecked.Value;
                tbSettings_PathLogsWork.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                if (tabItemSettings.IsSelected)
                {
                    enabledCancelSave.Enabled = true;
                    btSettings_SaveSettings.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Event Checking_Checkbox_Settings.
        /// </summary>
        private void cbPathLogsError_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same pattern for the error log: flag first, then a new validation pass.
                PathLogsError.cbLogError = cbPathLogsError.IsChecked.Value;
                tbSettings_PathLogsError.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                if (tabItemSettings.IsSelected)
                {
                    enabledCancelSave.Enabled = true;
                    btSettings_SaveSettings.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Event SelectPath_CA_Settings.
        /// </summary>
        private void btSettings_SelectPathCertificateCA_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Picks the CA certificate file. The settings TextChanged handler then marks the
                // settings dirty.
                string pathFileCert = null;
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.Filter = "Der Files (*.der)|*.der|All Files (*.*)|*.*";
                openFileDialog.Title = "Выбрать файл (сертификат удостоверяющего центра)";
                InitialDirectoryFile(tbSettings_PathCertificateCA.Text, openFileDialog);
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    pathFileCert = openFileDialog.FileName;
                    tbSettings_PathCertificateCA.Text = pathFileCert;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Event SelectPath_CRL_Settings.
        /// </summary>
        private void btSettings_SelectPathSOC_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Picks the CRL file.
                string pathFileCrl = null;
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.Filter = "CRL Files (*.crl)|*.crl|All Files (*.*)|*.*";
                openFileDialog.Title = "Выбрать файл (список отозванных сертификатов)";
                InitialDirectoryFile(tbSettings_PathCRL.Text, openFileDialog);
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    pathFileCrl = openFileDialog.FileName;
                    tbSettings_PathCRL.Text = pathFileCrl;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }

        /// <summary>
        /// Event SelectPath_RSC_Settings.
        /// </summary>
        private void btSettings_SelectPathSPC_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // Picks the RSC file.
                string pathFileRsc = null;
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.Filter = "CRL Files (*.crl)|*.crl|All Files (*.*)|*.*";
                openFileDialog.Title = "Выбрать файл (список приостановленных сертификатов)";
                InitialDirectoryFile(tbSettings_PathRSC.Text, openFileDialog);
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    pathFileRsc = openFileDialog.FileName;
                    tbSettings_PathRSC.Text = pathFileRsc;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Event SelectPath_LogsJob_Settings.
        /// </summary>
        private void btSettings_SelectPathLogsWork_Click(object sender, RoutedEventArgs e)
        {
            // Save dialog, so a log file that does not exist yet can be chosen. Unlike the other
            // browse handlers, there is no try/catch here.
            string pathFileJob = null;
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.CheckFileExists = false;
            saveFileDialog.Filter = "Log files (*.log)|*.log|All Files (*.*)|*.*";
            InitialDirectoryFile(tbSettings_PathLogsWork.Text, saveFileDialog);
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                pathFileJob = saveFileDialog.FileName;
                tbSettings_PathLogsWork.Text = pathFileJob;
            }
        }

        /// <summary>
        /// Event SelectPath_LogsError_Settings.
        /// </summary>
        private void btSettings_SekectPathLogsError_Click(object sender, RoutedEventArgs e)
        {
            // Same as the work-log picker, for the error log.
            string pathFileError = null;
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.CheckFileExists = false;
            saveFileDialog.Filter = "Log files (*.log)|*.log|All Files (*.*)|*.*";
            InitialDirectoryFile(tbSettings_PathLogsError.Text, saveFileDialog);
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                pathFileError = saveFileDialog.FileName;
                tbSettings_PathLogsError.Text = pathFileError;
            }
        }

        /// <summary>
        /// Event SaveSettings_Settings.
        /// </summary>
        private void btSettings_SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // Order of the save: store the settings, rebuild the loggers with the stored paths,
            // then take the new values as the originals that cancel restores.
            try
            {
                SaveSettings();
                ChangePathLogsJob(this, EventArgs.Empty);
                ChangePathLogsError(this, EventArgs.Empty);
                // After saving, cancel returns to these values rather than to those from before
                // the save.
                MyOriginalPathSettings.SetOriginPath(tbSettings_PathCertificateCA.Text, (bool)cbRSC.IsChecked, tbSettings_PathRSC.Text, tbSettings_PathCRL.Text, tbSettings_PathLogsError.Text, tbSettings_PathLogsWork.Text, (bool)cbPathLogsError.IsChecked, (bool)cbPathLogsJob.IsChecked);

                MessageBox.Show("Изменения были успешно сохранены.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                // Clearing the unsaved state disables the cancel and save buttons until the next
                // edit.
                enabledCancelSave.Enabled = false;
                btSettings_SaveSettings.IsEnabled = false;
                    
            }
            catch (Exception ex)
            {
                MessageBox.Show("Невозможно сохранить настройки: " + ex.Message, "Ошибка доступа к системному реестру", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Event CanselSave_Settings.
        /// </summary>
        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            // Puts the settings controls back to the snapshot in MyOriginalPathSettings. The
            // controls are passed by reference so the helper can write to them.
            try
            {
                MyOriginalPathSettings.GetOriginPath(ref this.tbSettings_PathCertificateCA, ref this.cbRSC, ref this.tbSettings_PathRSC, ref this.tbSettings_PathCRL, ref this.tbSettings_PathLogsError, ref this.tbSettings_PathLogsWork, ref this.cbPathLogsError, ref this.cbPathLogsJob);
                btSettings_SaveSettings.IsEnabled = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка отмены изменений.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }


        /// <summary>
        /// Runs the log check once the window is on screen, so a failure prompt appears over a
        /// visible window. Its result is not used.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            CheckLogs();
        }

        /// <summary>
        /// Event CheckedChecked_Settings.
        /// </summary>
        private void cbRSC_Checked(object sender, RoutedEventArgs e)
        {
            // Enabling the RSC check unlocks its path box and browse button.
            tbSettings_PathRSC.IsEnabled = true;
            btSettings_SelectPathSPC.IsEnabled = true;
        }
 
        /// <summary>
        /// Saving settings.
        /// </summary>

        private void SaveSettingsExitForm()
        {
            // Called when another tab is selected. With unsaved settings, Yes saves them and No
            // restores the snapshot; either way the unsaved state is cleared.
            if (enabledCancelSave.Enabled)
            {
                if (MessageBox.Show("Сохранить настройки?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    btSettings_SaveSettings_Click(this, new RoutedEventArgs());
                }
                else
                {
                    MyOriginalPathSettings.GetOriginPath(ref this.tbSettings_PathCertificateCA, ref this.cbRSC, ref this.tbSettings_PathRSC, ref this.tbSettings_PathCRL, ref this.tbSettings_PathLogsError, ref this.tbSettings_PathLogsWork, ref this.cbPathLogsError, ref this.cbPathLogsJob);
                }
                enabledCancelSave.Enabled = false;
                btSettings_SaveSettings.IsEnabled = false;
            }
        }

        /// <summary>
        /// Event selection tab.
        /// </summary>
        private void tabControl1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A tab change runs each tab's refresh by hand: focus its main box, push its bindings
            // to rerun validation, and rerun its text handler with a null e.
            try
            {
                // Leaving the settings tab for this one may bring up the save prompt in
                // SaveSettingsExitForm.
                if (tabItemAddSign.IsSelected)
                {
                    tbAddSign_PathSaveResult.Focus();
                    tbAddSign_PathSaveResult.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    tbAddSign_PathWorkCatalogs.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    // A null e marks the call as coming from code rather than an edit.
                    tbAddSign_PathSaveResult_TextChanged(this, null);
                    SaveSettingsExitForm();
                }
                if (tabItemCheckSign.IsSelected)
                {
                    tbCheckSign_PathCheckSign.Focus();
                    tbCheckSign_PathCheckSign.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    tbCheckSignWorkCatalog.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    tbCheckSign_PathCheckSign_TextChanged(this, null);
                    // The certificate choices for rows are dropped each time the check tab is
                    // entered.
                    if (dicPathCert != null)
                    {
                        dicPathCert.Clear();
                    }
                    SaveSettingsExitForm();
                }
                if (tabItemNewSign.IsSelected)
                {
                    tbNewSign_PathSaveResultSign.Focus();
                    tbNewSign_PathSaveResultSign.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    tbNewSign_PathWorkCatalog.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    SaveSettingsExitForm();
                }
                // A null e keeps the last certificate result instead of clearing it.
                if (tabItemCheckCertificate.IsSelected)
                {
                    tbCheckCertificate_PathForCheckCertificate.Focus();
                    tbCheckCertificate_PathForCheckCertificate.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    tbCheckCertificate_PathForCheckCertificate_TextChanged(this, null);
                    SaveSettingsExitForm();
                }
                // Entering the settings tab takes the current values as the snapshot that cancel
                // restores.
                if (tabItemSettings.IsSelected)
                {
                    MyOriginalPathSettings.SetOriginPath(tbSettings_PathCertificateCA.Text, (bool)cbRSC.IsChecked, tbSettings_PathRSC.Text, tbSettings_PathCRL.Text, tbSettings_PathLogsError.Text, tbSettings_PathLogsWork.Text, (bool)cbPathLogsError.IsChecked, (bool)cbPathLogsJob.IsChecked);
                    tbSettings_PathCertificateCA.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    tbSettings_PathLogsError.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    tbSettings_PathLogsWork.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    tbSettings_PathCRL.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    tbSettings_PathRSC.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    // The save button stays off until an edit on this tab turns it on.
                    btSettings_SaveSettings.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Event CheckedUnChecked_Settings.
        /// </summary>
        private void cbRSC_Unchecked(object sender, RoutedEventArgs e)
        {
            // Turning the RSC check off locks its path box and browse button.
            tbSettings_PathRSC.IsEnabled = false;
            btSettings_SelectPathSPC.IsEnabled = false;
        }

        /// <summary>
        /// Event select ClosingForm.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Yes ends the whole process at once through Environment.Exit. No cancels the close
            // and the window stays open.
            if (MessageBox.Show("Вы уверены, что хотите закрыть программу?", "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Environment.Exit(0);
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Loading settings from registry windows.
        /// </summary>
        private void LoadSettings()
        {
            // Загрузка cbPathLogsError
            if (Convert.ToBoolean(settings.GetValue("cbPathLogsError", false)))
            {
                // Loads the three switches, each defaulting to false, and sets the matching
                // checkbox, path controls and static validation flag to the same value.
                cbPathLogsError.IsChecked = true;
                tbSettings_PathLogsError.IsEnabled = true;
                btSettings_SekectPathLogsError.IsEnabled = true;
                PathLogsError.cbLogError = true;
            }
            else
            {
                cbPathLogsError.IsChecked = false;
                tbSettings_PathLogsError.IsEnabled = false;
                btSettings_SekectPathLogsError.IsEnabled = false;
                PathLogsError.cbLogError = false;
            }

            // Загрузка cbPathLogsJob
            if (Convert.ToBoolean(settings.GetValue("cbPathLogsJob", false)))
            {
                cbPathLogsJob.IsChecked = true;
                tbSettings_PathLogsWork.IsEnabled = true;
                btSettings_SelectPathLogsWork.IsEnabled = true;
                PathLogsWork.cbLogWork = true;
            }
            else
            {
                cbPathLogsJob.IsChecked = false;
                tbSettings_PathLogsWork.IsEnabled = false;
                btSettings_SelectPathLogsWork.IsEnabled = false;
                PathLogsWork.cbLogWork = false;
            }

            // Загрузка cbRSC
            if (Convert.ToBoolean(settings.GetValue("cbRSC", false)))
            {
                tbSettings_PathRSC.IsEnabled = true;
                btSettings_SelectPathSPC.IsEnabled = true;
                cbRSC.IsChecked = true;
                PathRSC.cbRSC = true;
            }
            else
            {
                tbSettings_PathRSC.IsEnabled = false;
                btSettings_SelectPathSPC.IsEnabled = false;
                cbRSC.IsChecked = false;
                PathRSC.cbRSC = false;
            }
        }

        /// <summary>
        /// One-time setup when the window loads: title, tree icons, stored switches, validation,
        /// the settings snapshot, then the start-up action.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                
                // The title ends with the version of the running assembly.
                Title = "Электронная цифровая подпись. Версия " + Assembly.GetExecutingAssembly().GetName().Version + ".";
                // The image indexes are fixed: 0 folder, 1 file, 2 remove. The tree handlers and
                // the delete code use these numbers.
                System.Windows.Forms.ImageList il = new System.Windows.Forms.ImageList();
                string folderIcon = System.IO.Path.Combine(myOptions.PathRaltaDex, @"Ico\Folder.ico");
                string fileIcon = System.IO.Path.Combine(myOptions.PathRaltaDex, @"Ico\File.png");
                string removeIcon = System.IO.Path.Combine(myOptions.PathRaltaDex, @"Ico\Remove.png");
                // Only the folder icon is tested. If it exists but another icon is missing,
                // FromFile throws and the catch reports it.
                if (System.IO.File.Exists(folderIcon))
                {
                    il.Images.Add(Image.FromFile(folderIcon));
                    il.Images.Add(Image.FromFile(fileIcon));
                    il.Images.Add(Image.FromFile(removeIcon));
                }
                else
                {
                    // The second place to look is the current working directory. If the folder
                    // icon is missing there too, the tree has no icons.
                    string localFolderIcon = System.IO.Path.Combine(Environment.CurrentDirectory , @"Ico\Folder.ico");
                    string localFileIcon = System.IO.Path.Combine(Environment.CurrentDirectory, @"Ico\File.png");
                    string localRemoveIcon = System.IO.Path.Combine(Environment.CurrentDirectory, @"Ico\Remove.png");
                    if (System.IO.File.Exists(localFolderIcon))
                    {
                        il.Images.Add(Image.FromFile(localFolderIcon));
                        il.Images.Add(Image.FromFile(localFileIcon));
                        il.Images.Add(Image.FromFile(localRemoveIcon));
                    }
                }
                // The tree gets the list even when it is empty.
                this.trViewSelectFilesAndFolder.ImageList = il;

                LoadSettings();

                // Pushing the new-signature boxes through their bindings runs their validation at
                // start-up, so an invalid stored path is outlined at once.
                tbNewSign_PathSaveResultSign.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                tbNewSign_PathWorkCatalog.GetBindingExpression(TextBox.TextProperty).UpdateSource();

                // The first snapshot for cancel is taken after the stored values are loaded.
                MyOriginalPathSettings.SetOriginPath(tbSettings_PathCertificateCA.Text, (bool)cbRSC.IsChecked, tbSettings_PathRSC.Text, tbSettings_PathCRL.Text, tbSettings_PathLogsError.Text, tbSettings_PathLogsWork.Text, (bool)cbPathLogsError.IsChecked, (bool)cbPathLogsJob.IsChecked);
                if (autostart)
                {
                    switch (operationStartSystem)
                    {
                        case OperationStartSystem.Usual:
                            break;
                        case OperationStartSystem.ContextMenuCreatEDS:
                            // Builds the tree from the folder of the first passed file and ticks
                            // the passed files, then fills in the path for the .sign file to
                            // create.
                            this.SearchFilesAndSelect();
                            this.tbNewSign_PathSaveResultSign.Text = fileEDSContextMenu;
                            break;
                        case OperationStartSystem.ContextMenuCheckEDS:
                            // Selecting the tab runs its refresh; assigning the path then reads
                            // the .sign file into the check grids.
                            this.tabItemCheckSign.IsSelected = true;
                            this.tbCheckSign_PathCheckSign.Text = fileEDSContextMenu;
                            break;
                        case OperationStartSystem.ContextMenuOptions:
                            this.tabItemSettings.IsSelected = true;
                            break;
                        default:
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Clear FileSystemWatcher, when closing app.
        /// </summary>
        public void Dispose()
        {
            // Releases every watcher. The list itself is left as it is.
            try
            {
                if (fileSystemWatcherList == null)
                {
                    return;
                }
                foreach (FileSystemWatcher item in fileSystemWatcherList)
                {
                    item.Dispose();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
            
        }

        /// <summary>
        /// Open file.
        /// </summary>
        private void OpenFile(string fullPath)
        {
            // Opens the path with the program the shell associates with it.
            string path = fullPath;
            Process.Start(path);
        }

        /// <summary>
        /// ContextMenu.
        /// </summary>
        private void menuItemOpen_Click(object sender, EventArgs e)
        {
            try
            {
                // Opens the selected node's file or folder through the shell. Without a selection
                // the user is asked to pick one.
                System.Windows.Forms.TreeNode tr = trViewSelectFilesAndFolder.SelectedNode;
                if (tr == null)
                {
                    MessageBox.Show("Выделите файл или папку для открытия.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                string path = tr.FullPath;
                OpenFile(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// ContextMenu.
        /// </summary>
        private void menuItemRename_Click(object sender, EventArgs e)
        {
            try
            {
                // Starts in-place editing of the selected node. The file or folder is moved in
                // trViewSelectFilesAndFolder_AfterLabelEdit.
                System.Windows.Forms.TreeNode tr = trViewSelectFilesAndFolder.SelectedNode;
                if (tr == null)
                {
                    MessageBox.Show("Выделите файл или папку для переименования.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Editing is enabled only for this edit. The after-edit handler turns it off
                // again.
                trViewSelectFilesAndFolder.LabelEdit = true;
                tr.BeginEdit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }

        }
        /// <summary>
        /// ContextMenu.
        /// </summary>
        private void menuItemDelete_Click(object sender, EventArgs e)
        {
            try
            {
                // Sends the selected file or folder to the recycle bin on a background worker,
                // after the user confirms.
                System.Windows.Forms.TreeNode tr = trViewSelectFilesAndFolder.SelectedNode;
                if (tr == null)
                {
                    MessageBox.Show("Выделите файл или папку для удаления.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The node's full path is the path on disk, because the tree uses a backslash
                // separator.
                string name = tr.FullPath;
                // A new worker for each delete. The previous one is dropped from the field.
                worker = new AbortableBackgroundWorker();
                worker.DoWork += new DoWorkEventHandler(worker_DoWork);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                worker.WorkerReportsProgress = true;
                // Anything that is not an existing file is treated as a folder. If it no longer
                // exists, worker_DoWork throws and the completion handler reports the error.
                if (!System.IO.File.Exists(name))
                {
                    if (MessageBox.Show("Вы действительно хотите удалить папку " + '"' + name + '"' + " в корзину?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // For a folder, the worker is started before the icon is changed; for a
                        // file, after. Either way the icon is swapped on the UI thread.
                        worker.RunWorkerAsync(name);
                        // The original icon index is kept in Tag so completion or cancel can put
                        // it back.
                        tr.Tag = tr.ImageIndex;
                        // Index 2 is the remove icon. This call also records the node in
                        // trDeleteNode.
                        ChangeIcoTreeNode(tr, 2, 2);
                        VisibleControlsProcessDelete(Visibility.Visible);
                        // The root node is removed from the tree directly, and the catalog box is
                        // revalidated because its folder is going away.
                        if (trViewSelectFilesAndFolder.Nodes[0] != null && tr == trViewSelectFilesAndFolder.Nodes[0])
                        {
                            tr.Remove();
                            this.tbNewSign_PathWorkCatalog.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                        }
                    }
                }
                else
                {
                    if (MessageBox.Show("Вы действительно хотите удалить файл " + '"' + name + '"' + " в корзину?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // Same icon swap and progress display as for a folder, with no special
                        // case for the root.
                        tr.Tag = tr.ImageIndex;
                        ChangeIcoTreeNode(tr, 2, 2);
                        worker.RunWorkerAsync(name);
                        VisibleControlsProcessDelete(Visibility.Visible);
                    }
                }
            }
            catch (Exception ex)
            {
                VisibleControlsProcessDelete(Visibility.Hidden);
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// Changing icon in treeview.
        /// </summary>
        private void ChangeIcoTreeNode(System.Windows.Forms.TreeNode treeNode, int indexSelectImage, int indexImage)
        {
            // Changes both icon indexes and remembers the node as the one being deleted.
            treeNode.SelectedImageIndex = indexSelectImage;
            treeNode.ImageIndex = indexImage;
            trDeleteNode = treeNode;
        }

        /// <summary>
        /// Control visibility.
        /// </summary>
        private void VisibleControlsProcessDelete(Visibility vis)
        {
            // The progress bar and cancel button are shown or hidden together. The tree is
            // disabled while they are shown, so no other node can be acted on during a delete.
            this.progressBar1.Visibility = vis;
            this.btCancelDelete.Visibility = vis;
            if (vis == Visibility.Visible)
            {
                trViewSelectFilesAndFolder.Enabled = false;
                return;
            }
            trViewSelectFilesAndFolder.Enabled = true;
        }

        /// <summary>
        /// Runs when the delete worker finishes. The deleted node is not removed here; the watcher
        /// of its folder raises Deleted and fileSystemWatcher_Deleted removes it.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failure such as a missing path or a refused delete is shown, and the icon is still
            // restored below.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            if (trDeleteNode != null)
            {
                trDeleteNode.EndEdit(false);
                if (trDeleteNode.Tag != null)
                {
                    int imageIndex = 0;
                    // Tag holds a boxed int, so its text always parses. Any other Tag value would
                    // leave the remove icon in place.
                    if (int.TryParse(trDeleteNode.Tag.ToString(), out imageIndex))
                    {
                        ChangeIcoTreeNode(trDeleteNode, imageIndex, imageIndex);
                    }
                }
            }
            VisibleControlsProcessDelete(Visibility.Hidden);
        }

        /// <summary>
        /// Renames the file or folder on disk after an in-place edit, keeping it in the same parent
        /// folder.
        /// </summary>
        private void trViewSelectFilesAndFolder_AfterLabelEdit(object sender, System.Windows.Forms.NodeLabelEditEventArgs e)
        {
            System.Windows.Forms.TreeNode tr = null;
            try
            {
                trViewSelectFilesAndFolder.LabelEdit = false;
                // A null label means the edit was cancelled or the text did not change, so there
                // is nothing to move.
                if (e.Label == null)
                {
                    return;
                }
                // Uses the selected node, which the rename menu item put into edit mode.
                tr = this.trViewSelectFilesAndFolder.SelectedNode;
                string OldPath = tr.FullPath;
                // Move and rename both go through File.Move or Directory.Move into the same parent
                // folder. The root node has no parent, so renaming it raises an exception that the
                // catch reports.
                if (System.IO.File.Exists(OldPath))
                {
                    System.IO.File.Move(OldPath, System.IO.Path.Combine(tr.Parent.FullPath, e.Label));
                }
                else
                {
                    System.IO.Directory.Move(OldPath, System.IO.Path.Combine(tr.Parent.FullPath, e.Label));
                }
                tr.EndEdit(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
                if (tr != null)
                    tr.EndEdit(false);

            }

        }

        /// <summary>
        /// Returns the watcher for a folder according to EqualsDirectory, or null.
        /// DeleteRecursiveFolder uses it to silence a folder before deleting it.
        /// </summary>
        private FileSystemWatcher FoundSystemWatcher(string path)
        {
            FileSystemWatcher result = null;   
            if (fileSystemWatcherList == null)
            {
                return null;
            }
            foreach (FileSystemWatcher item in fileSystemWatcherList)
            {
                if (myCheckClass.EqualsDirectory(item.Path, path))
                {
                    result = item;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// A right click selects the node under the pointer, so the context-menu actions work on
        /// the node that was clicked.
        /// </summary>
        private void trViewSelectFilesAndFolder_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    System.Drawing.Point p = new System.Drawing.Point(e.X, e.Y);
                    System.Windows.Forms.TreeNode tr = trViewSelectFilesAndFolder.GetNodeAt(p);
                    if (tr != null)
                    {
                        trViewSelectFilesAndFolder.SelectedNode = tr;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }

        /// <summary>
        /// A double click opens files only. Folders keep the tree's own expand behaviour.
        /// </summary>
        private void trViewSelectFilesAndFolder_NodeMouseDoubleClick(object sender, System.Windows.Forms.TreeNodeMouseClickEventArgs e)
        {
            try
            {
                if (e.Clicks == 2)
                {
                    System.Windows.Forms.TreeNode tr = this.trViewSelectFilesAndFolder.SelectedNode;
                    if (tr == null)
                        return;
                    if (System.IO.File.Exists(tr.FullPath))
                    {
                        OpenFile(tr.FullPath);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Cancels a running delete and puts the tree back to normal. It is also called as a reset
        /// when the working catalog changes, with no delete running.
        /// </summary>
        private void btCancelDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // AbortableBackgroundWorker supplies Abort. Part of a folder may already be in the
                // recycle bin when it stops.
                if (worker != null)
                {
                    worker.Abort();
                }
                // The node's original icon is restored from its Tag, which holds the int saved
                // before the delete started.
                if (trDeleteNode != null)
                {
                    trDeleteNode.EndEdit(false);
                    if (trDeleteNode.Tag != null)
                    {
                        trDeleteNode.ImageIndex = (int)trDeleteNode.Tag;
                        trDeleteNode.SelectedImageIndex = (int)trDeleteNode.Tag;
                    }
                }
                // Hiding the progress controls goes through the dispatcher, so this also works
                // from the UI thread callers.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate
                   {
                       VisibleControlsProcessDelete(Visibility.Hidden);
                   }));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on a pool thread. It sends a file straight to the recycle bin and goes through a
        /// folder recursively.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            string name = e.Argument.ToString();
            if (System.IO.File.Exists(name))
            {
                // OnlyErrorDialogs shows no progress dialog, only error dialogs. SendToRecycleBin
                // keeps the item recoverable.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(name, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                return;
            }
            if (System.IO.Directory.Exists(name))
            {
                DeleteRecursiveFolder(name);
                return;
            }
            // Neither a file nor a folder: the exception becomes e.Error in
            // worker_RunWorkerCompleted.
            throw new Exception("Директории +" + '"' + name + '"' + " не существует.");
        }

        /// <summary>
        /// Empties a folder depth-first, then removes it. For A holding B\x.txt and y.txt, the
        /// order is x.txt, B, y.txt, A.
        /// </summary>
        private void DeleteRecursiveFolder(string pFolderPath)
        {
            string[] arrSubDir = System.IO.Directory.GetDirectories(pFolderPath);
            string subDirItem;
            for (int i = 0; i < arrSubDir.Length; i++)
            {
                subDirItem = arrSubDir[i];
                DeleteRecursiveFolder(subDirItem);
            }

            string[] arrFiles = System.IO.Directory.GetFiles(pFolderPath);
            string filesItem;
            for (int i = 0; i < arrFiles.Length; i++)
            {
                filesItem = arrFiles[i];
                // Normal attributes clear flags such as read-only before the delete.
                System.IO.File.SetAttributes(filesItem, System.IO.FileAttributes.Normal);
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(filesItem, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }

            // The folder's own watcher is silenced before the folder goes, so it raises no events
            // about it.
            FileSystemWatcher fs = FoundSystemWatcher(pFolderPath);
            if (fs != null)
            {
                fs.EnableRaisingEvents = false;
            }

            // By now the folder is empty, and it goes to the recycle bin like the files inside it.
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(pFolderPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);

            
        }
    }
}
