using System;
using System.IO;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace ObnoTec.Helpers.DatabaseEncryptionAnalyzer
{
    /// <summary>
    /// Вспомогательный класс для расшифровки старых RC4 баз данных SQLite с помощью System.Data.SQLite
    /// </summary>
    public static class LegacySQLiteEncryptionHelper
    {
        /// <summary>
        /// Расшифровывает зашифрованную базу данных и сохраняет её в новый файл
        /// </summary>
        /// <param name="inputDbPath">Путь к исходной зашифрованной базе данных</param>
        /// <param name="outputPath">Путь к файлу для расшифрованной базы данных</param>
        /// <param name="password">Пароль для расшифровки (если требуется)</param>
        /// <returns>True если расшифровка успешна</returns>
        public static bool DecryptDatabaseFile(string inputDbPath, string outputPath, string password = null)
        {
            if (string.IsNullOrEmpty(inputDbPath))
                throw new ArgumentException("Input database path cannot be null or empty", nameof(inputDbPath));
            if (string.IsNullOrEmpty(outputPath))
                throw new ArgumentException("Output database path cannot be null or empty", nameof(outputPath));
            if (!File.Exists(inputDbPath))
                throw new FileNotFoundException("Input database file not found", inputDbPath);

            try
            {
                // Удаляем выходной файл, если он существует
                if (File.Exists(outputPath))
                    File.Delete(outputPath);

                // Создаем строку подключения для зашифрованной базы данных
                var builder = new SQLiteConnectionStringBuilder
                {
                    DataSource = inputDbPath,
                    Password = password,
                    JournalMode = SQLiteJournalModeEnum.Default
                };

                string encryptedConnectionString = builder.ConnectionString;

                // Подключаемся к зашифрованной базе данных
                using (var encryptedConnection = new SQLiteConnection(encryptedConnectionString))
                {
                    encryptedConnection.Open();

                    // Подключаемся к новой (расшифрованной) базе данных
                    using (var decryptedConnection = new SQLiteConnection($"Data Source={outputPath}"))
                    {
                        decryptedConnection.Open();

                        // Копируем структуру и данные
                        encryptedConnection.BackupDatabase(decryptedConnection, "main", "main", -1, null, 0);
                    }
                }

                Console.WriteLine($"Decrypted copy saved as: {outputPath}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error while saving decrypted copy: {ex.Message}");

                // Удаляем частично созданный файл в случае ошибки
                if (File.Exists(outputPath))
                {
                    try { File.Delete(outputPath); } catch { }
                }

                return false;
            }
        }

        /// <summary>
        /// Расшифровывает базу данных, используя существующее соединение
        /// </summary>
        /// <param name="connection">Существующее соединение с базой данных</param>
        /// <param name="outputPath">Путь для сохранения расшифрованной копии</param>
        /// <returns>True если расшифровка успешна</returns>
        public static bool DecryptDatabaseFile(SQLiteConnection connection, string outputPath = null)
        {
            if (connection == null || connection.State != System.Data.ConnectionState.Open)
                throw new ArgumentException("Connection must be valid and open", nameof(connection));
            outputPath = outputPath ?? Path.ChangeExtension(connection.FileName, ".decrypted.db");

            try
            {
                // Удаляем выходной файл, если он существует
                if (File.Exists(outputPath))
                    File.Delete(outputPath);

                // Создаем соединение с выходным файлом
                using (var decryptedConnection = new SQLiteConnection($"Data Source={outputPath}"))
                {
                    decryptedConnection.Open();

                    // Используем метод BackupDatabase для корректного копирования всех данных
                    // Этот метод создает целевую структуру, копирует таблицы, данные и схему
                    connection.BackupDatabase(decryptedConnection, "main", "main", -1, null, 0);
                }

                Console.WriteLine($"Decrypted copy saved as: {outputPath}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error while saving decrypted copy: {ex.Message}");

                // Удаляем частично созданный файл в случае ошибки
                if (File.Exists(outputPath))
                {
                    try { File.Delete(outputPath); } catch { }
                }

                return false;
            }
        }

        /// <summary>
        /// Проверяет, зашифрована ли база данных, выполняя тестовый запрос
        /// </summary>
        /// <param name="filePath">Путь к файлу базы данных</param>
        /// <returns>Информацию о статусе шифрования</returns>
        public static DatabaseEncryptionStatus CheckDatabaseEncryption(string filePath)
        {
            if (!File.Exists(filePath))
                return DatabaseEncryptionStatus.FileNotFound;

            // First, check by file header
            if (IsEncryptedByHeader(filePath))
                return DatabaseEncryptionStatus.Encrypted;

            try
            {
                // Try opening without password - if it works, it's not encrypted
                using (var connection = new SQLiteConnection($"Data Source={filePath}"))
                {
                    connection.Open();
                    // If the connection opened without a password, we can execute a query
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT name FROM sqlite_master LIMIT 1";
                        cmd.ExecuteScalar();
                    }
                    return DatabaseEncryptionStatus.NotEncrypted;
                }
            }
            catch (SQLiteException ex)
            {
                // If error contains these keywords, file is most likely encrypted
                if (ex.Message.Contains("file is encrypted") ||
                    ex.Message.Contains("not a database") ||
                    ex.ErrorCode == 26) // SQLITE_NOTADB
                {
                    return DatabaseEncryptionStatus.Encrypted;
                }
                return DatabaseEncryptionStatus.Corrupted;
            }
            catch (Exception)
            {
                return DatabaseEncryptionStatus.Unknown;
            }
        }

        /// <summary>
        /// Checks database encryption by examining the file header
        /// </summary>
        private static bool IsEncryptedByHeader(string filePath)
        {
            try
            {
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    if (fs.Length < 16) return false;
                    byte[] header = new byte[16];
                    fs.Read(header, 0, 16);
                    string headerStr = Encoding.ASCII.GetString(header);
                    return !headerStr.StartsWith("SQLite format 3");
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Статус шифрования базы данных
        /// </summary>
        public enum DatabaseEncryptionStatus
        {
            /// <summary>Файл не зашифрован</summary>
            NotEncrypted,
            /// <summary>Файл зашифрован</summary>
            Encrypted,
            /// <summary>Файл не найден</summary>
            FileNotFound,
            /// <summary>Файл поврежден</summary>
            Corrupted,
            /// <summary>Не удалось определить статус</summary>
            Unknown
        }
    }
}
