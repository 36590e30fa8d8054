/*
 * Wraps a key-media drive whose root holds Container.ccn, Certificate.der, CertificateCA.der and a
 * Schemas folder, resolving each path from the drive root on every access so a detached drive
 * shows up as an exception at that moment. Read hashes the container file, imports it into a
 * caller-supplied CMF context and keeps the hash; Write, which needs that hash, re-hashes the
 * file, refuses to export if it changed, then exports and hashes again. Hashing runs through
 * SOLVIZAHash under the shared ManualResetEvent, and CMF library exceptions are rethrown as plain
 * Exception carrying the result code.
 */
using System;
using CALDANIX;
using System.Threading;

namespace Melnotro.Cryptography
{
    /// <summary>
    /// Класс операций с НКИ.
    /// </summary>
    public class USBStorage : IPersonalStorage
    {
        #region [поля класса]

        /// <summary>
        /// Метка диска.
        /// </summary>
        private string driveLetter;
        /// <summary>
        /// Контекст библиотеки BHMCMF.
        /// </summary>
        private IntPtr cmfContext;
        /// <summary>
        /// Пароль для криптоконтейнера.
        /// </summary>
        private string containerPassword;
        /// <summary>
        /// Хэш-значение файла криптоконтейнера.
        /// </summary>
        private string containerHash;
        /// <summary>
        /// Событие управляющие потоками хэширования и криптоконтейнера.
        /// </summary>
        private ManualResetEvent ev;
        #endregion

        #region [конструктор + свойства]
        /// <summary>
        /// Конструктор класса.
        /// </summary>
        /// <param name="driveLetter">Метка диска.</param>
        /// <param name="containerPassword">Пароль для криптоконтейнера.</param>
        /// <param name="ev">Событие управляющие потоками хэширования и криптоконтейнера.</param>
        public USBStorage(string driveLetter, string containerPassword, ManualResetEvent ev)
        {
            // Same checks as CheckParameters, run early so a bad drive or a password shorter than
            // 8 characters fails at construction; ev may be null, in which case StreamConverter
            // never waits between blocks.
            if (string.IsNullOrEmpty(driveLetter))
            {
                throw new Exception("Не указан путь к НКИ.");
            }
            if (string.IsNullOrEmpty(containerPassword))
            {
                throw new Exception("Не задан пароль для криптоконтейнера.");
            }
            if (containerPassword.Length < 8)
            {
                throw new Exception("Пароль для криптоконтейнера должен быть не менее 8 символов.");
            }
            this.driveLetter = driveLetter;
            this.containerPassword = containerPassword;
            this.ev = ev;
        }

        /// <summary>
        /// Конструктор класса.
        /// </summary>
        /// <param name="driveLetter">Метка диска.</param>
        public USBStorage(string driveLetter)
        {
            // The password stays null here, so CheckParameters, and with it Read and Write,
            // throws; certificate access, SchemasPath and CheckStorage still work.
            this.driveLetter = driveLetter;
        }

        /// <summary>
        /// Путь к файлу с криптоконтейнером.
        /// </summary>
        private string ContainerPath
        {
            get
            {
                // IsReady is false when nothing is mounted under this letter, which turns a
                // removed drive into an exception instead of a file-not-found later.
                System.IO.DriveInfo di = new System.IO.DriveInfo(this.driveLetter);
                if (!di.IsReady)
                {
                    throw new Exception("НКИ не подключен.");
                }

                string containerFile = System.IO.Path.Combine(di.RootDirectory.FullName, "Container.ccn");
                if (!System.IO.File.Exists(containerFile))
                {
                    throw new Exception("Криптоконтейнер не найден.");
                }
                return containerFile;
            }
        }


        /// <summary>
        /// Проверка параметров.
        /// </summary>
        public void CheckParameters()
        {
            if (string.IsNullOrEmpty(driveLetter))
            {
                throw new Exception("Не указан путь к НКИ.");
            }
            if (string.IsNullOrEmpty(containerPassword))
            {
                throw new Exception("Не задан пароль для криптоконтейнера.");
            }
            if (containerPassword.Length < 8)
            {
                throw new Exception("Пароль для криптоконтейнера должен быть не менее 8 символов.");
            }
        }
        #endregion

        #region [основные методы]

        /// <summary>
        /// Чтение криптоконтейнера.
        /// </summary>
        /// <param name="cmfContext">Контекст библиотеки BHMCMF</param>
        /// <param name="stopStream">Возможность досрочного прервать поток хэширования.</param>
        public void Read(IntPtr cmfContext, ref bool stopStream)
        {
            // Configuration is validated before any file access or library call.
            CheckParameters();
            if (cmfContext == IntPtr.Zero)
            {
                throw new Exception("Импорт криптоконтейнера: указан неверный контекст библиотеки CMF.");
            }

            // The hash is taken before the import and kept even if the import then fails; if
            // stopStream is set during hashing, the loop ends early and the value covers only the
            // blocks read so far.
            containerHash = ContainerFileHash(ref stopStream);

            try
            {
                CMF30_RESULT result = CMF30NET.CMF30.CMFContainerImportFromFile(cmfContext, ContainerPath, containerPassword);
                // A structure error is reported as a wrong password, the same mapping
                // CheckContainerPassword uses; any other non-OK result is shown by its enum name.
                if (result == CMF30_RESULT.CMF_CONT_STRUCTURE_ERROR)
                {
                    throw new Exception("Неверный пароль криптоконтейнера.");
                }
                if (result != CMF30_RESULT.CMF_OK)
                {
                    throw new Exception(string.Format("Ошибка импорта криптоконтейнера ({0}).", result.ToString()));
                }
                // The context is remembered only after CMF_OK.
                this.cmfContext = cmfContext;
            }
            catch (CALDANIX.BHMCMFException ex)
            {
                // Only the result code survives; the library exception is not attached as the
                // inner exception.
                throw new Exception(string.Format("Ошибка библиотеки BHMCMF ({0}).", ex.BHMCMFResult));
            }
        }

        /// <summary>
        /// Записать криптоконтейнер.
        /// </summary>
        /// <param name="cmfContext">Контекст библиотеки BHMCMF.</param>
        /// <param name="stopStream">Возможность досрочного прервать поток хэширования.</param>
        public void Write(IntPtr cmfContext, ref bool stopStream)
        {
            CheckParameters();

            // containerHash is null until Read has hashed the file, so calling Write before Read
            // fails here.
            if (string.IsNullOrEmpty(containerHash))
            {
                throw new Exception("Ошибка, контейнер не был загружен.");
            }

            if (cmfContext == IntPtr.Zero)
            {
                throw new Exception("Экспорт криптоконтейнера: Контекст библиотеки CMF был уничтожен.");
            }

            //проверка целостности контейнера через хэширование файла
            string fileHash = ContainerFileHash(ref stopStream);
            // Both values are uppercase hex from HashString, so identical file contents give
            // identical strings; a mismatch means the container on the drive differs from the one
            // last read or written, such as another drive mounted under the same letter.
            if (!SOLVIZAHash.Check(containerHash, fileHash))
            {
                throw new Exception("Неверный носитель ключевой информации.");
            }
            containerHash = fileHash;

            try
            {
                if (cmfContext == IntPtr.Zero)
                {
                    return;
                }
                // ContainerPath is resolved again, so the export throws if the drive was removed
                // or the file deleted since hashing.
                CMF30_RESULT result = CMF30NET.CMF30.CMFContainerExportToFile(cmfContext, ContainerPath);
                if (result != CMF30_RESULT.CMF_OK)
                {
                    throw new Exception(string.Format("Ошибка экспорта криптоконтейнера ({0}).", result.ToString()));
                }
                // хэш записанного контейнера для следующей проверки целостности
                containerHash = ContainerFileHash(ref stopStream);
            }
            catch (CALDANIX.BHMCMFException ex)
            {
                throw new Exception(string.Format("Ошибка библиотеки BHMCMF ({0}).", ex.BHMCMFResult));
            }
        }

        /// <summary>
        /// Хэш-значение файла криптоконтейнера.
        /// </summary>
        /// <param name="stopStream">Возможность досрочного прервать поток хэширования.</param>
        private string ContainerFileHash(ref bool stopStream)
        {
            // The using block disposes the hasher; after Done, Dispose makes no further native
            // call, but if Add throws, Dispose finalizes the native state into a scratch buffer.
            using (SOLVIZAHash hash = new SOLVIZAHash(this.ev))
            {
                // Uses the default 32-byte block: a 1024-byte file is fed as 32 full blocks with a
                // wait on ev after each, and the 33rd read returns 0 bytes and ends the loop.
                hash.Add(ContainerPath, ref stopStream);
                hash.Done();
                // ToString returns the 32-byte digest as 64 uppercase hex characters.
                return hash.ToString();
            }
        }

        /// <summary>
        /// Получить файл сертификата открытого ключа.
        /// </summary>
        /// <returns>Файл сертификата открытого ключа.</returns>
        public byte[] GetCertificate()
        {
            // Reads the whole certificate into memory; the drive is checked first so an absent
            // drive and an absent file give different messages.
            System.IO.DriveInfo di = new System.IO.DriveInfo(this.driveLetter);
            if (!di.IsReady)
            {
                throw new Exception("НКИ не подключен.");
            }

            string certFile = System.IO.Path.Combine(di.RootDirectory.FullName, "Certificate.der");
            if (!System.IO.File.Exists(certFile))
            {
                throw new Exception("Файл с сертификатом не найден.");
            }
            return System.IO.File.ReadAllBytes(certFile);
        }
        /// <summary>
        /// Получить файл сертификата открытого ключа УЦ.
        /// </summary>
        /// <returns>Файл сертификата открытого ключа.</returns>
        public byte[] GetCertificateCA()
        {
            // Same pattern as GetCertificate, for the CA certificate file.
            System.IO.DriveInfo di = new System.IO.DriveInfo(this.driveLetter);
            if (!di.IsReady)
            {
                throw new Exception("НКИ не подключен.");
            }

            string certFile = System.IO.Path.Combine(di.RootDirectory.FullName, "CertificateCA.der");
            if (!System.IO.File.Exists(certFile))
            {
                throw new Exception("Файл с сертификатом УЦ не найден.");
            }
            return System.IO.File.ReadAllBytes(certFile);
        }

        /// <summary>
        /// Полный путь к папке со схемами разбора сертификата.
        /// </summary>
        public string SchemasPath
        {
            get
            {
                // Checks that the folder exists but not what it contains.
                System.IO.DriveInfo di = new System.IO.DriveInfo(this.driveLetter);
                if (!di.IsReady)
                {
                    throw new Exception("НКИ не подключен.");
                }

                string schemasPath = System.IO.Path.Combine(di.RootDirectory.FullName, "Schemas");
                if (!System.IO.Directory.Exists(schemasPath))
                {
                    throw new Exception("Директория со схемами разбора сертификатов не найдена.");
                }
                return schemasPath;
            }
        }

        /// <summary>
        /// Проверка состояния работоспособности носителя.
        /// </summary>
        /// <param name="state">Состояние работоспособности.</param>
        /// <returns>true - носитель работоспособен; false - носитель неработоспособен.</returns>
        public bool CheckStorage(out string state)
        {
            // Reports through the out message and false instead of throwing; the checks run in
            // order drive, container, certificate and the first failure wins, while the CA
            // certificate and Schemas folder are not checked.
            System.IO.DriveInfo di = new System.IO.DriveInfo(this.driveLetter);
            if (!di.IsReady)
            {
                state = "НКИ не подключен.";
                return false;
            }
            
            string containerFile = System.IO.Path.Combine(di.RootDirectory.FullName,"Container.ccn");
            if (!System.IO.File.Exists(containerFile))
            {
                state = "На НКИ не найден файл с криптоконтейнером.";
                return false;
            }

            string certFile = System.IO.Path.Combine(di.RootDirectory.FullName,"Certificate.der");
            if (!System.IO.File.Exists(certFile))
            {
                state = "На НКИ не найден файл с сертификатом открытого ключа.";
                return false;
            }
            state = "НКИ работоспособен.";
            return true;
        }

        /// <summary>
        /// Проверка пароля криптоконтейнера.
        /// </summary>
        /// <returns>Верный пароль?</returns>
        public bool CheckContainerPassword()
        {
            try
            {
                // The import goes into its own CMF30 instance, disposed by the using block, not
                // into a context supplied by the caller.
                using (CMF30NET.CMF30 cmf = new CMF30NET.CMF30())
                {
                    cmf.ContainerImportFromFile(ContainerPath, containerPassword);
                    return true;
                }
            }
            catch (CALDANIX.BHMCMFException ex)
            {
                // Only a structure error counts as a wrong password; other library codes are
                // rethrown, and exceptions of other types, such as those from ContainerPath, pass
                // through unchanged.
                if (ex.BHMCMFResult == CMF30_RESULT.CMF_CONT_STRUCTURE_ERROR)
                {
                    return false;
                }
                throw new Exception(string.Format("Ошибка библиотеки BHMCMF ({0}).", ex.BHMCMFResult));
            }
        }

        /// <summary>
        /// Освобождение: пароль криптоконтейнера забывается.
        /// </summary>
        public void Dispose()
        {
            // Clearing the password makes CheckParameters throw, so Read and Write fail
            // afterwards; cmfContext and containerHash are left as they are.
            this.containerPassword = null;
        }
        #endregion
    }
}
