/*
 * Tests each log source kind on its own and behind BHLogging: plain text, date-named text,
 * hash-chained text, date-named hash-chained text, XML and a database table. Every instance works
 * in its own GUID-named temp folder. MakeRecord is expected to return false on success, and true
 * with LastError set on failure. ChainHolds recomputes the hash chain that the hashed kinds write.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Melnotro.Components;
using Melnotro.Cryptography;
using Xunit;

namespace Security.Tests
{
    public class LoggingKindsTests
    {
        /// <summary>
        /// Separator between a record and its hash. Each hashed line ends with this mark followed
        /// by the hash text.
        /// </summary>
        private const string HashMark = " ||HASH: ";
        /// <summary>
        /// The trailing slash lets file names be appended with +.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName + "/";

        private static string Hash(string text)
        {
            using (var hash = new SOLVIZAHash(null))
            {
                hash.Add(Encoding.UTF8.GetBytes(text));
                hash.Done();
                return hash.HashString;
            }
        }

        [Fact]
        public void TextFileDateNamesFileByRussianDate()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The file name is checked in dd.MM.yyyy form while the thread runs in ru-RU. The
            // earlier culture is restored in finally.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                Assert.False(new TextFileDate(dir, "Work", "d").MakeRecord("запись"));
                Assert.Contains(" запись", File.ReadAllText(dir + "Work_" + DateTime.Today.ToString("dd.MM.yyyy") + ".log"));
                var missing = new TextFileDate("/nonexistent-dir/", "Work", "d");
                Assert.True(missing.MakeRecord("запись"));
                Assert.NotNull(missing.LastError);
                // Under en-US the record is still written without error, but the file name it uses
                // is not checked.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                Assert.False(new TextFileDate(dir, "Work", "d").MakeRecord("запись"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Each stored hash must equal the hash of the text before the mark joined with the
        /// previous line's hash. On the first line previous is null, which joins as an empty
        /// string.
        /// </summary>
        private static bool ChainHolds(string[] lines)
        {
            string previous = null;
            foreach (string line in lines)
            {
                // LastIndexOf splits at the final mark, so a message that contains the mark still
                // splits correctly.
                int mark = line.LastIndexOf(HashMark);
                string hash = line.Substring(mark + HashMark.Length);
                if (hash != Hash(line.Substring(0, mark) + previous))
                    return false;
                previous = hash;
            }
            return true;
        }

        [Fact]
        public void TextFileLoggingHashChainsLines()
        {
            string path = dir + "hash.log";
            var log = new TextFileLoggingHash(path, "h", "");
            foreach (string message in new[] { "first", "вторая", "third" })
                Assert.False(log.MakeRecord(message));
            string[] lines = File.ReadAllLines(path);
            Assert.Equal(3, lines.Length);
            Assert.True(ChainHolds(lines));
            // Changing one message makes its stored hash stop matching, so the chain fails.
            lines[1] = lines[1].Replace("вторая", "другая");
            Assert.False(ChainHolds(lines));
        }

        [Fact]
        public void TextFileDateHashChainsToNewestEarlierFile()
        {
            // Two earlier dated files are written. The new day's first line must chain to BBBB
            // from the newest of them, not to AAAA.
            File.WriteAllText(dir + "Journal_2020-01-01.log", "old" + HashMark + "AAAA\n");
            File.WriteAllText(dir + "Journal_2020-01-02.log", "newer" + HashMark + "BBBB\n");
            Assert.False(new TextFileDateHash(dir, "Journal", "dh").MakeRecord("сегодня"));
            string line = File.ReadAllLines(dir + "Journal_" + DateTime.Today.ToString("yyyy-MM-dd") + ".log").Single();
            // The first record of the day is hashed together with the last hash from the newest
            // earlier file.
            Assert.EndsWith(HashMark + Hash("сегодня" + "BBBB"), line);
            var missing = new TextFileDateHash("/nonexistent-dir/", "Journal", "dh");
            Assert.True(missing.MakeRecord("запись"));
            Assert.NotNull(missing.LastError);
        }

        /// <summary>
        /// Writes two records through log and reads them back through another object. initialize
        /// returns the record count, and element 0 of each next call equals the whole stored line.
        /// </summary>
        private static void ReadsBack(string path, IBHLogging log, Func<uint> initialize, Func<string[]> next)
        {
            Assert.False(log.MakeRecord("первая"));
            Assert.False(log.MakeRecord("вторая"));
            string[] lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            Assert.Equal((uint)lines.Length, initialize());
            foreach (string line in lines)
                Assert.Equal(line, next()[0]);
        }

        [Fact]
        public void TextRecordsReadBack()
        {
            var text = new TextFileLogging(dir + "plain.log", "t");
            // Writer and reader are separate instances on the same file. The reader's
            // InitializeStoreReader is called before ReadNextRecord.
            ReadsBack(dir + "plain.log", new TextFileLogging(dir + "plain.log", "t"), text.InitializeStoreReader, text.ReadNextRecord);
            var hash = new TextFileLoggingHash(dir + "hash.log", "h", "");
            ReadsBack(dir + "hash.log", new TextFileLoggingHash(dir + "hash.log", "h", ""), hash.InitializeStoreReader, hash.ReadNextRecord);
        }

        [Fact]
        public void XmlRecordsReadBack()
        {
            string path = dir + "log.xml";
            var log = new XMLFileLogging(path, "x");
            // On a file not yet written, ReadNextRecord returns null.
            Assert.Null(log.ReadNextRecord());
            Assert.False(log.MakeRecord("первая"));
            Assert.False(log.MakeRecord("вторая"));
            var reader = new XMLFileLogging(path, "x");
            // A fresh instance returns the messages in write order, then null after the last one.
            Assert.Equal("первая", reader.ReadNextRecord()[0]);
            Assert.Equal("вторая", reader.ReadNextRecord()[0]);
            Assert.Null(reader.ReadNextRecord());
        }

        [Fact]
        public void DbRecordInsertedIntoLogsTable()
        {
            // Uses SQLite through the Mono provider. The Logs table is created from the Logs.sql
            // file next to the DbLogging assembly before any record is written.
            string connection = "Data Source=" + dir + "log.db";
            DbProviderFactory factory = DbProviderFactories.GetFactory("Mono.Data.Sqlite");
            using (DbConnection cn = factory.CreateConnection())
            {
                cn.ConnectionString = connection;
                cn.Open();
                DbCommand create = cn.CreateCommand();
                create.CommandText = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(DbLogging).Assembly.Location), "Logs.sql"));
                create.ExecuteNonQuery();
                Assert.False(new DbLogging("Mono.Data.Sqlite", connection, "db").MakeRecord("запись"));
                DbCommand select = cn.CreateCommand();
                select.CommandText = "SELECT MessageName FROM Logs";
                // The message is stored in the MessageName column.
                Assert.Equal("запись", select.ExecuteScalar());
            }
            // A database file in a missing folder makes the record fail with LastError set.
            var bad = new DbLogging("Mono.Data.Sqlite", "Data Source=/nonexistent-dir/x.db", "db");
            Assert.True(bad.MakeRecord("запись"));
            Assert.NotNull(bad.LastError);
        }

        [Fact]
        public void OneRecordReachesEveryKind()
        {
            using (var logger = new BHLogging())
            {
                logger.LogSources.Add(new TextFileLogging(dir + "plain.log", "t"));
                logger.LogSources.Add(new TextFileLoggingHash(dir + "hash.log", "h", ""));
                logger.LogSources.Add(new XMLFileLogging(dir + "log.xml", "x"));
                // One MakeRecord on BHLogging writes the message into all three files. The using
                // block ends before the files are read.
                Assert.False(logger.MakeRecord("общая"));
            }
            foreach (string file in new[] { "plain.log", "hash.log", "log.xml" })
                Assert.Contains("общая", File.ReadAllText(dir + file));
        }
    }
}
