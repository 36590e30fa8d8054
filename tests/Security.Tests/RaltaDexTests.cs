/*
 * Exercises the signing flow end to end and several helpers. Sign builds a DataSet2 from
 * signatures over a timestamp, each file's name and content, and a general string that ties them
 * together. SaveAndRead writes that set to a .sign file through EDSWorker and loads it back. Check
 * verifies every signature with a fresh CMF context. SignFileTests share one TestData fixture
 * through the "data" collection, so those tests run one at a time against the same carrier. Each
 * constructor resets the carrier and makes its own work folder.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Melnotro.Crypto;
using Melnotro.Cryptography;
using RaltaDex;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Подпись, добавление подписи и проверка .sign: ядро окон CreationEDSForm и CheckEDSForm.
    /// </summary>
    [Collection("data")]
    public class SignFileTests
    {
        /// <summary>
        /// Shared collection fixture that supplies Dir, Carrier and P for locating the generated
        /// keys and certificates.
        /// </summary>
        private readonly TestData data;
        /// <summary>
        /// Unique folder for each test, because xUnit builds a new class instance per test.
        /// </summary>
        private readonly string work;
        /// <summary>
        /// All signing tests read and write settings under this one registry key.
        /// </summary>
        private readonly BHSettings.BHSettings settings = new BHSettings.BHSettings(BHSettings.StorageType.STORAGE_REGISTRY, @"HKEY_CURRENT_USER\Software\Melnotro Group\RaltaDex\SignTests");

        public SignFileTests(TestData data)
        {
            this.data = data;
            // Copies the user's container and certificate back onto the carrier.
            // AddSignerKeepsFirstSignature overwrites them with the alien pair, so without this a
            // later test would sign as the other user.
            data.ResetCarrier();
            // A GUID folder keeps each test's files.sign and sample files apart from other tests.
            work = Directory.CreateDirectory(Path.Combine(data.Dir, Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(Path.Combine(work, "sub"));
            File.WriteAllText(Path.Combine(work, "a.txt"), "первый файл");
            File.WriteAllText(Path.Combine(work, "sub", "b.txt"), "второй файл");
        }

        /// <summary>Подпись файлов, как CreationEDSForm.CreateEds; read - уже подписанный .sign.</summary>
        private DataSet2 Sign(DataSet read, string[] files)
        {
            DataSet2 ds = new DataSet2();
            if (read != null)
            {
                // Importing the earlier Users and Files rows appends the new signer to them.
                // ListFiles is not imported and is rebuilt from the files argument.
                foreach (DataRow row in read.Tables["Users"].Rows) ds.Users.ImportRow(row);
                foreach (DataRow row in read.Tables["Files"].Rows) ds.Files.ImportRow(row);
            }
            string certPath = Path.Combine(data.Carrier, "Certificate.der");
            // This serial links the user row to its Files rows through AddFilesRow.
            string serial = MyCertificateWork.GetSerialNumberCertificate(certPath);
            // Passed by ref to SOLVIZASign and never set here.
            bool stop = false;
            using (IPersonalStorage storage = new USBStorage(data.Carrier, TestData.Password, null))
            using (IBHMSignCreate signer = new SOLVIZASign(storage, null, ref stop))
            {
                // Stored as text in the user row. Check converts that text to a Unix timestamp
                // again, so the format must survive the round trip (see DateToTimestampBytes).
                string dateSign = DateTime.Now.ToString("dd.MM.yyyy H:mm:ss");
                signer.Add(MyConverter.ConvertDoubleToByteArray(MyConverter.ConvertToUnixTimestamp(dateSign)));
                // Hex text of the timestamp signature; it is checked later against the DateTime
                // column.
                string signString = MyConverter.BytesToString(signer.Done());
                DataSet2.UsersRow user = ds.Users.AddUsersRow("", serial, MyCertificateWork.GetNameUserCertificate(certPath),
                    Convert.ToBase64String(File.ReadAllBytes(certPath)), dateSign, signString, "", false);
                // Starts as null, and C# concatenation treats null as empty. With no files it
                // stays null, so the general signature covers only signString.
                string all = null;
                foreach (string fileName in files)
                {
                    ds.ListFiles.AddListFilesRow("", fileName, null);
                    // File names are signed as StrToByteArray bytes, and Check signs
                    // row["FileName"] with the same converter.
                    signer.Add(MyConverter.StrToByteArray(fileName));
                    string nameSign = MyConverter.BytesToString(signer.Done());
                    // Files are read from work plus a relative name such as sub\b.txt, which uses
                    // backslash separators.
                    signer.Add(File.ReadAllBytes(Path.Combine(work + "\\", fileName)));
                    string fileSign = MyConverter.BytesToString(signer.Done());
                    // Hex pieces are appended in files order. Check feeds the same pieces as
                    // separate byte arrays in child-row order.
                    all += nameSign + fileSign;
                    ds.Files.AddFilesRow(serial, fileName, nameSign, fileSign);
                }
                // One hex string is signed here, while Check adds the pieces separately. The two
                // match because hex concatenation equals byte concatenation, as
                // HexRoundTripAndConcatenation asserts.
                signer.Add(MyConverter.StringToBytes(all + signString));
                user.SignGeneral = MyConverter.BytesToString(signer.Done());
                // Marks all rows unchanged before the set is handed to EDSWorker.
                ds.AcceptChanges();
            }
            return ds;
        }

        /// <summary>
        /// Saves with one EDSWorker and reads with a fresh one built on an empty DataSet2, so the
        /// returned data comes only from the file. SaveData's error text becomes the assertion
        /// message, and a null state means the read succeeded.
        /// </summary>
        private DataSet SaveAndRead(DataSet2 ds, string file)
        {
            string error, state;
            Assert.True(new EDSWorker.EDSWorker(ds, settings, file).SaveData(out error), error);
            DataSet read = new EDSWorker.EDSWorker(new DataSet2(), settings, file).GetDataSign(out state);
            Assert.Null(state);
            return read;
        }

        /// <summary>Проверка подписей владельца, как CheckEDSForm.bgw_DoWork (общая, имён, данных, даты).</summary>
        private bool[] Check(DataSet ds, DataRow user)
        {
            IntPtr ctx;
            // The context is released at the end of Check, after every verifier built from it has
            // been disposed.
            CMF30NET.CMF30.CMFInitialize(out ctx);
            string schemas = data.P("Schemas");
            // Loads the signer's keys from the certificate stored in the user row, so verification
            // does not depend on what is on the carrier.
            CALDANIX.BHCertWorker.GetCertificateKeys(Convert.FromBase64String(user["Certificate"].ToString()), ctx, schemas);
            // Builds a verifier for the expected signature eds, feeds it data through add and
            // returns the result of Done.
            Func<byte[], Action<IBHMSignCheck>, bool> check = (eds, add) =>
            {
                using (IBHMSignCheck sign = new SOLVIZASign(ctx, null, eds, schemas, null))
                {
                    add(sign);
                    return sign.Done();
                }
            };
            // Only this user's Files rows, so with two signers each general signature is rebuilt
            // from its own rows.
            DataRow[] files = new WorkWithDataDs(ds.Tables["Users"], ds.Tables["Files"]).GetChildRowsFiles(user);
            // The pieces are added in the same order Sign used: each file's SignName and SignData,
            // then the timestamp signature.
            bool general = check(MyConverter.StringToBytes(user["SignGeneral"].ToString()), s =>
            {
                foreach (DataRow row in files)
                {
                    s.Add(MyConverter.StringToBytes(row["SignName"].ToString()));
                    s.Add(MyConverter.StringToBytes(row["SignData"].ToString()));
                }
                s.Add(MyConverter.StringToBytes(user["DateTimeSign"].ToString()));
            });
            bool date = check(MyConverter.StringToBytes(user["DateTimeSign"].ToString()),
                s => s.Add(MyConverter.ConvertDoubleToByteArray(MyConverter.ConvertToUnixTimestamp(user["DateTime"].ToString()))));
            // The result holds general, date, then name and data for each file in row order. With
            // two files that is six entries, and the last one is the content of the second file.
            var result = new[] { general, date }.Concat(files.SelectMany(row => new[]
            {
                check(MyConverter.StringToBytes(row["SignName"].ToString()), s => s.Add(MyConverter.StrToByteArray(row["FileName"].ToString()))),
                check(MyConverter.StringToBytes(row["SignData"].ToString()), s => { bool stop = false; s.Add(Path.Combine(work + "\\", row["FileName"].ToString()), ref stop); })
            })).ToArray();
            CMF30NET.CMF30.CMFUnInitialize(ref ctx);
            return result;
        }

        [Fact]
        public void SignSaveReadAndCheck()
        {
            string file = Path.Combine(work, "files.sign");
            // Copy detaches the read data from the worker that produced it.
            DataSet read = SaveAndRead(Sign(null, new[] { "a.txt", "sub\\b.txt" }), file).Copy();
            DataRow user = read.Tables["Users"].Rows[0];
            Assert.Equal("Иванов Иван", user["UserName"]);
            Assert.Equal(2, read.Tables["ListFiles"].Rows.Count);
            Assert.All(Check(read, user), Assert.True);

            // After appending "!" to sub\b.txt, only the last entry turns false. Names and stored
            // signatures are unchanged, and only the data check reads the file again.
            File.AppendAllText(Path.Combine(work, "sub", "b.txt"), "!");
            Assert.Equal(new[] { true, true, true, true, true, false }, Check(read, user));
        }

        [Fact]
        public void AddSignerKeepsFirstSignature()
        {
            string file = Path.Combine(work, "files.sign");
            DataSet first = SaveAndRead(Sign(null, new[] { "a.txt" }), file);
            // Puts the alien container and certificate on the carrier so the second Sign call
            // signs as another user. The constructor restores the original pair for the next test.
            File.Copy(data.P("alien.ccn"), Path.Combine(data.Carrier, "Container.ccn"), true);
            File.Copy(data.P("alien.der"), Path.Combine(data.Carrier, "Certificate.der"), true);
            DataSet both = SaveAndRead(Sign(first, new[] { "a.txt" }), file);
            // The first signer stays first and the new one is appended after it.
            Assert.Equal(new object[] { "Иванов Иван", "Alien User" }, both.Tables["Users"].Rows.Cast<DataRow>().Select(r => r["UserName"]).ToArray());
            foreach (DataRow user in both.Tables["Users"].Rows)
            {
                Assert.All(Check(both, user), Assert.True);
            }
        }

        [Fact]
        public void BrokenSignFileGivesErrorState()
        {
            string file = Path.Combine(work, "broken.sign");
            // Truncated XML that GetDataSign cannot parse.
            File.WriteAllText(file, "<RaltaDex><Signatures><Signature>");
            string state;
            Assert.Null(new EDSWorker.EDSWorker(new DataSet2(), settings, file).GetDataSign(out state));
            // On a parse failure GetDataSign returns null, and state names the file.
            Assert.Equal("Ошибка чтения файла " + file + ". Возможно файл поврежден.", state);
        }
    }

    public class ConverterTests
    {
        [Fact]
        public void HexRoundTripAndConcatenation()
        {
            // The bytes include 0x00 and 0xFF so the hex round trip covers both ends of the byte
            // range.
            byte[] a = { 0x00, 0xAB, 0x10 }, b = { 0xFF, 0x01 };
            Assert.Equal(a, MyConverter.StringToBytes(MyConverter.BytesToString(a)));
            Assert.Equal(a.Concat(b).ToArray(), MyConverter.StringToBytes(MyConverter.BytesToString(a) + MyConverter.BytesToString(b)));
        }

        [Fact]
        public void DateToTimestampBytes()
        {
            // 1 day + 1 hour + 5 s = 86400 + 3600 + 5 = 90005. The text is read as day.month.year
            // with no local offset applied.
            double t = MyConverter.ConvertToUnixTimestamp("02.01.1970 1:00:05");
            Assert.Equal(90005, t);
            // The timestamp bytes are exactly BitConverter's encoding of the double.
            Assert.Equal(BitConverter.GetBytes(90005d), MyConverter.ConvertDoubleToByteArray(t));
        }
    }

    public class MyLogsTests
    {
        /// <summary>
        /// A new GUID key on each call keeps the log tests from sharing values. It turns on both
        /// logs with the given paths.
        /// </summary>
        private static BHSettings.BHSettings Settings(string work, string error)
        {
            var settings = new BHSettings.BHSettings(BHSettings.StorageType.STORAGE_REGISTRY, @"HKEY_CURRENT_USER\Software\Melnotro Group\RaltaDex\" + Guid.NewGuid().ToString("N"));
            settings.SetValue("cbPathLogsJob", true);
            settings.SetValue("tbSettings_PathLogsWork", work);
            settings.SetValue("cbPathLogsError", true);
            settings.SetValue("tbSettings_PathLogsError", error);
            return settings;
        }

        [Fact]
        public void RecordsLandInBothLogs()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var logs = new MyLogs(Settings(Path.Combine(dir, "work.log"), Path.Combine(dir, "error.log")));
            bool isError, isJob;
            // A null return means both log paths were accepted.
            Assert.Null(logs.InitialLogs(out isError, out isJob));
            logs.WriteMessageInLogJob("работа");
            logs.WriteMessageInLogError("ошибка");
            Assert.Contains("работа", File.ReadAllText(Path.Combine(dir, "work.log")));
            Assert.Contains("ошибка", File.ReadAllText(Path.Combine(dir, "error.log")));
        }

        [Fact]
        public void MissingFolderIsNamed()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // The error log points into a folder that does not exist.
            var logs = new MyLogs(Settings(Path.Combine(dir, "work.log"), "/nonexistent-dir/error.log"));
            bool isError, isJob;
            string state = logs.InitialLogs(out isError, out isJob);
            // State names the bad path. Only the error log is disabled, and the job log stays on.
            Assert.Contains("/nonexistent-dir/error.log", state);
            Assert.False(isError);
            Assert.True(isJob);
        }
    }

    public class WorkerAndTreeTests
    {
        [Fact]
        public void AbortEndsRunningWork()
        {
            var worker = new AbortableBackgroundWorker();
            var started = new ManualResetEvent(false);
            var completed = new ManualResetEvent(false);
            bool cancelled = false;
            // The worker sleeps forever, so only Abort can end it.
            worker.DoWork += (s, e) => { started.Set(); Thread.Sleep(Timeout.Infinite); };
            worker.RunWorkerCompleted += (s, e) => { cancelled = e.Cancelled; completed.Set(); };
            worker.RunWorkerAsync();
            Assert.True(started.WaitOne(5000));
            worker.Abort();
            // The 5000 ms waits keep a failed abort from hanging the test.
            Assert.True(completed.WaitOne(5000));
            Assert.True(cancelled);
        }

        [Fact]
        public void TreeListsAndReadsTickedFiles()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "b");
            var tree = new TreeView();
            // The trailing backslash is part of the root path given to CreateTree.
            MyTreeView.CreateTree(tree, dir + "\\");
            TreeNode root = tree.Nodes[0];
            MyTreeView.EnumerateDirectory(root);
            // Enumeration lists folders before files.
            Assert.Equal(new[] { "sub", "a.txt" }, root.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
            // Nothing is ticked yet, so this is false.
            Assert.False(MyTreeView.CheckChooseFiles());
            // Sub is enumerated before ticking so that b.txt exists as a child node.
            MyTreeView.EnumerateDirectory(root.Nodes[0]);
            MyTreeView.CheckAllChildren(root.Nodes[0], true);
            root.Nodes[1].Checked = true;
            Assert.True(MyTreeView.CheckChooseFiles());
            // Returns relative paths with '/', and the subfolder's files come before the root's.
            Assert.Equal(new[] { "sub/b.txt", "a.txt" }, MyTreeView.ReadCheckFiles());
        }
    }
}
