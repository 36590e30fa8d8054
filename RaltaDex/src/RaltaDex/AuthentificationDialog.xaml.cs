/*
 * Collects a certificate owner and a container password, checks both, and on success hides itself
 * and opens the signing window modally. The owner list comes from settings.CheckNKI() when the
 * window loads and again each time the drop-down opens. The first three characters of the chosen
 * entry become myOptions.PathNKI. An accepted password is copied into myOptions.NewSign_Password.
 * CreationEDSForm then receives the same settings, options and log objects.
 */
using System;
using BHSettings;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Melnotro.Cryptography;

namespace RaltaDex
{
    /// <summary>
    /// Логика взаимодействия для AuthentificationDialog.xaml
    /// </summary>
    public partial class AuthentificationDialog : Window, IDisposable
    {
        #region Поля
        MyOptions myOptions;
        MyCheckClass myCheckClass;
        BHSettings.BHSettings settings;
        MyLogs myLogs;
        #endregion
        /// <summary>
        /// Receives the message from CheckStorage when the storage check fails; that text is shown
        /// to the user unchanged.
        /// </summary>
        string state;
        #region Конструкторы
        public AuthentificationDialog(BHSettings.BHSettings settings, MyOptions myOptions, MyLogs myLogs)
        {
            try
            {
                this.settings = settings;
                this.myOptions = myOptions;
                this.myLogs = myLogs;
                InitializeComponent();

                // Built from the same options instance that bOk_Click later fills with the path
                // prefix and password.
                myCheckClass = new MyCheckClass(myOptions);
                myLogs = new MyLogs(settings);
            }
            catch (Exception ex)
            {

                // Setup failures are only shown in a message box; they are neither logged nor
                // rethrown.
                MessageBox.Show(ex.Message);
            }
        }
        #endregion
        #region Обработка событий

        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Entries shorter than three characters are rejected because the next step takes a
                // three-character prefix; for example "AB" stops here instead of making Substring
                // throw.
                if (string.IsNullOrEmpty(cbUserNameCert.Text) || cbUserNameCert.Text.Length < 3)
                {
                    MessageBox.Show("Необходимо выбрать из списка владельца сертификата.", "Внимание", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                // Only the prefix of the entry is kept, so for an entry starting "ABC" PathNKI
                // becomes "ABC".
                string nki = cbUserNameCert.Text.Substring(0, 3);
                myOptions.PathNKI = nki;//полный путь к директории нки
                // No pause event is passed here, unlike in CreationEDSForm, because this instance
                // is used only to check the storage and the password.
                IPersonalStorage usbStorage = new USBStorage(nki, pbPasswordCrypt.Password, null);

                //определяем, серийный номер нки откуда был открыт сертификат и совпадает ли он с серийным номером нки в его параметрах
                if (!usbStorage.CheckStorage(out state))
                {
                    MessageBox.Show(state, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The wait cursor covers the password check and is reset to the arrow just before
                // the signing window appears.
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                if (usbStorage.CheckContainerPassword())
                {
                    // The password is stored only after it has been accepted, because
                    // CreationEDSForm reads it when it opens the storage for signing.
                    myOptions.NewSign_Password = pbPasswordCrypt.Password;

                    //проверка(серт-актуальность сброса,ньюсерт-пароль от хранилища)

                    using (CreationEDSForm creationEDSForm = new CreationEDSForm(settings, myOptions, myLogs))
                    {
                        creationEDSForm.Owner = this;
                        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Arrow;
                        // The dialog is hidden rather than closed so that it remains the owner;
                        // ShowDialog then blocks until the signing window closes.
                        this.Hide();
                        // The signing form's constructor sets this flag when its checks fail or
                        // the user declines re-signing, so showing is skipped and the form is
                        // disposed at once.
                        if (!creationEDSForm.ExitBeforeLoadForm)
                            creationEDSForm.ShowDialog();
                    }
                }
                else
                {
                    // Thrown so that the general handler below clears the password box and
                    // refocuses it for another attempt.
                    throw new Exception("Неверный пароль для криптоконтейнера.");
                }
            }
            catch (ThreadAbortException ex)
            {
                // Only this branch writes to the error log; the general branch resets the password
                // input instead.
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                pbPasswordCrypt.Clear();
                pbPasswordCrypt.Focus();
                
            }
        }
        /// <summary>
        /// Обработчик выпадающего списка имен сертификатов
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbUserNameCert_DropDownOpened_1(object sender, EventArgs e)
        {
            try
            {
                // The list is reloaded on every opening, so it reflects the current result of
                // CheckNKI.
                cbUserNameCert.ItemsSource = settings.CheckNKI();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
        }
        /// <summary>
        /// Обработчик события готовности формы
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                pbPasswordCrypt.Focus();
                // Filling the list on load and selecting the first entry lets the user confirm
                // without opening the drop-down.
                cbUserNameCert.ItemsSource = settings.CheckNKI();
                cbUserNameCert.SelectedIndex = 0;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "Внимание", MessageBoxButton.OK, MessageBoxImage.Error);
                myLogs.WriteMessageInLogError(ex.Message);
            }
            
        }

        public void Dispose()
        {
            //стереть пароль от закрытого ключа из памяти
            pbPasswordCrypt.Clear();
        }
        #endregion
    }
}
