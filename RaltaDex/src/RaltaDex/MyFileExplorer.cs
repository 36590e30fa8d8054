/*
 * Builds a lazily loaded folder tree in a Windows Forms TreeView and collects the files the user
 * checked in it. CreateTree adds the root node with one empty placeholder child so that it shows
 * as expandable. EnumerateDirectory replaces a node's placeholder with its real subfolders, each
 * with its own placeholder, and its files. ReadCheckAllChildrenFiles walks the checked nodes and
 * appends root-relative paths to checkedFiles, which the CheckedFiles setter clears; node paths
 * come from TreeNode.FullPath, so they are only as absolute as the root text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace RaltaDex
{
    public class MyFileExplorer
    {
        private List<string> checkedFiles = new List<string>();
     
        private TreeNode rootTreeNode;

        /// <summary>
        /// This field is set only by CheckChooseFiles, through the HasChosenFiles setter.
        /// </summary>
        private bool checkChooseFiles;

        // Получить корневой элемент
        public TreeNode GetRootTreeNode()
        {
            return rootTreeNode;
        }


        // Создаем дерево
        public bool CreateTree(TreeView trv, string catalog)
        {
            bool result = false;

            try
            {
                // очистка treeView
                trv.Nodes.Clear();

                TreeNode trnMyRoot = new TreeNode(catalog);

                // The root is kept because collected paths are cut at the length of its FullPath.
                rootTreeNode = trnMyRoot;
                // указываем корневой элемент для TreeView
                // для папки
                trnMyRoot.ImageIndex = 0;
                trnMyRoot.SelectedImageIndex = 0;
                trnMyRoot.Text = catalog;
                // добавляем заглушку
                trnMyRoot.Nodes.Add("");
                // определяем корневой узел как TreeView
                trv.Nodes.Add(trnMyRoot);

                result = true;
            }
            #region catch
            catch (Exception)
            {
                // Any failure is reported only through the false return.
                result = false;
            } 
            #endregion

            return result;
        }

        // перечисляем все папки и файлы в наследуемом каталоге
        public TreeNode EnumerateDirectory(TreeNode parentNode)
        {
            // Assumes the first child is still the placeholder added when the node was created, so
            // each node must be enumerated once. Subfolders are added first, then files with image
            // index 1. Errors such as access denied are swallowed, and the node keeps whatever was
            // added before the failure.
            try
            {
                // папка для просмотра
                DirectoryInfo directory = new DirectoryInfo(parentNode.FullPath);
                // удаляем список заглушек
                parentNode.Nodes[0].Remove();

                // получаем все папки в текущей папке
                foreach (DirectoryInfo childDirectory in directory.GetDirectories())
                {
                    // добавляем в текущий узел
                    TreeNode trnSubNode = new TreeNode() { Text = childDirectory.Name };
                    // добавляем заглушку
                    trnSubNode.Nodes.Add("");
                    // добавляем в текущий узел
                    parentNode.Nodes.Add(trnSubNode);
                }

                // получаем список файлов в текущей папке
                foreach (FileInfo file in directory.GetFiles())
                {
                    TreeNode trnSubNode = new TreeNode()
                    {
                        Text = file.Name,
                        ImageIndex = 1,
                        SelectedImageIndex = 1
                    };
                    // добавляем в текущий каталог
                    parentNode.Nodes.Add(trnSubNode);
                }
            }
            #region catch
            catch (Exception)
            {
            } 
            #endregion

            return parentNode;
        }

        /// <summary>
        /// Чтение файлов или каталогов
        /// </summary>
        /// <param name="tn">Точка входа</param>
        public void ReadCheckAllChildrenFiles(TreeNode tn)
        {
            try
            { // если ЕСТЬДЕТИ
                // Every level is visited whether or not it is checked, so checked nodes deep under
                // unchecked folders are still found.
                foreach (TreeNode node in tn.Nodes)
                {
                    // если текущий элемент - ФАЙЛ, то записываем
                    if (node.Checked)
                    {
                        // Files are stored relative to the root: with root "D:\Work" and node
                        // "D:\Work\a\b.txt", the entry is "\a\b.txt".
                        if (CheckFile(node))
                        {
                            // Добавляем в массив МасCheckFiles(строка "D:\В\А\Фывава\Фывава\Release\Новый\Новый.v.csv")
                            // получаем путь отностительно корня дерева(в нашем случае относительно MyEDS_Files)
                            checkedFiles.Add(Path.GetFullPath(node.FullPath).Substring(rootTreeNode.FullPath.Length));
                        }
                        else if (node.Nodes.Count == 0)
                        {
                            // A checked node that is not an existing file and has no children is
                            // scanned from disk. This covers an expanded empty folder and also a
                            // checked placeholder, whose FullPath is its parent folder plus a
                            // trailing separator, so an unexpanded folder is read in full.
                            ScanDirectories(new DirectoryInfo(node.FullPath));
                        }
                    }

                    ReadCheckAllChildrenFiles(node);
                }
            }
            #region catch
            catch (Exception es)
            {
                throw es;
            } 
            #endregion
        }


        /// <summary>
        /// Проверка наличия выбранных файлов в списке файлов
        /// </summary>
        /// <param name="tn">Точка входа</param>
        public void CheckChooseFiles(TreeNode tn)
        {
            // This method only ever sets HasChosenFiles to true, so the caller must clear it
            // beforehand to get a fresh answer.
            foreach (TreeNode vTrn in tn.Nodes)
            {
                if (vTrn.Checked)
                {
                    HasChosenFiles = true;
                }
                
                CheckChooseFiles(vTrn);
            }
        }

        public bool HasChosenFiles
        {
            get
            {
                return checkChooseFiles;
            }
            set
            {
                checkChooseFiles = value;
            }
        }


        public string[] CheckedFiles
        {
            get
            {
                return checkedFiles.ToArray();
            }
            // Any assignment, including null, discards the current list, and the assigned value
            // itself is ignored.
            set
            {
                // Сбрасываем список файлов
                checkedFiles = new List<string>();
            }
        }

        private bool CheckFile(TreeNode trn)
        {
            return File.Exists(trn.FullPath);
        }



        private void ScanDirectories(DirectoryInfo directory)
        {
            try
            {
                FileInfo[] fileInfos = directory.GetFiles();
                foreach (FileInfo fileInfo in fileInfos)
                {
                    // Files are stored in the same root-relative form as checked file nodes, and
                    // subfolders are walked recursively.
                    this.checkedFiles.Add(fileInfo.FullName.Substring(this.rootTreeNode.FullPath.Length));
                }
                DirectoryInfo[] directoryInfos = directory.GetDirectories();
                foreach (DirectoryInfo directoryInfo in directoryInfos)
                {
                    this.ScanDirectories(directoryInfo);
                }
            }
            #region catch
            catch (Exception ex)
            {
                throw ex;
            } 
            #endregion
        }




        /// <summary>
        /// Deletes every file under the folder, clearing the read-only flag first so the delete is
        /// not refused. The folders themselves are left in place.
        /// </summary>
        public void RemoveDirectories(DirectoryInfo directory)
        {
            try
            {
                FileInfo[] FileInfos = directory.GetFiles();
                foreach (FileInfo fileInfo in FileInfos)
                {
                    fileInfo.IsReadOnly = false;
                    fileInfo.Delete();
                }
                DirectoryInfo[] DirectoryInfos = directory.GetDirectories();
                foreach (DirectoryInfo directoryInfo in DirectoryInfos)
                {
                    this.RemoveDirectories(directoryInfo);
                }
            }
            #region catch
            catch (Exception ex)
            {
                throw ex;
            } 
            #endregion
        }

                
    }
}
