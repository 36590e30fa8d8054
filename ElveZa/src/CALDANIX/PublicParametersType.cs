namespace CALDANIX
{
    /// <summary>
    /// Every member has an explicit code, so reordering members changes no value. No member is 0,
    /// so a default value has no name, and neither do the skipped codes noted below.
    /// </summary>
    public enum PublicParametersType
    {
        /// <summary>
        /// Codes run in groups: HASH 0x04-0x06, EDS 0x07-0x14, PKEY 0x15-0x21, GOST from 0x22.
        /// </summary>
        PTYPE_HASH = 0x04, /* PK_RAW */
        PTYPE_HASH_L = 0x05, /* Длина выхода функции хеширования */
        PTYPE_HASH_H = 0x06, /* Хеш-код значения ST_HASH */
        PTYPE_EDS = 0x07, /* PK_RAW */
        PTYPE_EDS_P = 0x08, /* Модуль p */
        PTYPE_EDS_Q = 0x09, /* Модуль q */
        PTYPE_EDS_A = 0x0A, /* Параметр a */
        PTYPE_EDS_D = 0x0B, /* Параметр d */
        /* 0x0C */
        PTYPE_EDS_Y = 0x0D, /* Открытый ключ */
        PTYPE_EDS_X_ID = 0x0E, /* Идентификатор секретного ключа */
        PTYPE_EDS_Y_ID = 0x0F, /* Идентификатор открытого ключа */
        PTYPE_EDS_H = 0x10, /* Домашний узел */
        PTYPE_EDS_DT = 0x11, /* DateTimeStruct */
        PTYPE_EDS_RS = 0x12, /* ST_EDS_RS */
        PTYPE_EDS_Z = 0x13, /* Имя создателя ЭЦП */
        PTYPE_EDS_LEVEL = 0x14, /* Уровень доверия к ключам ЭЦП */
        PTYPE_PKEY_P = 0x15, /* Модуль p */
        PTYPE_PKEY_G = 0x16, /* Модуль g */
        PTYPE_PKEY_LT = 0x17, /* Срок эксплуатации */
        /* 0x18 */
        PTYPE_PKEY_Y = 0x19, /* Открытый ключ */
        PTYPE_PKEY_X_ID = 0x1A, /* Идентификатор секретного ключа */
        PTYPE_PKEY_Y_ID = 0x1B, /* Идентификатор открытого ключа */
        /* 0x1C */
        PTYPE_PKEY_V = 0x1D, /* Секретный элемент контроля прилива */
        /* 0x1E */
        PTYPE_PKEY_Z = 0x1F, /* Имя */
        PTYPE_PKEY_LEVEL = 0x20, /* Уровень доверия к ключам ОК */
        PTYPE_PKEY_N = 0x21, /* Порядок числа g */
        PTYPE_GOST_KEY = 0x22, /* Открытый ключ или ключевая информация */
        PTYPE_GOST_IV = 0x23, /* Синхропосылка */
        /* 0x24 - 0x25 */
        PTYPE_GOST_IMITO = 0x26, /* Имитовставка */
        /* 0x27 */
        PTYPE_GOST_MASTER_KEY_ID = 0x28, /* Идентификатор мастер-ключа */
    }
}
