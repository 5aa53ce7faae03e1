using System;
using System.Data.SQLite;
using System.IO;
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using ObnoTec.Helpers.DatabaseEncryptionAnalyzer;

namespace ObnoTec.Helpers
{
    /// <summary>
    /// Helper class for database migration from RC4 (SQLite.Interop.dll) to SQLCipher (e_sqlite3.dll)
    /// </summary>
    public static class DatabaseMigrator
    {
        /// <summary>
        /// Performs database migration from RC4 to SQLCipher (AES-256) encryption.
        /// </summary>
        /// <param name="databaseFile">Path to the encrypted database file</param>
        /// <param name="legacyPassword">Current password for opening the RC4 encrypted database</param>
        /// <param name="newPassword">New password for SQLCipher encryption (derived from Master Key)</param>
        /// <param name="logger">Optional logger function for migration progress messages</param>
        /// <returns>The new password used for SQLCipher encryption</returns>
        public static string Migrate(string databaseFile, string legacyPassword, string newPassword, Action<string> logger = null)
        {
            // Локальный метод для логирования
            void Log(string message)
            {
                logger?.Invoke(message);
                Debug.WriteLine(message, "DatabaseMigrator");
            }

            if (string.IsNullOrEmpty(newPassword))
            {
                throw new ArgumentNullException(nameof(newPassword), "newPassword must be provided. It should be a password derived from Master Key, not a random password.");
            }
            
            Log("Using provided password for SQLCipher migration (derived from Master Key)");

            string secureFile = Path.ChangeExtension(databaseFile, ".secure.db");
            string backupFile = $"{databaseFile}.backup_{DateTime.Now:yyyyMMdd_HHmmss}";
            string tempPlainFile = Path.GetTempFileName();

            try
            {
                Log($"Opening old encrypted database...");

                // 1. Открываем старую БД (SQLite.Interop.dll, RC4) с паролем legacyPassword
                var legacyBuilder = new SQLiteConnectionStringBuilder
                {
                    DataSource = databaseFile,
                    Password = legacyPassword
                };

                using (SQLiteConnection legacyConnection = new SQLiteConnection(legacyBuilder.ConnectionString))
                {
                    legacyConnection.Open();

                    // 2. Делаем копию в открытом SQLite (без шифрования)
                    using (SQLiteConnection plainConnection = new SQLiteConnection($"Data Source={tempPlainFile}"))
                    {
                        plainConnection.Open();
                        legacyConnection.BackupDatabase(plainConnection, "main", "main", -1, null, 0);
                    }
                }

                Log("Encrypting to SQLCipher...");

                // 3. Шифруем копию в secureFile (SQLCipher, AES-256) с паролем newPassword
                SQLCipherEncryptionHelper.EncryptDatabase(tempPlainFile, secureFile, newPassword);

                Log("Validating migrated database...");

                // 4. Проверяем, что secureFile открывается корректно с паролем newPassword
                if (ValidateMigratedDatabase(secureFile, newPassword))
                {
                    // 5. Закрываем все соединения перед заменой файла
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    
                    // Очищаем пулы соединений
                    SQLiteConnection.ClearAllPools();
                    SqliteConnection.ClearAllPools();

                    // 6. Сначала переименовываем оригинальный файл в бэкап
                    // Старая база остаётся как есть - пароль legacyPassword работает для неё
                    File.Replace(secureFile, databaseFile, backupFile, true);

                    Log($"Migration completed successfully!");
                    Log($"Backup of old database: {backupFile}");

                    // Возвращаем новый пароль, который был использован для SQLCipher
                    return newPassword;
                }
                else
                {
                    throw new InvalidOperationException("Validation of migrated database failed");
                }
            }
            catch (Exception ex)
            {
                Log($"Error during migration: {ex.Message}");

                // Восстановление: если бэкап существует, а основной файл восстановить
                if (File.Exists(backupFile) && !File.Exists(databaseFile))
                {
                    File.Move(backupFile, databaseFile);
                }

                throw;
            }
            finally
            {
                // Удаляем временные файлы (пул держит secureFile и после неудачной проверки)
                SqliteConnection.ClearAllPools();
                if (File.Exists(tempPlainFile))
                    File.Delete(tempPlainFile);
                if (File.Exists(secureFile))
                    File.Delete(secureFile);
            }
        }

        /// <summary>
        /// Validates that migration was successful
        /// </summary>
        private static bool ValidateMigratedDatabase(string secureFile, string password)
        {
            try
            {
                using (SqliteConnection conn = new SqliteConnection($"Data Source={SQLCipherEncryptionHelper.DataSource(secureFile)};Password={password}"))
                {
                    conn.Open();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table';";
                        int tableCount = Convert.ToInt32(cmd.ExecuteScalar());
                        return tableCount > 0;
                    }
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
