using Microsoft.Win32;
using System;

namespace BHSettings
{
    /// <summary>
    /// Возможные типы на которые можно сохранять значения в реестр
    /// </summary>
    public enum REGISTRY_VALUE_TYPES
    {
        /// <summary>
        /// Строка
        /// </summary>
        STRING,
        /// <summary>
        /// Бинарнные данные
        /// </summary>
        BINARY,
        /// <summary>
        /// Слово
        /// </summary>
        DWORD,
        /// <summary>
        /// Массив строк
        /// </summary>
        MULTISTRNG
    };
    /// <summary>
    /// Класс для работы с реестром
    /// </summary>
    public static class RegistryWorker
    {
        /// <summary>
        /// Считывает значение из реестра, если его не существует, тогда возвращает значение по уполчанию
        /// </summary>
        /// <param name="paramName">Имя параметра</param>
        /// <param name="path">Имя ветки</param>
        /// <param name="defaultValue">Значение по умолчанию </param>
        /// <returns>Значение из реестра </returns>
        public static object GetRegistryValue(string paramName, string path, object defaultValue)
        {
            // path must be a full key name beginning with a root key such as HKEY_CURRENT_USER.
            // Registry.GetValue returns defaultValue when the value name is absent but null when
            // the key itself is absent, so the null check below covers the missing-key case.
            try
            {
                object regValue = Registry.GetValue(path, paramName, defaultValue);
                return (regValue == null) ? defaultValue : regValue;
            }
            catch (Exception ex)
            {
                // Any failure reaches the caller as a plain Exception that carries only the
                // original message.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Метод записи данных в реестре
        /// </summary>
        /// <param name="name">Имя</param>
        /// <param name="value">Значение</param>
        /// <param name="path">Имя ветви</param>
        public static void SetRegistryValue(string name, object value, string path)
        {
            try
            {
                // Registry.SetValue creates the key if it does not exist and picks the registry
                // value kind from the runtime type of value.
                Registry.SetValue(path, name, value);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
    }
}
