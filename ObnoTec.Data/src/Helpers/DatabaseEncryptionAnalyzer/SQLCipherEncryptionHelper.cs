/*
 * Re-encrypts an unencrypted SQLite file into a new SQLCipher file by copying it object by object
 * through Microsoft.Data.Sqlite. EncryptDatabase creates each table from its stored CREATE
 * statement and copies its rows. It then replays index, view and trigger SQL.
 * VerifyEncryptedDatabase reopens a result with a password. Both build the encrypted connection
 * from DataSource, so the same cipher settings are used for writing and reading.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace ObnoTec.Helpers.DatabaseEncryptionAnalyzer
{
    /// <summary>
    /// Вспомогательный класс для шифрования существующей базы данных SQLCipher
    /// </summary>
    public static class SQLCipherEncryptionHelper
    {
        /// <summary>
        /// Источник данных со схемой SQLCipher 4 (без неё SQLite3 Multiple Ciphers шифрует ChaCha20)
        /// </summary>
        public static string DataSource(string dbPath) => $"file:{Uri.EscapeDataString(dbPath)}?cipher=sqlcipher&legacy=4";

        /// <summary>
        /// Шифрует существующую незашифрованную базу данных в SQLCipher
        /// </summary>
        /// <param name="sourceDbPath">Путь к исходной базе данных</param>
        /// <param name="targetDbPath">Путь к целевой зашифрованной базе данных</param>
        /// <param name="password">Пароль для шифрования</param>
        public static void EncryptDatabase(string sourceDbPath, string targetDbPath, string password)
        {
            // Only the source path is checked; a missing target directory surfaces later as an
            // exception from Open.
            if (!File.Exists(sourceDbPath))
            {
                throw new FileNotFoundException($"Database not found: {sourceDbPath}");
            }

            // Удаляем целевой файл, если он существует
            if (File.Exists(targetDbPath))
            {
                // The old target is removed before any copying, so it is gone even if encryption
                // later fails.
                File.Delete(targetDbPath);
            }

            try
            {
                // Открываем исходную незашифрованную базу данных
                using (var sourceConnection = new SqliteConnection($"Data Source={sourceDbPath}"))
                {
                    sourceConnection.Open();

                    // Создаем и открываем целевую зашифрованную базу данных
                    using (var targetConnection = new SqliteConnection($"Data Source={DataSource(targetDbPath)};Password={password}"))
                    {
                        // The key from Password is applied when the connection opens, and the new
                        // file is created encrypted from its first write.
                        targetConnection.Open();

                        // Получаем список таблиц
                        List<string> tables = GetTableNames(sourceConnection);

                        // Tables are created and filled in the order sqlite_master returns them;
                        // each table is filled right after it is created.
                        foreach (string table in tables)
                        {
                            // Создаем таблицу в целевой базе с той же структурой
                            CopyTableStructure(sourceConnection, targetConnection, table);
                            
                            // Копируем данные
                            CopyTableData(sourceConnection, targetConnection, table);
                        }

                        // Индексы, представления и триггеры создаются после данных
                        using (var cmd = sourceConnection.CreateCommand())
                        {
                            // Index, view and trigger SQL is replayed after the rows, so indexes
                            // are built once and triggers do not fire during the copy. Automatic
                            // indexes have NULL sql and are left for SQLite to create with their
                            // tables.
                            cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type IN ('index','view','trigger') AND sql IS NOT NULL";
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    using (var targetCmd = targetConnection.CreateCommand())
                                    {
                                        targetCmd.CommandText = reader.GetString(0);
                                        targetCmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }

                        // Closing before leaving the using blocks ends the encrypted write before
                        // the success message is printed.
                        targetConnection.Close();
                    }

                    sourceConnection.Close();
                }

                Console.WriteLine($"Database was successfully encrypted: {targetDbPath}");
            }
            catch (Exception ex)
            {
                // On failure the partial target is deleted and the original exception is rethrown
                // to the caller.
                Console.WriteLine($"Error during database encryption: {ex.Message}");
                if (File.Exists(targetDbPath))
                {
                    File.Delete(targetDbPath);
                }
                throw;
            }
        }

        /// <summary>
        /// Получает список имен таблиц
        /// </summary>
        private static List<string> GetTableNames(SqliteConnection connection)
        {
            List<string> tables = new List<string>();
            using (var cmd = connection.CreateCommand())
            {
                // Internal tables such as sqlite_sequence are excluded because SQLite creates and
                // maintains them itself in the target.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add(reader.GetString(0));
                    }
                }
            }
            return tables;
        }

        /// <summary>
        /// Копирует структуру таблицы
        /// </summary>
        private static void CopyTableStructure(SqliteConnection source, SqliteConnection target, string tableName)
        {
            using (var cmd = source.CreateCommand())
            {
                cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name=@name";
                // The table name is bound as a parameter, so names containing quotes need no
                // escaping in this lookup.
                cmd.Parameters.AddWithValue("@name", tableName);
                string createSql = cmd.ExecuteScalar()?.ToString();

                // A table with no stored CREATE statement gets no structure copied here.
                if (!string.IsNullOrEmpty(createSql))
                {
                    using (var targetCmd = target.CreateCommand())
                    {
                        targetCmd.CommandText = createSql;
                        targetCmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Копирует данные таблицы
        /// </summary>
        private static void CopyTableData(SqliteConnection source, SqliteConnection target, string tableName)
        {
            // Double quotes are doubled inside the identifier, so a table named my"tab becomes
            // "my""tab".
            string quotedTable = "\"" + tableName.Replace("\"", "\"\"") + "\"";

            using (var cmd = source.CreateCommand())
            {
                cmd.CommandText = $"SELECT * FROM {quotedTable}";
                using (var reader = cmd.ExecuteReader())
                {
                    // An empty table produces no INSERT command at all.
                    if (reader.HasRows)
                    {
                        // Получаем информацию о колонках
                        var columnNames = new List<string>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            columnNames.Add(reader.GetName(i));
                        }

                        // Генерируем SQL для вставки данных
                        string columns = string.Join(", ", columnNames.Select(c => "\"" + c.Replace("\"", "\"\"") + "\""));
                        // Placeholders are numbered by column position; a table with three columns
                        // yields @p0, @p1, @p2, which matches the index used when filling values.
                        string parameters = string.Join(", ", columnNames.Select((c, i) => $"@p{i}"));
                        string insertSql = $"INSERT INTO {quotedTable} ({columns}) VALUES ({parameters})";

                        using (var targetCmd = target.CreateCommand())
                        {
                            targetCmd.CommandText = insertSql;

                            // Добавляем параметры
                            for (int i = 0; i < columnNames.Count; i++)
                            {
                                // One command with fixed parameters is reused for every row, and
                                // only the values change between executions.
                                targetCmd.Parameters.Add($"@p{i}", SqliteType.Text);
                            }

                            // Копируем данные построчно
                            while (reader.Read())
                            {
                                for (int i = 0; i < columnNames.Count; i++)
                                {
                                    object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                    // SQL NULL is read as null and passed on as DBNull.Value,
                                    // since a parameter needs DBNull rather than null to bind
                                    // NULL.
                                    targetCmd.Parameters[i].Value = value ?? DBNull.Value;
                                }
                                // Each row is a separate INSERT with no explicit transaction
                                // around the loop.
                                targetCmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Проверяет, может ли SQLCipher открыть базу данных с указанным паролем
        /// </summary>
        public static bool VerifyEncryptedDatabase(string dbPath, string password)
        {
            // Any failure, whether a wrong key, a missing file or a non-database file, returns
            // false without telling the cases apart.
            try
            {
                using (var connection = new SqliteConnection($"Data Source={DataSource(dbPath)};Password={password}"))
                {
                    connection.Open();
                    
                    // Пробуем выполнить простой запрос
                    using (var cmd = connection.CreateCommand())
                    {
                        // Querying sqlite_master forces the key to be checked against the file's
                        // first page, which opening alone may not do.
                        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master";
                        cmd.ExecuteScalar();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
