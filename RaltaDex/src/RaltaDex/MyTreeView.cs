/*
 * Static facade over a single MyFileExplorer. CreateTree makes a new explorer for each tree, and
 * every other member except CheckAllChildren uses it, so they fail with a null reference until
 * CreateTree has run. Creating a new tree discards the previously collected files.
 */
using System.Windows.Forms;

namespace RaltaDex
{
    public static class MyTreeView
    {
        static MyFileExplorer myFileExplorer;
        

        /// <summary>
        /// Sets every descendant to bCheck, including the placeholder children of unexpanded
        /// folders.
        /// </summary>
        public static void CheckAllChildren(TreeNode tn, bool bCheck)
        {
            foreach (TreeNode vTrn in tn.Nodes)
            {
                vTrn.Checked = bCheck;
                if (vTrn.Nodes.Count > 0)
                {
                    CheckAllChildren(vTrn, bCheck);
                }
            }
        }

        public static bool CheckChooseFiles()
        {
            myFileExplorer.HasChosenFiles = false;
            myFileExplorer.CheckChooseFiles(myFileExplorer.GetRootTreeNode());
            return myFileExplorer.HasChosenFiles;
        }


        public static void EnumerateDirectory(TreeNode trn)
        {
            myFileExplorer.EnumerateDirectory(trn);   
        }


        public static void CreateTree(TreeView trv, string catalog)
        {
            myFileExplorer = new MyFileExplorer();
            myFileExplorer.CreateTree(trv, catalog);
            
        }

        public static string[] ReadCheckFiles()
        {
           
            // Assigning null clears the list, so each call returns only the current selection.
            myFileExplorer.CheckedFiles = null;
         
            
            myFileExplorer.ReadCheckAllChildrenFiles(myFileExplorer.GetRootTreeNode());
            return myFileExplorer.CheckedFiles;
            
           
        }
        
    }
}
