namespace SuperBulkCopyExample
{
    using System;
    using GalteZa;
    using GalteZa.Common;

    /// <summary>
    /// The library's example: does a host program's part and no more.
    /// example about | repository | backup SERVER DATABASE QUERY FILE RESTORETABLE | preview FILE
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0].ToLower() : "")
            {
                case "about":
                    new frmAbout().ShowDialog();
                    return 0;
                case "repository":
                    new frmRepositoryHost().ShowDialog();
                    return 0;
                case "backup":
                    return BackupAndRestore(args[1], args[2], args[3], args[4], args[5]) ? 0 : 1;
                case "preview":
                    return Preview(args[1]) ? 0 : 1;
                default:
                    Console.WriteLine("example about | repository | backup SERVER DATABASE QUERY FILE RESTORETABLE | preview FILE");
                    return 2;
            }
        }

        private static DLDataTablePacker NewPacker(string server, string database, string file)
        {
            return new DLDataTablePacker
            {
                Pw = new DLProjectWrapper(new DLLogger(DLLogger.LogDataType_Enum.Text)),
                SqlConnectionSettings = new SQLLibConnectionSettings { Server_Address = server, Database_Name = database, User_Name = "sa", User_Password = "sa" },
                OutputFile = file,
            };
        }

        private static bool BackupAndRestore(string server, string database, string query, string file, string restoreTable)
        {
            using (var backup = NewPacker(server, database, file))
            {
                backup.SqlQuery = query;
                backup.SqlToFileAsync().Wait();
                Console.WriteLine($"Backup of [{query}] to {file}: {backup.Stats.Rows} rows, {backup.Stats.FileSize} bytes {backup.SqlToFileLastMessage}");
                if (backup.SqlToFileLastMessage != "")
                {
                    return false;
                }
            }

            using (var restore = NewPacker(server, database, file))
            {
                restore.OutputTable = restoreTable;
                var restored = restore.FileToSql();
                Console.WriteLine($"Restore of {file} into [{restoreTable}]: {restore.Stats.Rows} rows {restore.FileToSqlLastMessage}");
                return restored;
            }
        }

        private static bool Preview(string file)
        {
            using (var preview = NewPacker("", "", file))
            {
                preview.PreviewMode = true;
                var previewed = preview.FileToSql();
                if (preview.PreviewDataTable == null)
                {
                    return false;
                }

                Console.WriteLine(preview.RestoreSchemaPreview);
                foreach (System.Data.DataRow row in preview.PreviewDataTable.Rows)
                {
                    Console.WriteLine(string.Join(" | ", row.ItemArray));
                }

                return previewed;
            }
        }
    }
}
