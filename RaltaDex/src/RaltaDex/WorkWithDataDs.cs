/*
 * Gives read access to a users table and a files table of a DataSet, and reaches a user's files
 * through the FK_Users_Files relation. The constructor rejects null tables, so the later methods
 * use both tables without null checks.
 */
using System;
using System.Data;

namespace RaltaDex
{
    public class WorkWithDataDs
    {
        /// <summary>
        /// Таблица Пользователи
        /// </summary>
        private DataTable users;

        /// <summary>
        /// Таблица Файлы
        /// </summary>
        private DataTable files;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="users">Таблица Пользователи объекта DataSet</param>
        /// <param name="files">Таблица Файлы объекта DataSet</param>
        public WorkWithDataDs(DataTable users, DataTable files)
        {
            if (users == null)
            {
                throw new Exception("Не указана таблица Пользователи");
            }

            if (files == null)
            {
                throw new Exception("Не указана таблица Файлы");
            }

            this.users = users;
            this.files = files;
        }

        public DataRowCollection GetAllUserData()
        {
            return this.users.Rows;
        }

        public DataRowCollection GetAllFilesData()
        {
            return this.files.Rows;
        }

        /// <summary>
        /// Only negative indexes are checked here. An index at or past the row count throws from
        /// the row collection instead.
        /// </summary>
        public DataRow GetUserData(int index)
        {
            if (index >= 0)
            {
                return users.Rows[index];
            }
            throw new Exception("Индекс не может быть отрицательным");
        }

        /// <summary>
        /// The FK_Users_Files relation must exist in the user row's DataSet; otherwise GetChildRows
        /// throws.
        /// </summary>
        public DataRow[] GetChildRowsFiles(DataRow user)
        {
            if (user != null)
            {
                return user.GetChildRows("FK_Users_Files");
            }
            throw new Exception("Ошибка. Входной параметр user имеет значение null");
        }
    }
}
