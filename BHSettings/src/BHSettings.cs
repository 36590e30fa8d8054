/*
 * Reads and writes shared settings in the registry, each under a name below one registry key
 * chosen at construction. The two log initializers read a file path and an enable flag from those
 * settings. If the flag is on and the directory exists, they create the file when needed, attach a
 * text-file source to a new logger and return it; otherwise they return null. Both store their
 * result in the same logger field, so each call replaces the last one's. CheckNKI is separate: it
 * lists removable drives whose storage check passes, each labelled with its certificate's
 * description.
 */
using Melnotro.Components;
using Melnotro.Cryptography;
using ParserCertificate;
using System;
using System.Collections.Generic;
using System.IO;

namespace BHSettings
{
    /// <summary>
    /// Тип хранилища
    /// </summary>
    public enum StorageType
    {
        /// <summary>
        /// Реестр
        /// </summary>
        STORAGE_REGISTRY,
    }
    /// <summary>
    /// Класс общих настроек
    /// </summary>
    public class BHSettings
    {
        //Тип используемого хранилища общих настроек
        private StorageType storageType;
        /// <summary>
        /// Passed to Registry.GetValue and Registry.SetValue as the full key name, so it must begin
        /// with a root key name such as HKEY_CURRENT_USER.
        /// </summary>
        private string registryPath;
        /// <summary>
        /// Shared by both log initializers and overwritten on every call to either one.
        /// </summary>
        private BHLogging logger;

        /// <summary>
        /// Параметры хранилища
        /// </summary>
        /// <param name="sType">Тип</param>
        /// <param name="registryPath">Имя ветки в реестре</param>
        public BHSettings(StorageType sType, string registryPath)
        {
            this.registryPath = registryPath;
            storageType = sType;
        }

        /// <summary>
        /// Получение значений общих настроек
        /// </summary>
        /// <param name="name">Имя</param>
        /// <param name="defValue">Значение по умолчанию</param>
        /// <returns>Объкт сохраненный в настройках</returns>
        public object GetValue(string name, object defValue)
        {
            try
            {
                switch (storageType)
                {
                    case StorageType.STORAGE_REGISTRY:
                        // Returns defValue when the key or the value is missing, so
                        // GetValue("cbPathLogsError", false) on a fresh machine yields false.
                        return RegistryWorker.GetRegistryValue(name, registryPath, defValue);
                    // Only reachable if storageType holds an integer cast to the enum, since
                    // STORAGE_REGISTRY is its only member.
                    default: throw new Exception("Задан неизвестный тип хранилища");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Установка значений общих настроек
        /// </summary>
        /// <param name="name">Имя</param>
        /// <param name="value">Значние</param>
        public void SetValue(string name, object value)
        {
            try
            {
                // Writes to the registry whatever storageType is; Registry.SetValue creates the
                // key if it does not exist yet.
                RegistryWorker.SetRegistryValue(name, value, registryPath);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Инициализация журнала подключений
        /// </summary>
        public BHLogging InitializationLogsError()
        {
            try
            {
                logger = new BHLogging();
                {
                    // When the setting is absent, the "" default converts to "", so the logger
                    // ends up null.
                    string fullPath = Convert.ToString(GetValue("tbSettings_PathLogsError", ""));

                    // The flag and a non-empty path are both required. A DWORD flag of 1 converts
                    // to true, while a string flag such as "1" makes Convert.ToBoolean throw,
                    // which the catch turns into a null logger.
                    if(Convert.ToBoolean(GetValue("cbPathLogsError", false)) && !String.IsNullOrEmpty(fullPath))
                    {
                        // A relative path is resolved against the process's current directory.
                        fullPath = Path.GetFullPath(fullPath);
                        // For "C:\logs\err.txt" this gives "C:\logs\", and only that folder's
                        // existence is checked; no directory is ever created.
                        string directoryPath = Path.GetDirectoryName(fullPath) + "\\";
                        if(Directory.Exists(directoryPath))
                        {
                            // A path ending in a separator, such as "C:\logs\", has an empty file
                            // name and is rejected.
                            if(!String.IsNullOrEmpty(Path.GetFileName(fullPath)))
                            {
                                if(!File.Exists(fullPath))
                                {
                                    // Disposing releases the handle that File.Create opened, so
                                    // the file is not left locked for the text-file source.
                                    File.Create(fullPath).Dispose();
                                }
                                logger.LogSources.Add(new TextFileLogging(fullPath, ""));
                            }
                            else
                            {
                                logger = null;
                            }                            
                        }
                        else
                        {
                            logger = null;
                        }
                    }
                    else
                    {
                        logger = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as invalid path characters or denied access, yields null
                // instead of throwing, so callers must check for null.
                logger = null;
            }

            return logger;
        }
        /// <summary>
        /// Инициализация журнала общего назначения
        /// </summary>
        public BHLogging InitialisationLogsJob()
        {
            try
            {
                logger = new BHLogging();
                {
                    // Same steps as InitializationLogsError, but driven by the
                    // tbSettings_PathLogsWork path and the cbPathLogsJob flag.
                    string path = Convert.ToString(GetValue("tbSettings_PathLogsWork", ""));

                    if (Convert.ToBoolean(GetValue("cbPathLogsJob", false)) && !String.IsNullOrEmpty(path))
                    {
                        string fullPath = Path.GetFullPath(path);
                        string directoryPath = Path.GetDirectoryName(fullPath) + "\\";
                        if (Directory.Exists(directoryPath))
                        {
                            if(!String.IsNullOrEmpty(Path.GetFileName(fullPath)))
                            {
                                if(!File.Exists(fullPath))
                                {
                                    File.Create(fullPath).Dispose();
                                }
                                logger.LogSources.Add(new TextFileLogging(fullPath, ""));
                            }
                            else
                            {
                                logger = null;
                            }
                        }
                        else
                        {
                            logger = null;
                        }
                    }
                    else
                    {
                        logger = null;
                    }                    
                }
            }
            catch (Exception ex)
            {
                logger = null;
            }

            return logger;
        }
        /// <summary>
        /// Проверка носителей сертификатов
        /// </summary>
        /// <returns> Коллекция</returns>
        public List<string> CheckNKI()
        {
            List<string> paths = new List<string>();
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo drive in drives)
            {
                // Fixed, network and optical drives are never inspected.
                if (drive.DriveType == DriveType.Removable)
                {
                    IPersonalStorage storage = new USBStorage(drive.Name);
                    string errorString = null;
                    // The error text is discarded, and drives that fail the check are silently
                    // skipped.
                    if (storage.CheckStorage(out errorString))
                    {
                        // Not guarded: if the certificate data cannot be parsed, the exception
                        // leaves CheckNKI and no list is returned.
                        System.Security.Cryptography.X509Certificates.X509Certificate2 cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(storage.GetCertificate());
                        // Each entry looks like "E:\ (description)", where the description is
                        // whatever BuildCertificateInfo returns.
                        paths.Add(drive.Name + " (" + ParserCertificate.ParserCertificate.BuildCertificateInfo(cert) + ")");
                    }
                }
            }
            // Returns an empty list when no removable drive passes the check.
            return paths;
        }


    }
}
