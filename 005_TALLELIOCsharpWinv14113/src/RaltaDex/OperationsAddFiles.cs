namespace RaltaDex
{
    internal enum OperationsAddFiles { File = 0, Files = 1, Folder = 2}
    internal enum OperationCreateEDS { NEWSIGN = 0, ADDNEWSIGN = 1 }
}
