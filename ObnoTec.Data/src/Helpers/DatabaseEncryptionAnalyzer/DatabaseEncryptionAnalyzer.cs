/*
 * Classifies a SQLite file by trying to read it. It first tries to open the file without a
 * password through both SQLite libraries, then inspects the header, then optionally opens the file
 * with a supplied password as RC4 via System.Data.SQLite and as SQLCipher via
 * Microsoft.Data.Sqlite. AnalyzeDatabase returns a DatabaseInfo at the first decisive step. Each
 * probe helper swallows every exception and reports only success or failure. DatabaseInfo.ToString
 * formats the result.
 */
using System.IO;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ObnoTec.Helpers.DatabaseEncryptionAnalyzer
{
    // Тип шифрования
    public enum EncryptionType
    {
        None,           // Не зашифрована (plaintext)
        RC4Legacy,      // Зашифрована алгоритмом RC4
        SQLCipher,      // Зашифрована SQLCipher (AES)
        EncryptedUnknown // Зашифрована, но тип не определен
    }

    // Статус базы данных
    public enum DatabaseStatus
    {
        FileNotFound,
        AccessibleNoPassword,     // Открывается без пароля
        RequiresPassword,         // Требует пароль (RC4)
        RequiresSQLCipherPassword, // Требует пароль (SQLCipher)
        RequiresLegacyDecryption, // Требует расшифровки старым методом
        Corrupted                 // Повреждена
    }

    // Информация о базе данных
    public class DatabaseInfo
    {
        public string FilePath { get; set; }
        public EncryptionType EncryptionType { get; set; }
        public DatabaseStatus Status { get; set; }
        public bool PasswordVerified { get; set; } = false;
        public string DetectedPassword { get; set; }
        /// <summary>
        /// AnalyzeDatabase sets this status only when the supplied password opened the file through
        /// the RC4 probe.
        /// </summary>
        public bool RequiresMigration => Status == DatabaseStatus.RequiresLegacyDecryption;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"File: {Path.GetFileName(FilePath)}");
            sb.AppendLine($"Status: {Status}");
            sb.AppendLine($"Encryption type: {EncryptionType}");

            // The password is printed only after a probe has actually opened the file with it.
            if (PasswordVerified && !string.IsNullOrEmpty(DetectedPassword))
                sb.AppendLine($"Password: {DetectedPassword}");

            if (RequiresMigration)
                sb.AppendLine("⚠️ Requires migration from RC4 to SQLCipher");

            return sb.ToString();
        }
    }

    // Основной класс анализа
    public static class DatabaseEncryptionAnalyzer
    {
        // Анализ базы данных по пути к файлу
        public static DatabaseInfo AnalyzeDatabase(string filePath, string testPassword = null)
        {
            // The returned object always carries the path; EncryptionType keeps its default, None,
            // when the file is missing.
            var info = new DatabaseInfo { FilePath = filePath };

            if (!File.Exists(filePath))
            {
                info.Status = DatabaseStatus.FileNotFound;
                return info;
            }

            // The length drives two shortcuts: an empty file is reported as open and unencrypted
            // without being opened, and a file that fails to open but is under 512 bytes is
            // reported as corrupted rather than encrypted.
            long fileLength = new FileInfo(filePath).Length;

            // 1. Сначала проверяем, не зашифрована ли база (без пароля)
            if (fileLength == 0)
            {
                // Пустой файл - считаем не зашифрованной
                info.Status = DatabaseStatus.AccessibleNoPassword;
                info.EncryptionType = EncryptionType.None;
                return info;
            }

            // Пробуем открыть без пароля; сперва закрываем пул Microsoft.Data.Sqlite: проба второй библиотекой SQLite снимает его блокировки (Linux)
            SqliteConnection.ClearAllPools();
            // Microsoft.Data.Sqlite is tried only if System.Data.SQLite fails; either success ends
            // the analysis, so a readable file never has a password tested against it.
            if (TryOpenWithSystemSQLite(filePath) || TryOpenWithMicrosoftSqlite(filePath))
            {
                info.Status = DatabaseStatus.AccessibleNoPassword;
                info.EncryptionType = EncryptionType.None;
                return info;
            }

            // 2. База зашифрована или требует пароля
            if (fileLength < 512)
            {
                info.Status = DatabaseStatus.Corrupted;
                info.EncryptionType = EncryptionType.EncryptedUnknown;
                return info;
            }

            // Определяем тип шифрования
            bool isSQLCipher = IsSQLCipherDatabase(filePath);
            
            // With no plaintext magic, or with the magic followed by mostly non-printable bytes,
            // the file is labeled SQLCipher; otherwise, including a failed header read, it is
            // labeled as encrypted with an unknown method.
            if (isSQLCipher)
            {
                info.Status = DatabaseStatus.RequiresSQLCipherPassword;
                info.EncryptionType = EncryptionType.SQLCipher;
            }
            else
            {
                info.Status = DatabaseStatus.RequiresPassword;
                info.EncryptionType = EncryptionType.EncryptedUnknown;
            }

            // 3. Если передан пароль - проверяем его правильность
            if (!string.IsNullOrEmpty(testPassword))
            {
                // Сначала пробуем RC4 (старый метод)
                if (TryOpenWithRC4(filePath, testPassword))
                {
                    // RC4 is tried first, so a password that System.Data.SQLite accepts marks the
                    // file as legacy and flags it for migration, replacing the header-based guess.
                    info.Status = DatabaseStatus.RequiresLegacyDecryption;
                    info.EncryptionType = EncryptionType.RC4Legacy;
                    info.PasswordVerified = true;
                    info.DetectedPassword = testPassword;
                }
                // Затем пробуем SQLCipher
                else if (TryOpenWithSQLCipher(filePath, testPassword))
                {
                    // Reached only when the RC4 attempt failed; the header guess is confirmed with
                    // a verified password.
                    info.Status = DatabaseStatus.RequiresSQLCipherPassword;
                    info.EncryptionType = EncryptionType.SQLCipher;
                    info.PasswordVerified = true;
                    info.DetectedPassword = testPassword;
                }
            }

            // If a password was given but neither probe accepted it, the header-based status stays
            // and PasswordVerified remains false.
            return info;
        }

        // Пробуем открыть без пароля с помощью системного SQLite
        private static bool TryOpenWithSystemSQLite(string filePath)
        {
            try
            {
                var connStr = $"Data Source={filePath}";
                using (var connection = new SQLiteConnection(connStr))
                {
                    connection.Open();
                    using (var cmd = connection.CreateCommand())
                    {
                        // Opening a connection alone may not read the file; querying sqlite_master
                        // forces the first page to be read, so an encrypted or foreign file fails
                        // here.
                        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master;";
                        cmd.ExecuteScalar();
                    }
                }
                return true;
            }
            catch { return false; }
        }

        // Пробуем открыть без пароля с помощью Microsoft.Data.Sqlite
        private static bool TryOpenWithMicrosoftSqlite(string filePath)
        {
            try
            {
                // Same probe as the System.Data.SQLite one, run through the second library for
                // files the first could not read.
                var connStr = $"Data Source={filePath}";
                using (var connection = new SqliteConnection(connStr))
                {
                    connection.Open();
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master;";
                        cmd.ExecuteScalar();
                    }
                }
                return true;
            }
            catch { return false; }
        }

        // Пробуем открыть с паролем RC4 (System.Data.SQLite)
        private static bool TryOpenWithRC4(string filePath, string password)
        {
            try
            {
                // System.Data.SQLite applies its own built-in encryption when Password is set in
                // the connection string.
                var builder = new SQLiteConnectionStringBuilder
                {
                    DataSource = filePath,
                    Password = password
                };

                using (var connection = new SQLiteConnection(builder.ConnectionString))
                {
                    connection.Open();
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT name FROM sqlite_master LIMIT 1;";
                        cmd.ExecuteScalar();
                    }
                }
                return true;
            }
            catch { return false; }
        }

        // Пробуем открыть с паролем SQLCipher (Microsoft.Data.Sqlite)
        private static bool TryOpenWithSQLCipher(string filePath, string password)
        {
            try
            {
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = SQLCipherEncryptionHelper.DataSource(filePath),
                    Password = password
                };

                using (var connection = new SqliteConnection(builder.ToString()))
                {
                    connection.Open();
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT name FROM sqlite_master LIMIT 1;";
                        cmd.ExecuteScalar();
                    }
                }
                return true;
            }
            catch { return false; }
        }

        // Проверка наличия SQLite заголовка
        private static bool HasValidSQLiteHeader(string filePath)
        {
            try
            {
                // Files shorter than 16 bytes fail; only the first 13 bytes are compared with the
                // ASCII magic text.
                byte[] header = new byte[16];
                using (var fs = File.OpenRead(filePath))
                {
                    if (fs.Read(header, 0, 16) < 16)
                        return false;
                }

                string headerString = Encoding.ASCII.GetString(header, 0, 13);
                return headerString == "SQLite format";
            }
            catch { return false; }
        }

        // Улучшенная проверка на SQLCipher через анализ заголовка
        private static bool IsSQLCipherDatabase(string filePath)
        {
            try
            {
                byte[] header = new byte[32];
                // FileShare.ReadWrite lets the header be read while another handle has the file
                // open for writing.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fs.Read(header, 0, 32) < 32)
                        return false;
                }

                string headerString = Encoding.ASCII.GetString(header, 0, 13);
                
                if (headerString == "SQLite format")
                {
                    // Проверяем, нет ли читаемого текста после заголовка
                    int readableBytes = 0;
                    // Bytes 16 to 31 are counted as readable when printable ASCII or tab, LF or
                    // CR; for example, 10 readable bytes is not under 8, so the file is treated as
                    // not SQLCipher.
                    for (int i = 16; i < 32; i++)
                    {
                        if (header[i] >= 32 && header[i] <= 126 || header[i] == 9 || header[i] == 10 || header[i] == 13)
                            readableBytes++;
                    }
                    
                    // Обычная база имеет структуру заголовка, зашифрованная - бинарный шум
                    return readableBytes < 8;
                }

                // Any file without the plaintext magic counts as SQLCipher, while a file shorter
                // than 32 bytes or a read error returns false.
                return true;
            }
            catch { return false; }
        }
    }
}
