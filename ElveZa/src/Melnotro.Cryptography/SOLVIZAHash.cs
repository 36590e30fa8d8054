using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;

namespace Melnotro.Cryptography
{
    /// <summary>
    /// Класс хэширования данных.
    /// </summary>
    public class SOLVIZAHash : IDisposable
    {
        /// <summary>
        /// Хеш-значение по умолчанию.
        /// </summary>
        public static byte[] defaultH = { 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA,
                                   0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA };

        /// <summary>
        /// These imports take no context handle, so this class assumes one HASHInit..HASHDone
        /// sequence runs at a time.
        /// </summary>
        [DllImport("SOLVIZACrypt32v2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void HASHInit([In, MarshalAs(UnmanagedType.LPArray, SizeConst = 32)]byte[] h);
        [DllImport("SOLVIZACrypt32v2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool HASHAddBlock([In]uint blockSize,             // размер блока в байтах
                                                [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]byte[] block);     // массив блока данных
        /// <summary>
        /// L is in bits and resultSize in bytes, so 256 bits matches a 32-byte buffer.
        /// </summary>
        [DllImport("SOLVIZACrypt32v2.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void HASHDone([In]ushort L,                       // количество хешируемых бит результата
                                            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]byte[] result,    // хэшированный блок данных 
                                            [In] byte resultSize);              // размер блока результата [в байтах]

        /// <summary>
        /// Размер буфера для обработки по умолчанию.
        /// </summary>
        public static int defaultBufferSize = 32;

        /// <summary>
        /// Событие-отчёт о проделанной работе.
        /// </summary>
        public event BlockFinish ProgressHandler;

        /// <summary>
        /// Stays null until Done; once it is set, the instance counts as finished and any further
        /// block throws.
        /// </summary>
        private byte[] hash;

        private StreamConverter streamConverter;

        /// <summary>
        /// Событие устанавливается, если можно продолжать вычисление.
        /// </summary>
        private readonly ManualResetEvent ev;

        /// <summary>
        /// Конструктор класса хэширования.
        /// </summary>
        /// <param name="ev">Событие устанавливается, если можно продолжать вычисление.</param>
        public SOLVIZAHash(ManualResetEvent ev)
        {
            this.ev = ev;
            Init(defaultH);
        }
        /// <summary>
        /// Конструктор класса хэширования.
        /// </summary>
        /// <param name="h">Стартовое значение хэширования.</param>
        /// <param name="ev">Событие устанавливается, если можно продолжать вычисление.</param>
        public SOLVIZAHash(byte[] h, ManualResetEvent ev)
        {
            this.ev = ev;
            Init(h);
        }
        /// <summary>
        /// Инициализация стартового значения хэширования.
        /// </summary>
        /// <param name="h">Стартовое хэш-значение.</param>
        private void Init(byte[] h)
        {
            // A null start value falls back to defaultH; any other length than 32 throws, because
            // HASHInit marshals exactly 32 bytes.
            if (h == null)
            {
                HASHInit(defaultH);
            }
            else
            {
                if (h.Length != 32)
                {
                    throw new Exception("Неверный параметр.");
                }
                HASHInit(h);
            }

            // Blocks reach the native hash only through these handlers, so they must be attached
            // before any Add.
            streamConverter = new StreamConverter();
            streamConverter.BlockFinished += new BlockFinish(streamConverter_BlockFinished);
            streamConverter.BlockConverter += new StreamConverter.AddBlock(streamConverter_BlockConverter);
        }

        void streamConverter_BlockFinished(ulong bytes)
        {
            if (ProgressHandler != null)
            {
                ProgressHandler(bytes);
            }
        }

        void streamConverter_BlockConverter(byte[] data)
        {
            // A null block or a block after Done throws here, before the native call and before
            // StreamConverter counts the bytes.
            if (data == null)
            {
                throw new NullReferenceException("Не заданы данные для хэширования");
            }
            if (this.hash != null)
            {
                throw new System.Exception("Хэширование завершено.");
            }
            // When HASHAddBlock fails, the exception also skips AddBytes, so CountBytes excludes
            // the rejected block.
            if (!HASHAddBlock((uint)data.Length,            // длина текущего информационного массива
                                       data))               // указатель на текущий информационный массив
            {
                throw new Exception("Ошибка хэширования блока данных.");
            }
        }
        /// <summary>
        /// Добавление блока данных для хэширования.
        /// </summary>
        /// <param name="data">Данные для хэширования.</param>
        public void Add(byte[] data)
        {
            streamConverter.Add(data);
        }

        /// <summary>
        /// Добавить файл для хэширования.
        /// </summary>
        /// <param name="path">Путь к файлу.</param>
        /// <param name="blockSize">Размер блока обработки.</param>
        public void Add(string path, uint blockSize, ref bool stopStream)
        {
            streamConverter.Add(path, blockSize, this.ev, ref stopStream);
        }

        /// <summary>
        /// Добавить файл для хэширования.
        /// </summary>
        /// <param name="path">Путь к файлу.</param>
        public void Add(string path, ref bool stopStream)
        {
            // defaultBufferSize is 32, so a file is read in 32-byte blocks with a wait on ev after
            // each full block.
            streamConverter.Add(path, (uint)defaultBufferSize, this.ev, ref stopStream);
        }

        /// <summary>
        /// Завершить хеширование данных.
        /// </summary>
        public void Done()
        {
            // hash is assigned before HASHDone, so IsDone is true from here on and later Add calls
            // are rejected.
            this.hash = new byte[32];
            HASHDone(256, /*п.з. на длину хэшируемой битовой строки*/
                          this.hash,                /*п.з. на массив результата*/
                          32);

            // Hash and HashString hold the native result in reverse order. For example, a native
            // result starting 0x01 and ending 0x20 gives a HashString starting "20" and ending
            // "01".
            Array.Reverse(hash);
        }
        /// <summary>
        /// Хэш-значение в виде строки.
        /// </summary>
        public override string ToString()
        {
            // Returns null before Done.
            return this.HashString;
        }
        /// <summary>
        /// Хэширование завершено?
        /// </summary>
        public bool IsDone
        {
            get
            {
                if (this.hash != null)
                {
                    return true;
                }
                return false;
            }
        }

        public byte[] Hash
        {
            get
            {
                return this.hash;
            }
        }

        /// <summary>
        /// Хэш-значение в формате Hex-string.
        /// </summary>
        public string HashString
        {
            get
            {
                if (this.hash == null)
                {
                    return null;
                }

                StringBuilder s = new StringBuilder();
                foreach (byte i in this.hash)
                {
                    // "X2" gives two upper-case digits per byte, so a 32-byte hash yields 64
                    // characters.
                    s.Append(i.ToString("X2"));
                }
                return s.ToString();
            }
        }
        /// <summary>
        /// Общее количество обработанных байт.
        /// </summary>
        public ulong CountBytes
        {
            get
            {
                return streamConverter.TotalBytes;
            }
        }
        /// <summary>
        /// Количество байт для генерации события прогресса. 
        /// Чем больше размер - чем реже генерируется событие.
        /// </summary>
        public ulong BytesProgress
        {
            get
            {
                return streamConverter.BytesEvent;
            }
            set
            {
                streamConverter.BytesEvent = value;
            }
        }
        /// <summary>
        /// Сравнение двух хэшей.
        /// </summary>
        /// <param name="hash1">Первый хэш.</param>
        /// <param name="hash2">Второй хэш.</param>
        /// <returns>true - хэши равны; false - хэши не равны.</returns>
        public static bool Check(byte[] hash1, byte[] hash2)
        {
            // Null or empty arrays never compare equal, even to each other.
            if (hash1 == null || hash2 == null || hash1.Length != hash2.Length || hash1.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < hash1.Length; i++)
            {
                if (hash1[i] != hash2[i])
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Сравнение двух хэшей в формате hex-string.
        /// </summary>
        /// <param name="hash1">Первый хэш.</param>
        /// <param name="hash2">Второй хэш.</param>
        /// <returns>true - хэши равны; false - хэши не равны.</returns>
        public static bool Check(string hash1, string hash2)
        {
            // Unlike the byte overload, two null strings compare equal here. The comparison is
            // case-sensitive, so "0a" and "0A" differ.
            if (string.Compare(hash1,hash2) != 0)
            {
                return false;
            }                
            return true;
        }
        /// <summary>
        /// Конвертировать hash в hex-string.
        /// </summary>
        /// <param name="hash">Массив данных - hash-значения.</param>
        /// <returns>Hex-string.</returns>
        public static string ConvertHash(byte[] hash)
        {
            if (hash == null)
            {
                return null;
            }

            StringBuilder s = new StringBuilder();
            foreach (byte i in hash)
            {
                s.Append(i.ToString("X2"));
            }
            return s.ToString();
        }
        /// <summary>
        /// Конвертировать hash в массив данных.
        /// </summary>
        /// <param name="hash">Hex-string.</param>
        /// <returns>Массив данных - hash-значения.</returns>
        public static byte[] ConvertHash(string hash)
        {
            // A null string throws, and an odd length returns null. A pair that is not hex throws
            // FormatException from Convert.ToByte. For example, "0AFF" gives {0x0A, 0xFF}, and ""
            // gives an empty array.
            if (hash.Length % 2 != 0)
            {
                return null;
            }
            byte[] data = new byte[hash.Length/2];
            for (int i = 0; i < hash.Length; i+=2)
            {
                string v = hash.Substring(i, 2);
                data[i/2] = Convert.ToByte(v, 16);
            }
            return data;
        }

        #region Члены IDisposable

        /// <summary>
        /// If Done was never called, this closes the native sequence with a throwaway buffer. A
        /// second Done-style call is skipped once hash is set.
        /// </summary>
        public void Dispose()
        {
            if (this.hash == null)
            {
                HASHDone(256,       /*п.з. на длину хэшируемой битовой строки*/
                     new byte[32],  /*п.з. на массив результата*/
                     32);
            }
        }

        #endregion
    }
}
