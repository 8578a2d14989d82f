using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>
    /// Appends text in the background, in order, and rolls the file by size: name.log becomes
    /// name.1.log, name.1.log becomes name.2.log, and so on up to maxOldFileCount old files.
    /// Errors go to onError. tempPath goes unused: the file is appended in place.
    /// </summary>
    public class AsyncRollingFile
    {
        private readonly string _filePath;
        private readonly int _maxOldFileAgeInDays;
        private readonly int _maxOldFileCount;
        private readonly long _maxFileSize;
        private readonly Action<Exception> _onError;
        private readonly Queue<string> _queue = new Queue<string>();
        private Task _writer = Task.CompletedTask;
        private bool _writing;

        public AsyncRollingFile(string filePath, int maxOldFileAgeInDays, int maxOldFileCount, int maxFileSizeInMb, string tempPath, Action<Exception> onError)
        {
            _filePath = Path.GetFullPath(filePath);
            _maxOldFileAgeInDays = maxOldFileAgeInDays;
            _maxOldFileCount = maxOldFileCount;
            _maxFileSize = maxFileSizeInMb * 1024L * 1024L;
            _onError = onError;
        }

        /// <summary>
        /// Queues the text and returns at once; the task ends once the text is written.
        /// </summary>
        public Task AppendAsync(string text)
        {
            lock (_queue)
            {
                _queue.Enqueue(text);
                if (!_writing)
                {
                    _writing = true;
                    _writer = Task.Run(WriteQueued);
                }

                return _writer;
            }
        }

        /// <summary>
        /// The task ends once every text queued so far is written.
        /// </summary>
        public Task FlushAsync()
        {
            lock (_queue)
            {
                return _writer;
            }
        }

        private void WriteQueued()
        {
            while (true)
            {
                string[] texts;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        _writing = false;
                        return;
                    }

                    texts = _queue.ToArray();
                    _queue.Clear();
                }

                // One text at a time, so each is checked against the size limit.
                foreach (var text in texts)
                {
                    try
                    {
                        Write(text);
                    }
                    catch (Exception ex)
                    {
                        _onError(ex);
                    }
                }
            }
        }

        private void Write(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            var file = new FileInfo(_filePath);
            if (file.Exists && file.Length > 0 && file.Length + Encoding.UTF8.GetByteCount(text) > _maxFileSize)
            {
                Roll();
            }

            File.AppendAllText(_filePath, text);
        }

        private void Roll()
        {
            if (_maxOldFileCount <= 0)
            {
                File.Delete(_filePath);
                return;
            }

            File.Delete(OldFilePath(_maxOldFileCount));
            for (var i = _maxOldFileCount - 1; i >= 1; i--)
            {
                if (File.Exists(OldFilePath(i)))
                {
                    File.Move(OldFilePath(i), OldFilePath(i + 1));
                }
            }

            File.Move(_filePath, OldFilePath(1));

            var oldest = Clock.DateTimeUtcNow().AddDays(-_maxOldFileAgeInDays);
            for (var i = 1; i <= _maxOldFileCount; i++)
            {
                if (File.Exists(OldFilePath(i)) && File.GetLastWriteTimeUtc(OldFilePath(i)) < oldest)
                {
                    File.Delete(OldFilePath(i));
                }
            }
        }

        private string OldFilePath(int index)
        {
            return Path.Combine(Path.GetDirectoryName(_filePath),
                $"{Path.GetFileNameWithoutExtension(_filePath)}.{index}{Path.GetExtension(_filePath)}");
        }
    }
}
