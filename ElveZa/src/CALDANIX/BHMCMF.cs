using System;
using System.Text;
using System.IO;
using CMF30NET;

namespace CALDANIX
{
	/// <summary>
	/// Коды результата выполнения функций библиотеки BHMCMF.
	/// </summary>
	public enum CMF30_RESULT
	{
		/// <summary>
		/// Успешное завершение
		/// </summary>
		CMF_OK = 0,

		/// <summary>
		/// Общая ошибка
		/// </summary>
		CMF_ERROR = 1,

		/// <summary>
		/// Передан пустой параметр
		/// </summary>
		CMF_NULL_PARAMETER = 2,

		/// <summary>
		/// Некорректное значение параметра
		/// </summary>
		CMF_PARAMETER_INCORRECT = 3,

		/// <summary>
		/// Не была вызвана функция инициализации
		/// </summary>
		CMF_NOT_INITIALIZE = 4,

		/// <summary>
		/// Некорректный код типа параметров
		/// </summary>
		CMF_PTYPE_INCORRECT = 5,

		/// <summary>
		/// Не найдены общие параметры нет личных параметров абонента
		/// </summary>
		CMF_PARAMS_NOT_FOUND = 6,

		/// <summary>
		/// Вызванный режим работы получения атрибутов не поддерживается
		/// </summary>
		CMF_OPERATION_NOT_PERMISSION = 7,

		/// <summary>
		/// Неверная работа с закрытой частью параметров
		/// </summary>
		CMF_PARAMETER_PRIVATE = 8,

		/// <summary>
		/// Неверная работа с открытой частью параметров
		/// </summary>
		CMF_PARAMETER_PUBLIC = 9,

		/// <summary>
		/// Некорректная длина кода доступа
		/// </summary>
		CMF_INCORRECT_PASS_LENGTH = 10,

		/// <summary>
		/// Ошибка при работе с сертификатами открытого ключа
		/// </summary>
		CMF_CANNON_INITIALIZE_MFC = 11,

		/// <summary>
		/// Параметры не сгенерированы (попытка использования параметров с закрытой/открытой частью, которые еще не генерировались)
		/// </summary>
		CMF_PARAMS_NOT_GENERATE = 12,

		/// <summary>
		/// Алгоритм не прошел тестирование
		/// </summary>
		CMF_ALGORITM_TEST_ERROR = 13,

		/// <summary>
		/// Ошибка использования/хранения общих параметров
		/// </summary>
		CMF_USER_PARAMS_NOT_INITIALIZE = 14,

		/// <summary>
		/// Общие параметры не прошли тестирования
		/// </summary>
		CMF_USER_INCORRECT_PARAMS = 15,

		/// <summary>
		/// Произошло изменение внутреннего состояния контейнера
		/// </summary>
		CMF_CONTAINER_CHANGE = 16,

		/// <summary>
		/// Невозможно выделить память под контейнер
		/// </summary>
		CMF_MEMORY_ERROR = 17,

		/// <summary>
		/// Ошибка, вызванная библиотекой SOLVIZACertAPI
		/// </summary>
		CMF_CERTAPI_MEMORY_ERROR = 18,

		/// <summary>
		/// Проверяемый сертификат не содержит информационного блока
		/// </summary>
		CMF_INVALID_CONTENT_INFO = 19,

		/// <summary>
		/// Проверяемый сертификат не удалось разобрать в DER - формате
		/// </summary>
		CMF_INVALID_DATA_IN_DER = 20,

		/// <summary>
		/// Невозможно открыть файл
		/// </summary>
		CMF_FILE_OPEN_ERROR = 21,

		/// <summary>
		/// Ошибка чтения файла
		/// </summary>
		CMF_FILE_READ_ERROR = 22,

		/// <summary>
		/// Ошибка записи файла
		/// </summary>
		CMF_FILE_WRITE_ERROR = 23,

		/// <summary>
		/// Ошибка выделения памяти под контейнер при импорте
		/// </summary>
		CMF_CONT_MEMORY_ERROR = 24,

		/// <summary>
		/// Ошибка при создании контейнера при импорте
		/// </summary>
		CMF_CONT_CREATE_ERROR = 25,

		/// <summary>
		/// Ошибка при импорте контейнера
		/// </summary>
		CMF_CONT_IMPORT_ERROR = 26,

		/// <summary>
		/// Ошибка при загрузке контейнера
		/// </summary>
		CMF_CONT_LOAD_FAIL = 27,

		/// <summary>
		/// Ошибка при сохранении контейнера
		/// </summary>
		CMF_CONT_SAVE_FAIL = 28,

		/// <summary>
		/// Неверный пароль к контейнеру
		/// </summary>
		CMF_CONT_PASS_INCORRECT = 29,

		/// <summary>
		/// С контейнером должен быть связан пароль
		/// </summary>
		CMF_CONT_NOT_HAVE_PASSWORD = 30,

		/// <summary>
		/// Ошибка контрольной суммы контейнера
		/// </summary>
		CMF_CONT_CRC_ERROR = 31,

		/// <summary>
		/// Не сущесвует первичный (по идентификатору) контейнер
		/// </summary>
		CMF_CONT_ID_INCORRECT = 32,

		/// <summary>
		/// Структура контейнера не соответствует
		/// </summary>
		CMF_CONT_STRUCTURE_ERROR = 33,

		/// <summary>
		/// Не сущесвует первичный (по индексу) контейнер
		/// </summary>
		CMF_CONT_NOT_EXIST = 34,

		/// <summary>
		/// Контейнер не может содержать контейнер
		/// </summary>
		CMF_CONT_PAY_TYPE_ERROR = 35,

		/// <summary>
		/// В первичном контейнере нет вторичного контейнера
		/// </summary>
		CMF_CONT_PAY_NOT_EXIST = 36,

		/// <summary>
		/// Ошибка вычисления первого случайного числа в контейнере
		/// </summary>
		CMF_CONT_GET_C0_ERROR = 37,

		/// <summary>
		/// Не найдены параметры для создания случайного числа
		/// </summary>
		CMF_RAND_PARAMS_NOT_FOUND = 38,

		/// <summary>
		/// Некорректно задное начальное число
		/// </summary>
		CMF_RAND_K_INCORRECT = 39,

		/// <summary>
		/// Некорректно первое число в последовательности
		/// </summary>
		CMF_RAND_C0_INCORRECT = 40,

		/// <summary>
		/// Некорректные размер хэш-значения
		/// </summary>
		CMF_HASH_SIZE_INCORRECT = 41,

		/// <summary>
		/// Работа с объектом хэширования не была проинициализирована
		/// </summary>
		CMF_HASH_INITIALIZE = 42,

		/// <summary>
		/// Не вызвана функция инициализации объекта хэширования
		/// </summary>
		CMF_HASH_NOT_INITIALIZE = 43,

		/// <summary>
		/// Сбой при вычислении хэш - значения
		/// </summary>
		CMF_HASH_CALCULATE_FAIL = 44,

		/// <summary>
		/// Не найдены параметры для работы с ЭЦП
		/// </summary>
		CMF_EDS_PARAMS_NOT_FOUND = 45,

		/// <summary>
		/// Не найдены ключи для работы с ЭЦП
		/// </summary>
		CMF_EDS_KEY_NOT_FOUND = 46,

		/// <summary>
		/// Не удалось инициализировать работу с ЭЦП (попытка установить параметры или создание структуры)
		/// </summary>
		CMF_EDS_INIT_FAILED = 47,

		/// <summary>
		/// Работа с ЭЦП не была проинициализирована
		/// </summary>
		CMF_EDS_INITIALIZE = 48,

		/// <summary>
		/// Не вызвана функция инициализации объекта для ЭЦП
		/// </summary>
		CMF_EDS_NOT_INITIALIZE = 49,

		/// <summary>
		/// Не найдено значение ЭЦП (не была выработана ЭЦП)
		/// </summary>
		CMF_EDS_NOT_FOUND = 50,

		/// <summary>
		/// Ошибка при накоплении блока данных для работы с ЭЦП
		/// </summary>
		CMF_EDS_ADD_BLOCK_ERROR = 51,

		/// <summary>
		/// Ошибка установки параметра уровня в контейнерах для работы с ЭЦП
		/// </summary>
		CMF_EDS_LEVEL_ERROR = 52,

		/// <summary>
		/// Ошибка формирования ЭЦП
		/// </summary>
		CMF_EDS_MAKE_SIGN_ERROR = 53,

		/// <summary>
		/// Проверяемая ЭЦП некорректна
		/// </summary>
		CMF_EDS_SIGN_INCORRECT = 54,

		/// <summary>
		/// Ошибка генерации ключей для работы с ЭЦП
		/// </summary>
		CMF_EDS_GEN_KEYS_ERROR = 55,

		/// <summary>
		/// Нет необходимого параметра ЭЦП
		/// </summary>
		CMF_EDS_Z_NOT_FOUND = 56,

		/// <summary>
		/// Нет необходимого параметра ЭЦП
		/// </summary>
		CMF_EDS_H_NOT_FOUND = 57,

		/// <summary>
		/// Не найдены параметры для работы с ПФОК
		/// </summary>
		CMF_PFOK_PARAMS_NOT_FOUND = 58,

		/// <summary>
		/// Не найдены ключи для работы с ПФОК
		/// </summary>
		CMF_PFOK_KEYS_NOT_FOUND = 59,

		/// <summary>
		/// Утановка параметров уровней при работе с ПФОК не удалась
		/// </summary>
		CMF_PFOK_LEVEL_ERROR = 60,

		/// <summary>
		/// Согласование общегоого ключа не удалось
		/// </summary>
		CMF_PFOK_GENERAL_KEY_ERROR = 61,

		/// <summary>
		/// Необходимый параметр для работы с ПФОК не найден
		/// </summary>
		CMF_PFOK_Z_NOT_FOUND = 62,

		/// <summary>
		/// Ошибка инициализации объекта для шифрования
		/// </summary>
		CMF_GOST_INITIALIZE = 63,

		/// <summary>
		/// Не вызвана функция инициализации объекта для шифрования
		/// </summary>
		CMF_GOST_NOT_INITIALIZE = 64,

		/// <summary>
		/// Неизвестное направление шифрования
		/// </summary>
		CMF_GOST_INIT_ERROR = 65,

		/// <summary>
		/// Не сущестует таблица замен для симметрического шифрования/расшифрования
		/// </summary>
		CMF_GOST_CHTABLE_NOT_FOUND = 66,

		/// <summary>
		/// Не сущестует вектор инициализации для симметрического шифрования/расшифрования
		/// </summary>
		CMF_GOST_IV_NOT_FOUND = 67,

		/// <summary>
		/// Не сущестует ключ для симметрического шифрования/расшифрования
		/// </summary>
		CMF_GOST_KEY_NOT_FOUND = 68,

		/// <summary>
		/// Ошибка выделения памяти под поле для шифрования/дешифрования
		/// </summary>
		CMF_GOST_MEMORY_ERROR = 69,

		/// <summary>
		/// Размер шифруемого поля не кратен 8
		/// </summary>
		CMF_GOST_ERROR_NOT_MULTIPLE_8B = 70,

		/// <summary>
		/// Некорректный режим шифрования
		/// </summary>
		CMF_GOST_BAD_PARAMS = 71,

		/// <summary>
		/// Ошибка шифрования конкретного блока данных
		/// </summary>
		CMF_GOST_ENCRYPT_ERROR = 72,

		/// <summary>
		/// Посылка не найдена в наборе данных
		/// </summary>
		CMF_TOKEN_NOT_FOUND = 73,

		/// <summary>
		/// В комплексной посылке аутентификации не найден набор данных для ЭЦП
		/// </summary>
		CMF_TOKEN_EDS_NOT_FOUND = 74,

		/// <summary>
		/// Ошибка выделения памяти заголовка посылки аутентификации
		/// </summary>
		CMF_TOKEN_MEMORY_ERROR = 75,

		/// <summary>
		/// В посылке не найден набор данных с параметрами
		/// </summary>
		CMF_TOKEN_PARAMETERS_NOT_FOUND = 76,

		/// <summary>
		/// Некорректный номер ЭЦП
		/// </summary>
		CMF_TOKEN_INDEX_INCORRECT = 77,

		/// <summary>
		/// Некорректный формат посылки
		/// </summary>
		CMF_TOKEN_FORMAT_INCORRECT = 78,

		/// <summary>
		/// Не совпало число элементов в послыке и первичного контейнера
		/// </summary>
		CMF_TOKEN_PAYS_NOT_EQUAL = 79,

		/// <summary>
		/// Некорректный размер аутентифицирующего случайного числа
		/// </summary>
		CMF_AUTH_NA_INCORRECT = 80,

		/// <summary>
		/// Некорректный идентификатор проверяющего абонента
		/// </summary>
		CMF_AUTH_USER_ID_INCORRECT = 81
	}

	/// <summary>
	/// Содержит перечень динамически символических констант (идентификаторов),
	/// идентифицирующих целые блоки параметров, связанных с определенным алгоритмом.
	/// </summary>
	public enum ParametersType
	{
		/// <summary>
		/// Zero, so a default-initialized ParametersType reads as PTYPE_UNKNOWN.
		/// </summary>
		PTYPE_UNKNOWN = 0,
	
		/// <summary>
		/// Набор параметров для датчика псевдослучайных чисел
		/// </summary>
		PTYPE_RAND_K = 1,
	
		PTYPE_RAND_C0 = 2,
	
		PTYPE_RAND_X = 3,
	
		PTYPE_HASH = 4,
	
		PTYPE_HASH_L = 5,
	
		PTYPE_HASH_H = 6,
	
		/// <summary>
		/// Набор параметров для ЭЦП
		/// </summary>
		PTYPE_EDS = 7,
	
		PTYPE_EDS_P = 8,
	
		PTYPE_EDS_Q = 9,
	
		PTYPE_EDS_A = 10,
	
		PTYPE_EDS_D = 11,
	
		PTYPE_EDS_X = 12,
	
		PTYPE_EDS_Y = 13,
	
		PTYPE_EDS_X_ID = 14,
	
		PTYPE_EDS_Y_ID = 15,
	
		PTYPE_EDS_H = 16,
	
		PTYPE_EDS_DT = 17,
	
		PTYPE_EDS_RS = 18,
	
		PTYPE_EDS_Z = 19,
	
		PTYPE_EDS_LEVEL = 20,
	
		/// <summary>
		/// Набор параметров для ПФОК
		/// </summary>
		PTYPE_PKEY_P = 21,
	
		PTYPE_PKEY_G = 22,
	
		PTYPE_PKEY_LT = 23,
	
		PTYPE_PKEY_X = 24,
	
		PTYPE_PKEY_Y = 25,
	
		PTYPE_PKEY_X_ID = 26,
	
		PTYPE_PKEY_Y_ID = 27,
	
		PTYPE_PKEY_U = 28,
	
		PTYPE_PKEY_V = 29,
	
		PTYPE_PKEY_KEY = 30,
	
		PTYPE_PKEY_Z = 31,
	
		PTYPE_PKEY_LEVEL = 32,
	
		PTYPE_PKEY_N = 33,
	
		/// <summary>
		/// Набор параметров для симметричного шифрования по ГОСТ 28147-89
		/// </summary>
		PTYPE_GOST_KEY = 34,
	
		PTYPE_GOST_IV = 35,
	
		PTYPE_GOST_CHTABLE = 36,
	
		PTYPE_GOST_CONTAINER_CHTABLE = 37,
	
		PTYPE_GOST_IMITO = 38,
	
		PTYPE_GOST_MASTER_KEY = 39,
	
		PTYPE_GOST_MASTER_KEY_ID = 40,
	
		/// <summary>
		/// Набор параметров для внешнего датчика псевдослучайных чисел
		/// </summary>
		PTYPE_RAND_EXTERNAL = 41
}

	/// <summary>
	/// Алгоритмы аутентификации
	/// </summary>
	public enum CMFAuthentificationMode
	{
	  /// <summary>
	  /// Односторонняя аутентификация односторонним запросом
	  /// </summary>
	  CMF_ONE_SIDE_ONE_STEP = 0,

	  /// <summary>
	  /// Односторонняя аутентификация двухсторонним запросом
	  /// </summary>
	  CMF_ONE_SIDE_TWO_STEP = 1,

	  /// <summary>
	  /// Двухсторонняя аутентификация двухсторонним запросом
	  /// </summary>
	  CMF_TWO_SIDE_TWO_STEP = 2,

	  /// <summary>
	  /// Двухсторонняя аутентификация трехсторонним запросом
	  /// </summary>
	  CMF_TWO_SIDE_THREE_STEP = 3,

	  /// <summary>
	  /// Двухсторонняя аутентификация по последовательной схеме
	  /// </summary>
	  CMF_TWO_SIDE_TWO_STEP_PARALLEL = 4
	}
	
	/// <summary>
	/// Определяет аутентифицируемую сторону
	/// </summary>
	public enum CMFAuthSide
	{
	  /// <summary>
	  /// Аутентификация стороны А
	  /// </summary>
	  AUTH_SIDE_A = 0,

	  /// <summary>
	  /// Аутентификация стороны B
	  /// </summary>
	  AUTH_SIDE_B = 1	
	}

	/// <summary>
	/// Определяет тип посылки аутентификации
	/// </summary>
	public enum CMFTokenType
	{
	  /// <summary>
	  /// Неопределеный тип посылки аутентификации
	  /// </summary>
	  TOKEN_UNDEFINED = 0,

	  /// <summary>
	  /// Тип посылки для односторонней аутентификации односторонним и двухсторонним запросом
	  /// </summary>
	  TOKEN1 = 1,

	  /// <summary>
	  /// Тип посылки для двухсторонней аутентификации односторонним,
	  /// двухсторонним запросом и односторонней аутентификации двухсторонним запросом
	  /// </summary>
	  TOKEN2 = 2,

	  /// <summary>
	  /// Тип случайных данных для посылки аутентификации
	  /// </summary>
	  TOKEN_RAND = 3
	}
	
	/// <summary>
	/// Задает результат проверки сертификата открытого ключа
	/// </summary>
	public enum CheckCertStatus
  {
		/// <summary>
		/// Сертификат действительный
		/// </summary>
		CERT_VALID = 0,
		
		/// <summary>
		/// Некорректные даты действия сертификата
		/// </summary>
		CERT_DATE_INVALID = 1,

		/// <summary>
		/// Некорректная ЭЦП сертификата
		/// </summary>
		CERT_SIGN_INVALID = 2,
		
		/// <summary>
		/// Некорректные даты действия сертификата УЦ
		/// </summary>
		CERT_CA_DATE_INVALID = 3,
		
		/// <summary>
		/// Некорректная ЭЦП сертификата УЦ
		/// </summary>
		CERT_CA_SIGN_INVALID = 4,
		
		/// <summary>
		/// Некорректные даты действия СОС
		/// </summary>
		CRL_DATE_INVALID = 5,
		
		/// <summary>
		/// Некорректная ЭЦП СОС
		/// </summary>
		CRL_SIGN_INVALID = 6,

		/// <summary>
		/// Сертификат помечен как отозванный
		/// </summary>
		CERT_IN_CRL = 7,

		/// <summary>
		/// Некорректные даты действия CSL
		/// </summary>
		CSL_DATE_INVALID = 8,

		/// <summary>
		/// Некорректная ЭЦП CSL
		/// </summary>
		CSL_SIGN_INVALID = 9,

		/// <summary>
		/// Сертификат помечен как неразрешенный
		/// </summary>
		CERT_IN_CSL =10
	}

	/// <summary>
	/// Режимы работы симметричного алгоритма
	/// </summary>
	public enum GOSTCryptMode
	{
	  /// <summary>
	  /// Простая подстановка
	  /// </summary>
	  GOST_MODE_SIMPLE,
	
	  /// <summary>
	  /// Гаммирование без обратной связи
	  /// </summary>
	  GOST_MODE_GAMMING,
	
	  /// <summary>
	  /// Гаммирование с обратной связью
	  /// </summary>
	  GOST_MODE_FGAMMING,
	
	  /// <summary>
	  /// Выработка имитовставки
	  /// </summary>
	  GOST_MODE_IMITO
	}
	
	/// <summary>
	/// Задает направление преобразования симметричного алгоритма
	/// </summary>
	public enum GOSTDirection
	{
	  /// <summary>
	  /// Шифрование
	  /// </summary>
	  GOST_ENCRYPT,
	
	  /// <summary>
	  /// Дешифрование
	  /// </summary>
	  GOST_DECRYPT
	}
	
	/// <summary>
	/// Задает направление работы асимметричного алгоритма
	/// </summary>
	public enum EDSDirection
	{
	  /// <summary>
	  /// Проверка ЭЦП
	  /// </summary>
	  EDS_CHECK,                  
	
	  /// <summary>
	  /// Создание ЭЦП
	  /// </summary>
	  EDS_MAKE                    
	}
	
  /// <summary>
  /// Способы вычисления секретного ключа
  /// </summary>
	public enum PKEYAuthentifycation
  {
    /// <summary>
    /// Простой способ вычисления ключа
    /// </summary>
	  PKEY_WITHOUT_AUTENTIFICATION = 1,

    /// <summary>
    /// Двухсторонняя аутентификация
    /// </summary>
    PKEY_WITH_AUTENTIFICATION = 2,
    
    /// <summary>
    /// Односторонняя аутентификация стороны А
    /// </summary>
    PKEY_ONE_SIDE_A = 3,
    
    /// <summary>
    /// Односторонняя аутентификация стороны В
    /// </summary>
    PKEY_ONE_SIDE_B = 4
  }

	/// <summary>
	/// Класс для работы с контейнером библиотеки BHMCMF
	/// </summary>
	public class BHMCMF : IDisposable
	{
    /// <summary>
    /// Ссылка на экземпляр класса библиотеки CMFNET
    /// </summary>
		public CMF30 crypto;

		/// <summary>
		/// Объект синхронизации для блокировки критического кода в библиотеке CMFNET
		/// </summary>
		static object synchro = new object();
		
    /// <summary>
    /// Конструктор
    /// </summary>
    /// <exception cref="BHMCMFException">Ошибка инициализации библиотеки</exception>
		public BHMCMF()
		{
			// synchro is static, so construction and every library call are serialized across all
			// BHMCMF instances in the process, not only within this one.
			lock (synchro)
			{
			  crypto = new CMF30();
			}
		}
		
		/// <summary>
		/// Освобождение ресурсов
		/// </summary>
    public void Dispose()
		{
			if (crypto != null)
			{
				// Disposal takes the same lock, so it cannot overlap a library call running on
				// another thread.
				lock (synchro)
				{
				  // Освобождение
				  crypto.Dispose();
				  // Setting null makes a later Dispose (from Close, the finalizer or user code) a
				  // no-op. It also makes every public method fail with CMF_NOT_INITIALIZE
				  // afterwards.
				  crypto = null;					
				}
			}
			// After an explicit Dispose the finalizer is skipped; it would only call Dispose
			// again.
			GC.SuppressFinalize(this);
		}

    /// <summary>
    /// Деструктор
    /// </summary>
		~BHMCMF()
		{
		  // The finalizer runs the same path as Dispose when the object was not disposed
		  // explicitly.
		  Dispose();
		}

    /// <summary>
    /// Может объект закроют явным образом
    /// </summary>
		public void Close()
		{
			// Close and Dispose are the same operation.
			Dispose();
		}

		/// <summary>
		/// Проверка значений путей к файлам
		/// </summary>
		/// <param name='certPath'>Путь к файлуу с сертификатом открытого ключа</param>
    /// <param name='schemasDir'>Путь к директории со схемами разбора сертификатов открытого ключа (ASN.1)</param>
    /// <exception cref="BHMCMFException">Ошибка проверки путей к файлам</exception>
		private static void CheckFiles(string certPath, string schemasDir)
		{
		  // Проверки путей
			if(string.IsNullOrEmpty(certPath))
			  throw new BHMCMFException("Не задан путь к файлу с сертификатом открытого ключа.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			if(string.IsNullOrEmpty(schemasDir))
			  throw new BHMCMFException("Не задан путь к директории со схемами разбора сертификатов открытого ключа.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// Проверка существования файлов
			if(!File.Exists(certPath))
			  throw new BHMCMFException("Не найден файл с сертификатом открытого ключа.", CMF30_RESULT.CMF_FILE_OPEN_ERROR);
			
			// A missing schema directory is reported as CMF_PARAMETER_INCORRECT, unlike a missing
			// file, which gets CMF_FILE_OPEN_ERROR.
			if(!Directory.Exists(schemasDir))
			  throw new BHMCMFException("Не найдена директория со схемами разбора сертификата открытого ключа.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
		}
		
		/// <summary>
		/// Проверка значений путей к файлам
		/// </summary>
		/// <param name='certPath'>Путь к файлу с сертификатом открытого ключа</param>
    /// <param name='schemasDir'>Путь к директории со схемами разбора сертификата открытого ключа (ASN.1)</param>
    /// <param name='contPath'>Путь к файлу с контейнером</param>
    /// <param name='contPass'>Пароль для контейнера</param>
    /// <exception cref="BHMCMFException">Ошибка проверки путей</exception>
		private static void CheckFiles(string certPath, string schemasDir, string contPath, string contPass)
		{
      // Проверка ранних путей
      CheckFiles(certPath, schemasDir);
		  
		  // Стандартные проверки путей
			if(string.IsNullOrEmpty(contPath))
			  throw new BHMCMFException("Не задан путь к файлу с криптографическим контейнером.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// An empty password is rejected here, before the library sees it.
			if(string.IsNullOrEmpty(contPass))
			  throw new BHMCMFException("Не задан пароль для криптографического контейнера.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			if(!File.Exists(contPath))
			  throw new BHMCMFException("Не найден файл с криптографическим контейнером.", CMF30_RESULT.CMF_FILE_OPEN_ERROR);
		}
		
		/// <summary>
		/// Чтение информации из файла
		/// </summary>
		/// <param name='filePath'>Путь к файлу</param>
		/// <param name='errorMessage'>Сообщение в случае возникновения ошибки</param>
		/// <return>Прочитанный массив данных</return>
    /// <exception cref="BHMCMFException">Ошибка чтения файла</exception>
		private static byte[] ReadFileData(string filePath, string errorMessage)
		{
			// Чтение информации из файла
			if(string.IsNullOrEmpty(filePath))
			  throw new BHMCMFException(errorMessage, CMF30_RESULT.CMF_PARAMETER_INCORRECT);
				
			// Existence is checked before the read, so a missing file gets CMF_FILE_OPEN_ERROR
			// rather than the read error below.
			if(!File.Exists(filePath))
			  throw new BHMCMFException(errorMessage, CMF30_RESULT.CMF_FILE_OPEN_ERROR);
			
			// Чтение из файла
			try
			{
			  // Any exception from the read is replaced with CMF_FILE_READ_ERROR carrying
			  // errorMessage; the original exception is not kept.
			  return File.ReadAllBytes(filePath);
			}
			catch
			{
			  throw new BHMCMFException(errorMessage, CMF30_RESULT.CMF_FILE_READ_ERROR);
			}
		}
		
    /// <summary>
    /// Формирование хэш-значения
    /// </summary>
    /// <param name='data'>Данные для хэширования</param>
    /// <return>Хэш-значения данных</return>
    /// <exception cref="BHMCMFException">Ошибка формирования хэш-значения</exception>
		public byte[] CreateHash(byte[] data)
		{
			// crypto is null after Dispose; this check turns calls on a disposed object into
			// BHMCMFException instead of NullReferenceException.
			if(crypto == null)
				throw new BHMCMFException("Объект для работы с библиотекой BHMCMF не был создан.", CMF30_RESULT.CMF_NOT_INITIALIZE);									
			
			// An empty array is rejected, so a hash of zero-length input is never requested.
			if(data == null || data.Length <= 0)
			  throw new BHMCMFException("Некорректные данные для выработки хэш-значения.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			lock (synchro)
			{
        // Формирование хэш-значения
			  return crypto.Hash(data);
			}
		}
		
    /// <summary>
    /// Формирование ЭЦП
    /// </summary>
    /// <param name='certPath'>Путь к файлуу с сертификатом открытого ключа</param>
    /// <param name='schemasDir'>Путь к директории со схемами разбора сертификатов открытого ключа (ASN.1)</param>
    /// <param name='contPath'>Путь к файлу с контейнером</param>
    /// <param name='contPass'>Пароль для контейнера</param>
    /// <param name='data'>Данные для которых формируется ЭЦП</param>
    /// <return>Сформированное значение ЭЦП</return>
    /// <exception cref="BHMCMFException">Ошибка формирования ЭЦП</exception>												
		public byte[] CreateEDS(string certPath, string schemasDir, string contPath, string contPass, byte[] data)
		{
			// The guard order decides which error a caller sees: disposal first, then paths and
			// password, then data.
			if(crypto == null)
				throw new BHMCMFException("Объект для работы с библиотекой BHMCMF не был создан.", CMF30_RESULT.CMF_NOT_INITIALIZE);									
			
			// Проверка путей к файлам
			CheckFiles(certPath, schemasDir, contPath, contPass);
			
			if(data == null || data.Length <= 0)
			  throw new BHMCMFException("Некорректные данные для выработки ЭЦП.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			// Пошла работа
			lock (synchro)
			{
			  // Чтение сертификата
			  BHCertWorker.GetCertificateKeys(ReadFileData(certPath, "Ошибка чтения сертификата из файла."), crypto.GetContext(), schemasDir);
				// Импорт контейнера
				crypto.ContainerImportFromFile(contPath, contPass);
				// Формирование ЭЦП
			  byte[] eds = crypto.CreateEDS(data);
				// Экспорт контейнера
			  crypto.ContainerExportToFile(contPath); 			  
			  
			  // The signature is returned only after the container was written back to contPath;
			  // if the export throws, the caller gets no signature.
			  return eds;			  
			}
		}
		
    /// <summary>
    /// Проверка ЭЦП
    /// </summary>
    /// <param name='cert'>Сертификат в DER - формате с которым сформирована ЭЦП</param>
    /// <param name='schemasDir'>Путь к директории со схемами разбора сертификата открытого ключа</param>
    /// <param name='data'>Данные для проверки ЭЦП</param>
    /// <param name='eds'>ЭЦП</param>
    /// <return>Результат проверки ЭЦП: true - ЭЦП корректна</return>
    /// <exception cref="BHMCMFException">Ошибка проверки ЭЦП</exception>
		public bool CheckEDS(byte[] cert, string schemasDir, byte[] data, byte[] eds)
		{	
			// Verification uses only the keys read from the certificate; no container or password
			// is involved.
			if(crypto == null)
				throw new BHMCMFException("Объект для работы с библиотекой BHMCMF не был создан.", CMF30_RESULT.CMF_NOT_INITIALIZE);	

			// Проверка данных сертификата
			if(cert == null || cert.Length <= 0)
			  throw new BHMCMFException("Некорректные данные сертификата расшифровывающей стороны.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			if(string.IsNullOrEmpty(schemasDir))
			  throw new BHMCMFException("Не задан путь к директории со схемами разбора сертификатов открытого ключа.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// Проверка существования директории
			if(!Directory.Exists(schemasDir))
			  throw new BHMCMFException("Не найдена директория со схемами разбора сертификата открытого ключа.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			// Проверка на данные для ЭЦП
			if(data == null || data.Length <= 0)
			  throw new BHMCMFException("Некорректные данные для проверки ЭЦП.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			if(eds == null || eds.Length <= 0)
			  throw new BHMCMFException("Некорректное значение ЭЦП.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// Пошла работа
			lock (synchro)
			{
			  // Чтение сертификата
			  BHCertWorker.GetCertificateKeys(cert, crypto.GetContext(), schemasDir);

			  // Проверка ЭЦП
			  return crypto.CheckEDS(data, eds);
			}
		}
		
    /// <summary>
    /// Шифрование данных
    /// </summary>
    /// <param name='cert'>Сертификат расшифровывающей стороны в DER - формате</param>
    /// <param name='schemasDir'>Путь к директории со схемами разбора сертификата открытого ключа (ASN.1)</param>
    /// <param name='contPath'>Путь к файлу с контейнером</param>
    /// <param name='contPass'>Пароль для контейнера</param>
    /// <param name='chtable'>Таблица замен для шифрования</param>
    /// <param name='iv'>Вектор инициализции</param>
    /// <param name='data'>Зашифрованные данные</param>
    /// <param name='info'>Информация о ключе разовое согласование общего ключа</param>    
    /// <exception cref="BHMCMFException">Ошибка шифрования данных</exception>    
		public void CryptData(byte[] cert, string schemasDir, string contPath, string contPass, byte[] chtable, byte[] iv,
		                      ref byte[] data, out byte[] info)
		{
			// info is an out parameter, assigned first so every failure leaves it null.
			info = null;
			if(crypto == null)
				throw new BHMCMFException("Объект для работы с библиотекой BHMCMF не был создан.", CMF30_RESULT.CMF_NOT_INITIALIZE);									

			// Проверка данных сертификата
			if(cert == null || cert.Length <= 0)
			  throw new BHMCMFException("Некорректные данные сертификата расшифровывающей стороны.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// Проверки путей
			if(string.IsNullOrEmpty(schemasDir))
			  throw new BHMCMFException("Не задан путь к директории со схемами разбора сертификатов открытого ключа.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// The checks of CheckFiles are repeated inline here because the certificate arrives as
			// bytes, and CheckFiles would demand an existing certificate file.
			if(!Directory.Exists(schemasDir))
			  throw new BHMCMFException("Не найдена директория со схемами разбора сертификата открытого ключа.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			if(string.IsNullOrEmpty(contPath))
			  throw new BHMCMFException("Не задан путь к файлу с криптографическим контейнером.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			if(string.IsNullOrEmpty(contPass))
			  throw new BHMCMFException("Не задан пароль для криптографического контейнера.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			if(!File.Exists(contPath))
			  throw new BHMCMFException("Не найден файл с криптографическим контейнером.", CMF30_RESULT.CMF_FILE_OPEN_ERROR);
			
			// Проверка данных для симметричного алгоритма
			if(data == null || data.Length <= 0)
			  throw new BHMCMFException("Некорректные данные для шифрования.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// The substitution table must be exactly 128 bytes; DecryptData applies the same
			// check.
			if(chtable == null || chtable.Length != 128)
			  throw new BHMCMFException("Некорректная таблица замен для шифрования.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// The IV must be exactly 8 bytes, the size CryptData copies to the head of info and
			// DecryptData takes back out.
			if(iv == null || iv.Length != 8)
			  throw new BHMCMFException("Некорректный вектор инициализации для шифрования.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			  										
			// Пошла работа
			lock (synchro)
			{
			  // Чтение сертификата
			  BHCertWorker.GetCertificateKeys(cert, crypto.GetContext(), schemasDir);			  
			  
				// Импорт контейнера
				crypto.ContainerImportFromFile(contPath, contPass);
				
				// Генерация сгруппированных параметров для ПФОК
				crypto.GenParameter(ParametersType.PTYPE_PKEY_U, null, Encoding.Default);
	      
	      // Генерация секретного разового ключа с односторонней аутентификаией стороны А
	      crypto.PKeyGenerate(PKEYAuthentifycation.PKEY_ONE_SIDE_A, 256);
	     				
				// Установка таблицы замен
				crypto.SetCHTable(chtable, ParametersType.PTYPE_GOST_CHTABLE, null, Encoding.Default);
				
				// Установка вектора инициализации
	      crypto.SetPublicParameter(ParametersType.PTYPE_GOST_IV, iv);

	      // Шифрование данных по ГОСТ 28147-89
  			// Обязательно через функции библиотеки, т.к. данные заполнены не по 8 байт
	      crypto.GOSTCrypt(data, GOSTCryptMode.GOST_MODE_FGAMMING, GOSTDirection.GOST_ENCRYPT, ParametersType.PTYPE_GOST_CHTABLE, ParametersType.PTYPE_PKEY_KEY);

	      // Информация о ключе
	      byte[] v = crypto.GetPublicParameter(ParametersType.PTYPE_PKEY_V);

	      // Формирование денных о ключе
        info = new byte[v.Length + 8];
        // info is the 8 IV bytes followed by the PKEY_V value, e.g. a 64-byte V gives a 72-byte
        // info. DecryptData splits it at the same offset, so both layouts must change together.
        Array.Copy(iv, info, 8);
        Array.Copy(v, 0, info, 8, v.Length);
     			  			  
			  // Экспорт контейнера
			  crypto.ContainerExportToFile(contPath); 			  
			}
		}
		
    /// <summary>
    /// Дешифрование данных
    /// </summary>
    /// <param name='certPath'>Путь к файлуу с сертификатом открытого ключа</param>
    /// <param name='schemasDir'>Путь к директории со схемами разбора сертификата открытого ключа (ASN.1)</param>
    /// <param name='contPath'>Путь к файлу с контейнером</param>
    /// <param name='contPass'>Пароль для контейнера</param>
    /// <param name='chtable'>Таблица замен для дешифрования</param>
    /// <param name='info'>Информация о ключе разовое согласование общего ключа</param>
    /// <param name='data'>Данные для расшифрования</param>
    /// <exception cref="BHMCMFException">Ошибка дешифрования данных</exception>    		
		public void DecryptData(string certPath, string schemasDir, string contPath, string contPass, byte[] chtable, byte[] info, ref byte[] data)
		{
			if(crypto == null)
				throw new BHMCMFException("Объект для работы с библиотекой BHMCMF не был создан.", CMF30_RESULT.CMF_NOT_INITIALIZE);									

			// Проверка путей к файлам
			CheckFiles(certPath, schemasDir, contPath, contPass);
			
			if(data == null || data.Length <= 0)
			  throw new BHMCMFException("Некорректные данные для дешифрования.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			if(chtable == null || chtable.Length != 128)
			  throw new BHMCMFException("Некорректная таблица замен для дешифрования.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// At least 9 bytes are required: 8 for the IV and at least one for V.
			if(info == null || info.Length < 9)
			  throw new BHMCMFException("Некорректная информация для деширофрования.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// Пошла работа
			lock (synchro)
			{
			  // Чтение сертификата
			  BHCertWorker.GetCertificateKeys(ReadFileData(certPath, "Ошибка чтения сертификата из файла."), crypto.GetContext(), schemasDir);			  
			  
				// Импорт контейнера
				crypto.ContainerImportFromFile(contPath, contPass);
				
				// Установка значений для расшифрования

				byte[] iv = new byte[8];								
	      // This reverses CryptData's layout: the first 8 bytes are the IV and the rest is V.
	      Array.Copy(info, iv, 8);
	      			
	      byte[] v = new byte[info.Length - 8];
	      Array.Copy(info, 8, v, 0, info.Length - 8);

	      // The sender's V is installed before PKeyGenerate for side B, whereas CryptData reads V
	      // only after side A has generated. The 256 passed here equals the one used there.
	      crypto.SetPublicParameter(ParametersType.PTYPE_PKEY_V, v);
	      // Генерация секретного общего ключа с односторонней аутентификацией стороны B
	      crypto.PKeyGenerate(PKEYAuthentifycation.PKEY_ONE_SIDE_B, 256);
					
				// Установка таблицы замен
				crypto.SetCHTable(chtable, ParametersType.PTYPE_GOST_CHTABLE, null, Encoding.Default);

				// Установка вектора инициализации
				crypto.SetPublicParameter(ParametersType.PTYPE_GOST_IV, iv);

	      // Дешифрование данных по ГОСТ 28147-89
  			// Обязательно через функции библиотеки, т.к. данные заполнены не по 8 байт
				crypto.GOSTCrypt(data, GOSTCryptMode.GOST_MODE_FGAMMING, GOSTDirection.GOST_DECRYPT, ParametersType.PTYPE_GOST_CHTABLE, ParametersType.PTYPE_PKEY_KEY);
				// Экспорт контейнера
			  crypto.ContainerExportToFile(contPath); 			  
			}
		}

    /// <summary>
    /// Проверка сертификата открытого ключ с использованием СОС или CSL
    /// </summary>
    /// <param name='cert'>Сертификат открытого ключа в DER-формате</param>
    /// <param name='schemasDir'>Путь к директории со схемами разбора сертификата открытого ключа (ASN.1)</param>
    /// <param name='certCAPath'>Имя файла с сертификатом открытого ключа УЦ</param>
    /// <param name='CRLPath'>Имя файла с действительным СОСом</param>
    /// <param name='date'>Контрольная дата действия сертификата открытого ключа/</param>
    /// <return>Результаты проверки</return>
    /// <exception cref="BHMCMFException">Ошибка проверки сертификата</exception>    		    
		public CheckCertStatus CheckCertificate(byte[] cert, string schemasDir, string certCAPath, string CRLPath, DateTime date)
		{	
			if(crypto == null)
				throw new BHMCMFException("Объект для работы с библиотекой BHMCMF не был создан.", CMF30_RESULT.CMF_NOT_INITIALIZE);	

			// Проверка данных сертификата
			if(cert == null || cert.Length <= 0)
			  throw new BHMCMFException("Некорректные данные проверяемого сертификата.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			if(string.IsNullOrEmpty(certCAPath))
			  throw new BHMCMFException("Не задан путь к файлу с сертификатом открытого ключа УЦ.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			if(string.IsNullOrEmpty(CRLPath))
			  throw new BHMCMFException("Не задан путь к файлу с СОС.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			if(string.IsNullOrEmpty(schemasDir))
			  throw new BHMCMFException("Не задан путь к директории со схемами разбора сертификатов открытого ключа.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			// Проверка существования файлов
			if(!File.Exists(certCAPath))
			  throw new BHMCMFException("Не найден файл с сертификатом открытого ключа УЦ.", CMF30_RESULT.CMF_FILE_OPEN_ERROR);
			
			if(!File.Exists(CRLPath))
			  throw new BHMCMFException("Не найден файл с СОС.", CMF30_RESULT.CMF_FILE_OPEN_ERROR);

			// Чтение данных о сертификате и СОС
			byte[] certCA = File.ReadAllBytes(certCAPath);
			// Read errors from these two calls reach the caller as the framework's IO exceptions,
			// not as BHMCMFException, since ReadFileData is not used here.
			byte[] CRL = File.ReadAllBytes(CRLPath);
			
			// This call runs outside the lock and does not use crypto; the null check above still
			// makes it fail after Dispose.
			return BHCertWorker.CheckCertificate(cert, certCA, CRL, schemasDir, date);
		}				
		
		/// <summary>
		/// Создание посылки со случайными данными
		/// </summary>
		/// <param name='contPath'>Путь к файлу с контейнером</param>
		/// <param name='contPass'>Пароль для контейнера</param>
		/// <param name='text'>Текст посылки (интересующий прикладной уровень)</param>
		/// <param name='coding'>Кодировка для ключа text</param>
    /// <return>Готовая посылка со случайными данными</return>    		    
    /// <exception cref="BHMCMFException">Ошибка создания посылки</exception>    		    
		public byte[] CreateRandToken(string contPath, string contPass, string text, Encoding coding)
		{
			if(crypto == null)
				throw new BHMCMFException("Объект для работы с библиотекой BHMCMF не был создан.", CMF30_RESULT.CMF_NOT_INITIALIZE);									

			// Проверка путей к файлам
			if(string.IsNullOrEmpty(contPath))
			  throw new BHMCMFException("Не задан путь к файлу с криптографическим контейнером.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			if(string.IsNullOrEmpty(contPass))
			  throw new BHMCMFException("Не задан пароль для криптографического контейнера.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			if(!File.Exists(contPath))
			  throw new BHMCMFException("Не найден файл с криптографическим контейнером.", CMF30_RESULT.CMF_FILE_OPEN_ERROR);			
			
			if(string.IsNullOrEmpty(text))
			  throw new BHMCMFException("Не задан текст для посылки со случайными данными.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// Inside the lock the container is imported and written back around GenRandomData, so
			// contPath is rewritten on every call. The export happens before the token is built,
			// so a failure in token creation leaves the container already saved.
			if(coding == null)
			  throw new BHMCMFException("Не задана кодировка для текстовых данных посылки.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			// Пошла работа
			lock (synchro)
			{
        // Импорт контейнера
        crypto.ContainerImportFromFile(contPath, contPass);				
				// Генерация случайного числа
			  byte[] rand = crypto.GenRandomData(1);
        // Экспорт контейнера
        crypto.ContainerExportToFile(contPath);
        // Генерация посылки
			  return crypto.CMFAuthTokenRandCreate(rand, text, coding);
			}
		}
		
		/// <summary>
		/// Вычисление беззнакового целого числа из массива байтов
		/// </summary>
		/// <param name='arr'>Массив с байтами</param>
		/// <return>Вычисленное число</return>
		private uint ConvertFromArray(byte[] arr)
		{
			// Заранее все может быть
			if(arr != null && arr.Length > 0)
			{
			  // Bytes are read little-endian: {0x01, 0x02, 0x00, 0x00} gives 0x0201 = 513. A null
			  // or empty array gives 0.
			  uint x = arr[0];
			  uint a = 0x100;
			  for(int i = 1;i < arr.Length;i++)
			  {
			    x += a*arr[i];
			    // On the fourth byte a reaches 0x100^4 = 2^32, which wraps to 0 in the default
			    // unchecked context. x itself fits in a uint for up to four bytes, which is what
			    // DecodeRandToken passes.
			    a *= 0x100;
			  }
			  return x;
			}
			return 0;
		}

    /// <summary>
    /// Декодирование посылки со случайными данными
    /// </summary>
    /// <param name='token'>Декодируемая посылка</param>
    /// <param name='rand'>Случайные числа сгенерированные встороне отправителя посылки</param>
    /// <param name='coding'>Кодировка для перавода прочитанных текстовых данных для посылки</param>
    /// <param name='text'>Текст посылки со случайными данными</param>    		    
    /// <exception cref="BHMCMFException">Ошибка декодирования посылки со случайными данными</exception>    		    
		public void DecodeRandToken(byte[] token, out byte[] rand, Encoding coding, out string text)
		{
			// Out parameters are cleared before any check, so every exception path leaves the
			// caller's variables null.
			rand = null;
			text = null;

			if(crypto == null)
				throw new BHMCMFException("Объект для работы с библиотекой BHMCMF не был создан.", CMF30_RESULT.CMF_NOT_INITIALIZE);									
			
			if(token == null || token.Length <= 0)
			  throw new BHMCMFException("Не задана посылка со случайными данными.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			if(coding == null)
			  throw new BHMCMFException("Не задана кодировка для текстовых данных посылки.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// The token needs at least 16 bytes. A 4-byte field at offset 0 is not read here. The
			// rand length sits at 4 and the rand bytes start at 8. A 4-byte field after them is
			// skipped, the text length sits at 12+size and the text starts at 16+size. With empty
			// rand and text the four fixed fields alone make 16 bytes.
			if(token.Length < 16)
			  throw new BHMCMFException("Некорректный формат посылки со случайными данными.", CMF30_RESULT.CMF_TOKEN_FORMAT_INCORRECT);
			
			// Чтение размера случайных данных
			byte[] arr = new byte[4];
			// The rand length is a little-endian uint at offset 4; bytes 0-3 are not interpreted
			// by this method.
			Array.Copy(token, 4, arr, 0, 4);
			uint size = ConvertFromArray(arr);
			
			// The sum is taken in long so a huge length cannot wrap: in uint, 0xFFFFFFF8 + 16
			// would become 8 and pass. Passing guarantees that the rand bytes and the text-length
			// field at 12+size..15+size lie inside the token.
			if((long)size + 16 > token.Length)
			  throw new BHMCMFException("Некорректный формат посылки со случайными данными.", CMF30_RESULT.CMF_TOKEN_FORMAT_INCORRECT);
			
			// Извлечение случайных данных
			rand = new byte[size];
			// Rand starts at offset 8, directly after its length field, so the four bytes from
			// 8+size to 11+size stay unread.
			Array.Copy(token, 8, rand, 0, size);
			
			// Чтение размера текстовых данных
			Array.Copy(token, 12 + size, arr, 0, 4);
			// Example: a 40-byte token with size 8 has rand at 8..15, the text length at 20..23
			// and the text from 24, so tsize may be at most 16.
			uint tsize = ConvertFromArray(arr);
			
			// Also computed in long; after this check the text range 16+size..16+size+tsize fits
			// inside the token. A zero tsize is allowed and yields an empty string.
			if((long)tsize + 16 + size > token.Length)
			{
			  // rand is an out parameter, so the caller's variable already holds the extracted
			  // bytes; it is reset so a failed decode returns no half result. text is still null
			  // from the start of the method.
			  rand = null;
			  throw new BHMCMFException("Некорректный формат посылки со случайными данными.", CMF30_RESULT.CMF_TOKEN_FORMAT_INCORRECT);
			}
			
			// Извлечение текстовых данных
			byte[] txt = new byte[tsize];
			Array.Copy(token, 16 + size, txt, 0, tsize);
			
			// Перевод в строку
			text = coding.GetString(txt);
		}
		
		/// <summary>
		/// Создание посылки аутентификации
		/// </summary>
		/// <param name='certPath'>Путь к файлуу с сертификатом открытого ключа</param>
		/// <param name='schemasDir'>Путь к директории со схемами разбора сертификата открытого ключа (ASN.1)</param>
    /// <param name='contPath'>Путь к файлу с контейнером</param>
    /// <param name='contPass'>Пароль для контейнера</param>
    /// <param name='rand'>Случайные числа сгенерированные встороне отправителя посылки</param>
    /// <param name='idOpponent'>Идентификатор аутентифицирующей стороны</param>
    /// <param name='signedText'>Подписываемая текстовая часть посылки</param>
    /// <param name='unsignedText'>Неподписываемая текстовая часть посылки</param>
    /// <param name='coding'>Кодировка для ключа signedText и unsignedText</param>
    /// <return>Готовая посылка аутентификации</return>    		    
    /// <exception cref="BHMCMFException">Ошибка создания посылки</exception>    		    
		public byte[] CreateToken(string certPath, string schemasDir, string contPath, string contPass, 
		                          byte[] rand, byte[] idOpponent, string signedText, string unsignedText, Encoding coding)
		{
			if(crypto == null)
				throw new BHMCMFException("Объект для работы с библиотекой BHMCMF не был создан.", CMF30_RESULT.CMF_NOT_INITIALIZE);									

			// Проверка путей к файлам
			CheckFiles(certPath, schemasDir, contPath, contPass);
			
			// Both text parts must be non-empty, even though only signedText is signed.
			if(string.IsNullOrEmpty(signedText))
			  throw new BHMCMFException("Не задан подписываемый текст для посылки.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			if(string.IsNullOrEmpty(unsignedText))
			  throw new BHMCMFException("Не задан неподписываемый текст для посылки.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			if(rand == null || rand.Length <= 0)
			  throw new BHMCMFException("Некорректные псевдослучайные данные для посылки.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			if(idOpponent == null || idOpponent.Length <= 0)
			  throw new BHMCMFException("Некорректный идентификатор аутентифицирующей стороны.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// As in CreateRandToken, the container is exported before CMFAuthToken2Create runs.
			// The freshly generated ra goes into the token, while rand is the value received from
			// the other side.
			if(coding == null)
			  throw new BHMCMFException("Не задана кодировка для текстовых данных посылки.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// Пошла работа
			lock (synchro)
			{
			  // Чтение сертификата
			  BHCertWorker.GetCertificateKeys(ReadFileData(certPath, "Ошибка чтения сертификата из файла."), crypto.GetContext(), schemasDir);			  

				// Импорт контейнера
				crypto.ContainerImportFromFile(contPath, contPass);
				
				// Генерация случайного числа для отправки и сохранения
			  byte[] ra = crypto.GenRandomData(1);
				
				// Экспорт контейнера
				crypto.ContainerExportToFile(contPath);
				
			  // Создание посылки
			  return crypto.CMFAuthToken2Create(ra, rand, idOpponent, unsignedText, signedText, coding);
			}
		}

    /// <summary>
    /// Декодирование посылки аутентификации
    /// </summary>
    /// <param name='token'>Декодируемая посылка</param>
    /// <param name='rand'>Случайные числа сгенерированные встороне отправителя посылки</param>
    /// <param name='coding'>Кодировка для перавода прочитанных текстовых данных для посылки</param>
    /// <param name='unsignedText'>Неподписываемая текстовая часть посылки</param>    		
    /// <param name='signedText'>Подписываемая текстовая часть посылки</param>    		
    /// <exception cref="BHMCMFException">Ошибка декодирования посылки аутентификации</exception>    		    
		public void DecodeToken(byte[] token, out byte[] rand, Encoding coding, out string unsignedText, out string signedText)
		{
			rand = null;
			unsignedText = null;
			signedText = null;

			if(crypto == null)
				throw new BHMCMFException("Объект для работы с библиотекой BHMCMF не был создан.", CMF30_RESULT.CMF_NOT_INITIALIZE);									
			
			// Beyond non-empty, no length or format check is made here; parsing is left to the
			// library calls below.
			if(token == null || token.Length <= 0)
			  throw new BHMCMFException("Не задана посылка со случайными данными.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);

			if(coding == null)
			  throw new BHMCMFException("Не задана кодировка для текстовых данных посылки.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// There are only library calls here and no container import; the lock still serializes
			// them with the rest of the process.
			lock (synchro)
			{
				// Чтение данных
				unsignedText = crypto.CMFAuthTokenGetText(token, false, coding);
				// The same token is read three times; the boolean selects the signed (true) or
				// unsigned (false) text part.
				signedText = crypto.CMFAuthTokenGetText(token, true, coding);
				rand = crypto.CMFAuthTokenGetRandomOpponent(token);
			}
		}
		
    /// <summary>
    /// Проверка посылки аутентификации
    /// </summary>
    /// <param name='cert'>Сертификат открытого ключа в DER - формате</param>
    /// <param name='schemasDir'>Путь к директории со схемами разбора сертификата открытого ключа (ASN.1)</param>
    /// <param name='token'>Посылка аутентификации</param>
    /// <param name='rand'>Случайные числа сгенерированные встороне отправителя посылки</param>
    /// <param name='id'>Идентификатор проверяющей стороны в посылке (заранее известный)</param>
    /// <return>Результат проверки посылки: true - посылка корректна</return>
    /// <exception cref="BHMCMFException">Ошибка проверки посылки аутентификации</exception>    		    
		public bool CheckToken(byte[] cert, string schemasDir, byte[] token, byte[] rand, byte[] id)
		{
			// As in CheckEDS, only the certificate's keys are loaded before the check; no
			// container is imported.
			if(crypto == null)
				throw new BHMCMFException("Объект для работы с библиотекой BHMCMF не был создан.", CMF30_RESULT.CMF_NOT_INITIALIZE);	

			// Проверка данных сертификата
			if(cert == null || cert.Length <= 0)
			  throw new BHMCMFException("Некорректные данные сертификата расшифровывающей стороны.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			if(string.IsNullOrEmpty(schemasDir))
			  throw new BHMCMFException("Не задан путь к директории со схемами разбора сертификатов открытого ключа.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// Проверка существования директории
			if(!Directory.Exists(schemasDir))
			  throw new BHMCMFException("Не найдена директория со схемами разбора сертификата открытого ключа.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// Проверяемая посылка
			if(token == null || token.Length <= 0)
			  throw new BHMCMFException("Некорректная посылка для аутентификации.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// Предыдущий случайный ключ
			if(rand == null || rand.Length <= 0)
			  throw new BHMCMFException("Некорректные случайные данные для проверки посылки.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// Идентификатор проверяющей стороны
			if(id == null || id.Length <= 0)
			  throw new BHMCMFException("Некорректный идентификатор проверяющей стороны для проверки посылки.", CMF30_RESULT.CMF_PARAMETER_INCORRECT);
			
			// Пошла работа
			lock (synchro)
			{
			  // Чтение сертификата
			  BHCertWorker.GetCertificateKeys(cert, crypto.GetContext(), schemasDir);
			  // Проверка посылки
			  return crypto.CMFAuthToken2Check(rand, id, token);
			}
		}
	}

}
