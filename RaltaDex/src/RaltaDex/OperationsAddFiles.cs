namespace RaltaDex
{
    /// <summary>
    /// Explicit values tie members to integer indices; reordering them changes stored values.
    /// </summary>
    internal enum OperationsAddFiles { File = 0, Files = 1, Folder = 2}
    internal enum OperationCreateEDS { NEWSIGN = 0, ADDNEWSIGN = 1 }

    /// <summary>
    /// Операция, для которой запрашивается аутентификация (0 - файлы из дерева рабочей папки).
    /// </summary>
    public static class OperationAuthentification
    {
        public enum Operation { SignFiles = 0, AddSignFiles = 1 }
    }
}
