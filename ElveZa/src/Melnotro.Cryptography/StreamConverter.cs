using System.IO;
using System.Threading;

namespace Melnotro.Cryptography
{
    /// <summary>
    /// Делегат прогресса, возникающий когда поток выполнил работу и готов к новым данным.
    /// </summary>
    /// <param name="bytes">Количество обработанных байт.</param>
    public delegate void BlockFinish(ulong bytes);
    /// <summary>
    /// Блочный конвертер.
    /// </summary>
    public class StreamConverter : IStreamConverter
    {
        /// <summary>
        /// Делегат события, возникающий при добавлении данных.
        /// </summary>
        /// <param name="data">Добавленные данные.</param>
        public delegate void AddBlock(byte[] data);
        /// <summary>
        /// Событие, возникающее для добавления блока данных.
        /// </summary>
        public event AddBlock BlockConverter;
        /// <summary>
        /// Событие, возникающее по окончании [BytesEvent] байт.
        /// </summary>
        public event BlockFinish BlockFinished;

        /// <summary>
        /// _bytes is the running total; _byteBuffer counts bytes since the last BlockFinished,
        /// measured against the period _byteEvent.
        /// </summary>
        private ulong _bytes = 0;
        private ulong _byteEvent, _byteBuffer;

        public StreamConverter()
        {
            _bytes = 0;
            _byteEvent = 0;
            _byteBuffer = 0;
        }

        /// <summary>
        /// Добавление обработанных байт.
        /// </summary>
        /// <param name="bytes">Количество обработанных байт.</param>
        private void AddBytes(ulong bytes)
        {
            _bytes += bytes;
            // A BytesEvent of 0 disables progress events, though the total is still counted.
            if (_byteEvent > 0)
            {
                _byteBuffer += bytes;
                if (_byteBuffer >= _byteEvent)
                {
                    if (BlockFinished != null)
                    {
                        BlockFinished(_bytes);
                    }
                    // Only the remainder carries over, and one large block fires at most one
                    // event. With a period of 100: four 32-byte blocks give 128 bytes, one event,
                    // and 28 left over. A single 250-byte block gives one event and 50 left over.
                    _byteBuffer %= _byteEvent;
                }
            }

        }

        /// <summary>
        /// Добавить блок.
        /// </summary>
        /// <param name="data">Блок данных.</param>
        public void Add(byte[] data)
        {
            // оповестить о поступлении нового блока
            if (BlockConverter != null)
            {
                // The handler runs before the bytes are counted, so a throwing handler leaves
                // TotalBytes unchanged. With no handler, a null block throws on data.Length.
                BlockConverter(data);
            }
            // добавить количество принятых байтов
            AddBytes((ulong)data.Length);
        }
        /// <summary>
        /// Обработать данные из файла.
        /// </summary>
        /// <param name="fileInput">Файл с данными.</param>
        /// <param name="blockSize">Размер блока.</param>
        /// <param name="ev">Указатель на событие паузы.</param>
        /// <param name="stopStream">Возможность досрочного прерывания обработки файла.</param>
        public void Add(string fileInput, uint blockSize, ManualResetEvent ev, ref bool stopStream)
        {
            using (BinaryReader input = new BinaryReader(File.Open(fileInput, FileMode.Open, FileAccess.Read)))
            {
                bool isEvent;
                do
                {
                    // ReadBytes returns fewer than blockSize bytes only at end of file. If the
                    // length is an exact multiple of blockSize, the last read is empty, adds
                    // nothing and ends the loop.
                    byte[] buffer = input.ReadBytes((int)blockSize);
                    if (buffer.Length > 0)
                    {
                        Add(buffer);
                    }
                    if (buffer.Length != blockSize)
                    {
                        break;
                    }
                    if (ev == null)
                    {
                        isEvent = true;
                    }
                    else
                    {
                        // WaitOne blocks while ev is reset, which pauses the reading. stopStream
                        // is checked only after the wait returns.
                        isEvent = ev.WaitOne();
                    }
                }
                while (isEvent && !stopStream);
            }
                
        }

        /// <summary>
        /// Общее количество обработанных байт.
        /// </summary>
        public ulong TotalBytes
        {
            get
            {
                return this._bytes;
            }
        }
        /// <summary>
        /// Период вызова события количества обработанных байт [BlockFinished].
        /// </summary>
        public ulong BytesEvent
        {
            get
            {
                return this._byteEvent;
            }
            set
            {
                this._byteEvent = value;
                // Changing the period restarts the count toward the next event.
                this._byteBuffer = 0;
            }
        }
    }
}
