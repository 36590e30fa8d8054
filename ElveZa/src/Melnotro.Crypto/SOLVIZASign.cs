using System;
using System.IO;
using System.Threading;
using Melnotro.Cryptography;
using CMF30NET;
using CALDANIX;
using Melnotro.Crypto;

namespace Melnotro.Crypto
{
    /// <summary>
    /// Выработка/проверка ЭЦП
    /// </summary>
    public class SOLVIZASign : Melnotro.Crypto.IBHMSignCheck, Melnotro.Crypto.IBHMSignCreate, Melnotro.Crypto.IBHMSign, IDisposable
    {
	 /// <summary>
	 /// True when the CMF context came from the caller. Such a context is never released here:
	 /// Dispose skips both storage.Write and CMFUnInitialize, and InitEdsCreate does not free it on
	 /// failure.
	 /// </summary>
	 private bool manualCreateContextAndReadCryptContainer = false;
        private StreamConverter streamConverter;
        private BlockFinish _blockFinished;
        private ManualResetEvent ev;
        private IntPtr cmfContext = IntPtr.Zero;
        private IPersonalStorage storage;
        /// <summary>
        /// Размер блока данных
        /// </summary>
        private int defaultBufferSize = 32;
		//здесь сохраняем переданный файл с путём к схемам на время проверки
		private string schemasPath;

        #region события
        /// <summary>
        /// Прогресс конвертирования
        /// </summary>
        public event BlockFinish ProgressHandler
        {
            add
            {
                _blockFinished += value;
            }
            remove
            {
                _blockFinished -= value;
            }
        }
        #endregion

        #region конструкторы
        /// <summary>
        /// Ctor для создания ЭЦП
        /// </summary>
        /// <param name="storage">Персональное хранилище</param>
        /// <param name="ev">Событие принудительного останова расчёта хэша для файлового потока</param>
        public SOLVIZASign(IPersonalStorage storage, ManualResetEvent ev, ref bool stopStream)
        {
            this.storage = storage;
            this.ev = ev;
            streamConverter = new StreamConverter();
            // Blocks cut by StreamConverter are fed to CMFEdsAddBlock through
            // streamConverter_BlockConverter. Progress is forwarded to ProgressHandler
            // subscribers.
            streamConverter.BlockFinished += new BlockFinish(streamConverter_BlockFinished);
            streamConverter.BlockConverter += new StreamConverter.AddBlock(streamConverter_BlockConverter);

            // проверка персонального хранилища
            if (storage == null)
            {
                throw new Exception("Не указан объект с НКИ");
            }
            string message;
            if (!storage.CheckStorage(out message))
            {
                throw new Exception(string.Format("Проверка состояния НКИ: {0}", message));
            }

            // инициализация крипто-библиотеки
            CMF30_RESULT result;
            result = CMF30NET.CMF30.CMFInitialize(out cmfContext);
            if (result != CMF30_RESULT.CMF_OK)
            {
                throw new Exception(string.Format("Ошибка инициализации контекста CMF ({0}).", result));
            }

            // From here on the context exists, so any failure must release it before rethrowing.
            try
            {
                // загрузка данных контейнера
                storage.Read(cmfContext, ref stopStream);

                // установка ключей проверки ЭЦП для обезличивания образа
                BHCertWorker.GetCertificateKeys(storage.GetCertificate(), cmfContext, storage.SchemasPath);

                // инициализация процесса выработки ЭЦП
                result = CMF30NET.CMF30.CMFEdsInit(cmfContext, EDSDirection.EDS_MAKE);
                if (result != CMF30_RESULT.CMF_OK)
                {
                    throw new Exception(string.Format("Ошибка инициализации процесса выработки ЭЦП ({0}).", result));
                }
            }
            catch (Exception e)
            {
                // освобождение библиотеки
                CMF30.CMFUnInitialize(ref cmfContext);

                // проброс ошибки дальше
                throw e;
            }
        }
        
        /// <summary>
        /// Ctor для создания ЭЦП из внешнего контекста
        /// </summary>
        /// <param name="cmfContext">Внешний контекст CMF</param>
        /// <param name="storage">Персональное хранилище</param>
        /// <param name="ev">Событие принудительного останова расчёта хэша для файлового потока</param>
        public SOLVIZASign(IntPtr cmfContext, IPersonalStorage storage,ManualResetEvent ev)
        {
            // Unlike the owning constructor, storage.Read is not called here, so the key container
            // data must already be in the supplied context.
            this.cmfContext = cmfContext;
            this.storage = storage;
            this.manualCreateContextAndReadCryptContainer = true;
            this.ev = ev;
            streamConverter = new StreamConverter();
            streamConverter.BlockFinished += new BlockFinish(streamConverter_BlockFinished);
            streamConverter.BlockConverter += new StreamConverter.AddBlock(streamConverter_BlockConverter);

            // проверка контекста CMP
            if (cmfContext == IntPtr.Zero)
            {
                throw new Exception("Не указан контекст для выработки ЭЦП.");
            }

            // проверка персонального хранилища
            if (storage == null)
            {
                throw new Exception("Не указан объект с НКИ");
            }
            string message;
            if (!storage.CheckStorage(out message))
            {
                throw new Exception(string.Format("Проверка состояния НКИ: {0}", message));
            }

            try
            {
                // установка ключей проверки ЭЦП для обезличивания образа
                BHCertWorker.GetCertificateKeys(storage.GetCertificate(), cmfContext, storage.SchemasPath);

                // инициализация процесса выработки ЭЦП
                CMF30_RESULT result = CMF30NET.CMF30.CMFEdsInit(cmfContext, EDSDirection.EDS_MAKE);

                if (result != CMF30_RESULT.CMF_OK)
                {
                    throw new Exception(string.Format("Ошибка инициализации процесса выработки ЭЦП ({0}).", result));
                }
                
            }
            catch (Exception e)
            {                
                // проброс ошибки дальше
                throw e;
            }
        }

        /// <summary>
        /// Ctor для проверки ЭЦП
        /// </summary>
        /// <param name="cert">Сертификат</param>
        /// <param name="sign">ЭЦП</param>
        /// <param name="schemasPath">Путь к схеме сертификата</param>
        /// <param name="ev">Событие принудительного останова расчёта хэша для файлового потока</param>
        public SOLVIZASign(byte[] cert, byte[] sign, string schemasPath, ManualResetEvent ev)
        {
            this.ev = ev;
            streamConverter = new StreamConverter();
            streamConverter.BlockFinished += new BlockFinish(streamConverter_BlockFinished);
            streamConverter.BlockConverter += new StreamConverter.AddBlock(streamConverter_BlockConverter);

            // все для обезличивания
            storage = null;

            // проверка схем разбора сертификата
            if (string.IsNullOrEmpty(schemasPath))
            {
                throw new Exception("Не задана директория со схемами разбора сертификатов");
            }
			  // Checked before CMFInitialize, so a bad path throws with no context to release.
			  if (!Directory.Exists(schemasPath))
            {
                throw new Exception("Директория со схемами разбора сертификатов не найдена.");
            }

            // инициализация контекста
            CMF30_RESULT result;
            result = CMF30NET.CMF30.CMFInitialize(out cmfContext);
            if (result != CMF30_RESULT.CMF_OK)
            {
                throw new Exception(string.Format("Ошибка инициализации контекста CMF ({0}).", result));
            }

            try
            {
				  //переопределяем переменную для сохраняемых на время проверки схем обезличивания
				  this.schemasPath=schemasPath;
                // установка ключей проверки ЭЦП для обезличивания образа
                if (cert != null)
                {
                   BHCertWorker.GetCertificateKeys(cert, cmfContext, schemasPath);
                }

                // установка значения ЭЦП для проверки
                if (sign != null)
                {
                    byte[] rsign = new byte[sign.Length];
                    sign.CopyTo(rsign, 0);
                    // The signature is handed to CMF in reverse byte order. ResultCreateEDS
                    // reverses CMF output the same way, so callers always see one order. Reversing
                    // a copy leaves the caller's array unchanged.
                    Array.Reverse(rsign);
                    result = CMF30NET.CMF30.CMFSetPublicParameter(cmfContext, ParametersType.PTYPE_EDS, rsign);
                    if (result != CMF30_RESULT.CMF_OK)
                    {
                        throw new Exception(string.Format("Ошибка установки значения ЭЦП для проверки ({0}).", result));
                    }

                    // инициализация процесса проверки ЭЦП
                    result = CMF30.CMFEdsInit(cmfContext, EDSDirection.EDS_CHECK);
                    if (result != CMF30_RESULT.CMF_OK)
                    {
                        throw new Exception(string.Format("Ошибка инициализации процесса проверки ЭЦП ({0}).", result));
                    }
                }
            }
            catch (Exception e)
            {
                // освобождение библиотеки
                CMF30.CMFUnInitialize(ref cmfContext);

                // проброс ошибки дальше
                throw e;
            }
        }

        /// <summary>
        /// Ctor для проверки ЭЦП из внешнего контекста
        /// </summary>
        /// <param name="cmfContext">Внешний контекст CMF</param>
        /// <param name="cert">Сертификат</param>
        /// <param name="sign">ЭЦП</param>
        /// <param name="schemasPath">Путь к схеме сертификата</param>
        /// <param name="ev">Событие принудительного останова расчёта хэша для файлового потока</param>
        public SOLVIZASign(IntPtr cmfContext, byte[] cert, byte[] sign, string schemasPath, ManualResetEvent ev)
        {
            this.ev = ev;
            this.cmfContext = cmfContext;
            manualCreateContextAndReadCryptContainer = true;
            streamConverter = new StreamConverter();
            streamConverter.BlockFinished += new BlockFinish(streamConverter_BlockFinished);
            streamConverter.BlockConverter += new StreamConverter.AddBlock(streamConverter_BlockConverter);

            // все для обезличивания
            storage = null;

            // проверка контекста CMP
            if (cmfContext == IntPtr.Zero)
            {
                throw new Exception("Не указан контекст для выработки ЭЦП.");
            }

            // проверка схем разбора сертификата
            if (string.IsNullOrEmpty(schemasPath))
            {
                throw new Exception("Не задана директория со схемами разбора сертификатов");
            }
			  if (!Directory.Exists(schemasPath))
            {
                throw new Exception("Директория со схемами разбора сертификатов не найдена.");
            }

            try
            {
				  //переопределяем переменную для сохраняемых на время проверки схем обезличивания
				  this.schemasPath=schemasPath;
                // установка ключей проверки ЭЦП для обезличивания образа
                if (cert != null)
                {
                    BHCertWorker.GetCertificateKeys(cert, cmfContext, schemasPath);
                }

                // установка значения ЭЦП для проверки
                if (sign != null)
                {
                    byte[] rsign = new byte[sign.Length];
                    sign.CopyTo(rsign, 0);
                    Array.Reverse(rsign);
                    CMF30_RESULT result = CMF30.CMFSetPublicParameter(cmfContext, ParametersType.PTYPE_EDS, rsign);
                    if (result != CMF30_RESULT.CMF_OK)
                    {
                        throw new Exception(string.Format("Ошибка установки значения ЭЦП для проверки ({0}).", result));
                    }
                    
                    // инициализация процесса проверки ЭЦП
                    result = CMF30.CMFEdsInit(cmfContext, EDSDirection.EDS_CHECK);
                    // Only this constructor accepts CMF_EDS_INITIALIZE, returning early as if
                    // CMF_OK. The owning constructor and InitEdsCheck throw on it. IsInitialize
                    // counts it as initialized.
                    if (result == CMF30_RESULT.CMF_EDS_INITIALIZE)
                    {
                        return;
                    }
                    else if (result != CMF30_RESULT.CMF_OK)
                    {
                        throw new Exception(string.Format("Ошибка инициализации процесса проверки ЭЦП ({0}).", result));
                    }
                }
            }
            catch (Exception e)
            {
                // проброс ошибки дальше
                throw e;
            }
        }
        #endregion

        #region методы
		  /// <summary>
        /// Добавить данные для потоковой обработки
        /// </summary>
        /// <param name="data">Данные</param>
        public void Add(byte[] data)
        {
            streamConverter.Add(data);
        }

        /// <summary>
        /// Добавить данные для потоковой обработки
        /// </summary>
        /// <param name="path">Файл с данными</param>
        /// <remarks><see cref="defaultBufferSize"/> получает размер по умолчанию если не указано другое значение.</remarks>
        public void Add(string path, ref bool stopStream)
        {
            // ev and stopStream let the caller stop hashing of a file midway. Blocks already added
            // stay in the CMF session.
            streamConverter.Add(path, (uint)defaultBufferSize, ev, ref stopStream);
        }

        void streamConverter_BlockFinished(ulong bytes)
		{
			// Progress is dropped when nobody has subscribed to ProgressHandler.
			if (_blockFinished != null)
			{
				_blockFinished(bytes);
			}
		}

         void streamConverter_BlockConverter(byte[] data)
		{
			// A null block throws NullReferenceException before anything reaches CMF.
			if (data == null)
            {
				  throw new NullReferenceException("Не заданы данные для потоковой работы с ЭЦП.");
            }

			CMF30_RESULT result;
			result = CMF30NET.CMF30.CMFEdsAddBlock(cmfContext, data);
			if (result != CMF30_RESULT.CMF_OK)
			{
				// The message names checking or signing depending on whether storage is set.
				throw new Exception(string.Format("Ошибка добавления данных для {0} ЭЦП ({1}).", storage == null ? "проверки" : "выработки", result));
			}
		}

        #region выработка ЭЦП
        /// <summary>
        /// Признак расчёта хэша или проверки ЭЦП
        /// </summary>
        public bool IsCreation
        {
            get
            {
                return (this.storage != null);
            }
        }

        /// <summary>
        /// Признак корректной инициализации расчёта хэша или проверки ЭЦП
        /// </summary>
        public bool IsInitialize
        {
            get
            {
                // Reading this property calls CMFEdsInit in the direction given by storage, so it
                // is not a pure query.
                CMF30_RESULT result = CMF30.CMFEdsInit(cmfContext, storage != null ? EDSDirection.EDS_MAKE : EDSDirection.EDS_CHECK);
                return result == CMF30_RESULT.CMF_OK || result == CMF30_RESULT.CMF_EDS_INITIALIZE;
            }
        }

		/// <summary>
		/// Maps CMFEdsDone to a verdict. CMF_OK gives true. A check that was never initialized, or
		/// an incorrect signature, gives false rather than an exception. Any other result throws.
		/// </summary>
		private bool ResultCheckEDS()
		{
			  CMF30_RESULT result = CMF30NET.CMF30.CMFEdsDone(cmfContext);
			  if (result == CMF30_RESULT.CMF_OK)
			  {
					return true;
			  }
            else if (result == CMF30_RESULT.CMF_EDS_NOT_INITIALIZE)
            {                
					return false;
			  }
            else if (result == CMF30_RESULT.CMF_EDS_SIGN_INCORRECT)
            {                
					return false;
			  }
			  else
            {
					throw new Exception(string.Format("Ошибка процесса проверки ЭЦП ({0}).", result));
			  }
        }

        private void InitEdsCheck(byte[] cert,byte[] sign)
        {
            // установка ключей проверки ЭЦП для обезличивания образа
            if (cert != null)
            {
                BHCertWorker.GetCertificateKeys(cert, cmfContext, schemasPath);
            }

            // установка значения ЭЦП для проверки
            if (sign != null)
            {
                byte[] rsign = new byte[sign.Length];
                sign.CopyTo(rsign, 0);
                Array.Reverse(rsign);
                CMF30_RESULT result = CMF30.CMFSetPublicParameter(cmfContext, ParametersType.PTYPE_EDS, rsign);
                if (result != CMF30_RESULT.CMF_OK)
                {
                    throw new Exception(string.Format("Ошибка установки значения ЭЦП для проверки ({0}).", result));
                }

                // инициализация процесса проверки ЭЦП
                result = CMF30NET.CMF30.CMFEdsInit(cmfContext, EDSDirection.EDS_CHECK);
                if (result != CMF30_RESULT.CMF_OK)
                {
                    throw new Exception(string.Format("Ошибка инициализации процесса проверки ЭЦП ({0}).", result));
                }
            }
        }

        /// <summary>
        /// Finishes the current check first, then sets up the next one with the given cert and
        /// sign, so one object can verify several signatures in a row. Creation-mode objects
        /// (storage set) always throw here.
        /// </summary>
        private bool CheckEDS(byte[] cert, byte[] sign)
        {
          bool ret=false;
            // проверка ЭЦП регистрационной информации
            if (storage == null)
            {
                // проверка ЭЦП файла
                ret=ResultCheckEDS();

                // установка значения ЭЦП для проверки
                InitEdsCheck(cert, sign);
            }
            else
            {
                throw new Exception("Ошибка вызова метода. Данный метод предназначен для потоковой проверки ЭЦП");
            }
            return ret;
        }

        /// <returns>Метод возвращает результат сравнения ЭЦП. В случае Алгоритмов ГОСТ: 
        /// "true" – если ЭЦП соответствует, "false" – если ЭЦП данного сообщения не соответствует.</returns>
		  bool Melnotro.Crypto.IBHMSignCheck.Done()
        {
			  // With both arguments null, no new check is initialized after this one, so only the
			  // result of data added so far is returned.
			  return CheckEDS(null, null);
        }

        /// <param name="sign">ЭЦП</param>
        /// <returns>Метод возвращает результат сравнения ЭЦП. В случае Алгоритмов ГОСТ: 
        /// "true" – если ЭЦП соответствует, "false" – если ЭЦП данного сообщения не соответствует.</returns>
        public bool Done(byte[] sign)
        {
            return CheckEDS(null,sign);
        }

        /// <param name="cert">Сертификат</param>
        /// <param name="sign">ЭЦП</param>
        /// <returns>Метод возвращает результат сравнения ЭЦП. В случае Алгоритмов ГОСТ: 
        /// "true" – если ЭЦП соответствует, "false" – если ЭЦП данного сообщения не соответствует.</returns>
        public bool Done(byte[] cert,byte[] sign)
        {
            return CheckEDS(cert, sign);
        }

        private void InitEdsCreate()
        {
            // инициализация процесса выработки ЭЦП
            try
            {
                CMF30_RESULT result = CMF30NET.CMF30.CMFEdsInit(cmfContext, EDSDirection.EDS_MAKE);             
                if (result != CMF30_RESULT.CMF_OK)
                {
                    throw new Exception(string.Format("Ошибка инициализации процесса выработки ЭЦП ({0}).", result));
                }
            }
            catch (Exception e)
            {
                // освобождение библиотеки (внешний контекст освобождает его владелец)
                if (!manualCreateContextAndReadCryptContainer)
                    CMF30.CMFUnInitialize(ref cmfContext);

                // проброс ошибки дальше
                throw e;
            }
       }

        private byte[] ResultCreateEDS()
        {
            byte[] eds = null;
            // Any result other than CMF_OK throws, so an incorrect or uninitialized session never
            // yields a signature.
            CMF30_RESULT result = CMF30NET.CMF30.CMFEdsDone(cmfContext);
            if (result == CMF30_RESULT.CMF_OK)
            {
                result = CMF30NET.CMF30.CMFGetPublicParameter(cmfContext, ParametersType.PTYPE_EDS, out eds);
                if (result != CMF30_RESULT.CMF_OK)
                {
                    throw new Exception(string.Format("Ошибка получения значения ЭЦП ({0}).", result));
                }
                Array.Reverse(eds);
            }
            else
            {
              throw new Exception(string.Format("Ошибка получения значения ЭЦП ({0}).", result));
            }
            return eds;
        }

        /// <summary>
        /// Вычислить выработанной ЭЦП (при подписывании значения параметров регистрационной информации)
        /// </summary>
        /// <returns>Метод возвращает выработанную ЭЦП.</returns>
		  public byte[] Done()
        {
            // The signature is read before InitEdsCreate starts the next signing session. If that
            // restart fails, the exception is thrown and the computed signature is not returned.
            // An owned context is released in that case.
            byte[] eds = null;
           
            if (storage != null)
            {
                // получение ЭЦП регистрационной информации
                eds = ResultCreateEDS();

                // инициализация процесса выработки ЭЦП
                InitEdsCreate();                
            }
            else
            {
                throw new Exception("Ошибка.Выработка без НКИ не возможна.");
            }
            return eds;
        }
        #endregion

        /// <summary>
        /// Размер блока для обработки
        /// </summary>
        public int BufferSize
        {
            get
            {
                return defaultBufferSize;
            }
            set
            {
                defaultBufferSize = value;
            }
        }

        /// <summary>
        /// Общее количество данных для обработки
        /// </summary>
        public ulong CountBytes
        {
            get { return streamConverter.TotalBytes; }
        }

        /// <summary>
        /// Количество обработанных данных на момент события прогресса 
        /// </summary>
        public ulong BytesProgress
		{
			get { return streamConverter.BytesEvent; }
			set { streamConverter.BytesEvent = value; }
		}

		/// <summary>
		/// Acts only on a context this object created. In signing mode the context is written back
		/// to the key file first. UnInitCMF runs in finally, so the context is freed even if Write
		/// throws.
		/// </summary>
		public void Dispose()
        {
            // A local flag, so the final write cannot be stopped by the caller.
            bool stopStream = false;

            // освобождение библиотеки
            if (cmfContext != IntPtr.Zero && !manualCreateContextAndReadCryptContainer)
            {
                try
                {
                    // сохранение данных в файл ключа
                    if (storage != null)
                    {
                        storage.Write(cmfContext, ref stopStream);
                    }
                }
                finally
                {
                    // деактивация крипто-библиотеки 
                    UnInitCMF();
                }
            }
        }

        /// <summary>
        /// Деактивация крипто-библиотеки
        /// </summary>
        private void UnInitCMF()
        {
            CMF30_RESULT result;
            // Throws on a non-OK result, so Dispose can raise an exception after the context was
            // used.
            result = CMF30NET.CMF30.CMFUnInitialize(ref cmfContext);
            if (result != CMF30_RESULT.CMF_OK)
            {
                throw new Exception(string.Format("Ошибка удаления контекста CMF ({0}).", result));
            }
        }
        #endregion
    }
}
