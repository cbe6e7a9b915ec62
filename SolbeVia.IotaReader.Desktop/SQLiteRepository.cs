/*
 * Stores and loads the reader's library in a SQLite database: process names, product types,
 * folders, library items with their chapters, bookmarks and notes, a single languages row, blob
 * rows holding EPUB files and a key, and an Espeak settings row. The public methods wrap
 * synchronous ADO.NET work in tasks started with Task.Factory.StartNew. SaveAsync and DeleteAsync
 * pick the private Save overload or the table at run time from the entity's type. Every operation
 * runs on the shared connection and transaction while BeginTransaction has set them; otherwise it
 * opens its own connection from the database string and closes it afterwards. Row readers map NULL
 * columns to null, zero or DateTime.MinValue, and the Save overloads turn those values back into
 * NULL, so data survives a save and reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.CSharp.RuntimeBinder;
using System.Windows.Interactivity;
using System.Data;
using System.Data.SQLite;
using SolbeVia.IotaReader.Common;

namespace SolbeVia.IotaReader.Desktop
{
    /// <summary>
    /// Apart from the connection string, an instance holds only one open connection and its
    /// transaction, and only between BeginTransaction and Commit or Rollback. Every entity and blob
    /// lives in the database and is reread on each call, so two Get calls return distinct objects
    /// for the same row.
    /// </summary>
    internal class SQLiteRepository : IRepository, IFluent
    {
        /// <summary>
        /// Values of the Blobs.Type column that separate the two kinds of blob row. EPUB rows are
        /// tied to a library item through LibraryItemId. Key rows are written without one, which is
        /// why DeleteAllBlobsAsync, filtering on LibraryItemId IS NOT NULL, leaves them alone.
        /// </summary>
        const byte BLOB_TYPE_EPUB = 1;
        const byte BLOB_TYPE_KEY = 2;

        private readonly IThreadDispatcher _dispatcher;
        /// <summary>
        /// Passed unchanged to the SQLiteConnection constructor each time a private connection is
        /// made, so it must be a full connection string and not only a file path.
        /// </summary>
        private readonly string _database;
        /// <summary>
        /// Maps an entity's runtime type to the table that DeleteAsync removes its row from; string
        /// maps to the Espeak table. Filled once by the static constructor and only read
        /// afterwards.
        /// </summary>
        private readonly static Dictionary<Type, string> Tables;

        /// <summary>
        /// Both fields are null outside a transaction. While they are set, every method runs its
        /// commands on this one connection inside _transaction and leaves it open. BeginTransaction
        /// sets them, and Commit or Rollback closes the connection and clears both.
        /// </summary>
        private SQLiteConnection _connection;
        private SQLiteTransaction _transaction;

        static SQLiteRepository()
        {
            // A type not listed here, such as Chapter, makes the Tables lookup in DeleteAsync
            // throw KeyNotFoundException, which faults the returned task.
            Tables = new Dictionary<Type, string>(5)
                {
                    { typeof(ProcessName), "ProcessNames" },
                    { typeof(ProductType), "ProductTypes" },
                    { typeof(Folder), "Folders" },
                    { typeof(LibraryItem), "LibraryItems" },
                    { typeof(Bookmark), "Bookmarks" },
                    { typeof(Note), "Notes" },
                    { typeof(Languages), "Languages" },
                    {typeof (string), "Espeak" },
                };
        }

        /// <summary>
        /// Opens only a connection in the Closed state. The shared transaction connection is
        /// already open and passes through unchanged, and a freshly created private connection is
        /// opened exactly once.
        /// </summary>
        private static void OpenConnection(IDbConnection connection)
        {

            if (connection.State == ConnectionState.Closed)
            {
                connection.Open();
            }
        }

        /// <summary>
        /// Row readers map the current row of an already advanced reader and never call Read
        /// themselves. The named columns must be in the query's result, or the reader's indexer
        /// throws.
        /// </summary>
        private static ProcessName ReadProcessName(SQLiteDataReader reader)
        {
            return new ProcessName
            {
                Id = Convert.ToInt32(reader["Id"]),
                Name = (string)reader["Name"]
            };
        }
        /// <summary>
        /// Languages rows have no Id column. Callers read only the first row, which matches
        /// Save(Languages) leaving a single row in the table.
        /// </summary>
        private static Languages ReadLanguages(SQLiteDataReader reader)
        {
            return new Languages
            {
                Code = (string)reader["Code"],
                Name = (string)reader["Name"],
               Number = Convert.ToInt32(reader["Number"]),
                
            };
        }
        /// <summary>
        /// Returns the Num column, the one Save(string, string, false) writes. A NULL Num makes the
        /// string cast throw InvalidCastException.
        /// </summary>
        private static string ReadText(SQLiteDataReader reader)
        {
            return (string)reader["Num"];
        }
        /// <summary>
        /// IsDirty false marks the new object as matching its stored row.
        /// </summary>
        private static ProductType ReadProductType(SQLiteDataReader reader)
        {
            return new ProductType
            {
                Id = Convert.ToInt32(reader["Id"]),
                Name = (string)reader["Name"],
                IsDirty = false
            };
        }

        /// <summary>
        /// Resolves ProductTypeId with a separate GetProductType query while the caller's reader is
        /// still open. Inside a transaction that query shares the connection; otherwise it opens a
        /// second one. A product type Id with no matching row gives a null Type.
        /// </summary>
        private Folder ReadFolder(SQLiteDataReader reader)
        {
            return new Folder
            {
                Id = Convert.ToInt32(reader["Id"]),
                Name = (string)reader["Name"],
                Type = GetProductType(Convert.ToInt32(reader["ProductTypeId"])),
                IsDirty = false
            };
        }

        /// <summary>
        /// Builds a LibraryItem from one row of the column list used by the LibraryItems queries.
        /// FolderId and ProductTypeId each trigger another lookup, and GetFolder in turn queries
        /// ProductTypes, so a row with both set runs three extra queries. includeCoverImage must
        /// match whether the query selected CoverImage, because reading a column that was not
        /// selected throws.
        /// </summary>
        private LibraryItem ReadLibraryItem(SQLiteDataReader reader, bool includeCoverImage)
        {
            var item = new LibraryItem();

            item.Id = Convert.ToInt32(reader["Id"]);
            item.Folder = reader["FolderId"] == DBNull.Value ? null : GetFolder(Convert.ToInt32(reader["FolderId"]));
            item.Type = reader["ProductTypeId"] == DBNull.Value ? null : GetProductType(Convert.ToInt32(reader["ProductTypeId"]));
            item.Author = reader["Author"] as string;
            // Categories are stored as one comma-joined string, the form Save(LibraryItem) writes.
            // For example, "Fantasy,Classics" reads back as two entries, and a single category
            // that itself contains a comma also comes back split in two.
            item.Categories = reader["Categories"] == DBNull.Value ? null : reader["Categories"].ToString().Split(',');
            item.CoverImage = includeCoverImage ? reader["CoverImage"] as byte[] : null;
            item.Description = reader["Description"] as string;
            // A NULL date becomes DateTime.MinValue, the same sentinel that Save(LibraryItem)
            // turns back into NULL, so an unset date round-trips unchanged.
            item.Buyout = reader["Buyout"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader["Buyout"]);
            item.ExpireDate = reader["ExpireDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader["ExpireDate"]);
            item.InsertDate = reader["InsertDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader["InsertDate"]);
            item.UpdateDate = reader["UpdateDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader["UpdateDate"]);
            item.OpenDate = reader["OpenDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(reader["OpenDate"]);
            // A NULL chapter or page position reads as 0.
            item.LastChapterId = reader["LastChapterId"] == DBNull.Value ? 0 : Convert.ToInt32(reader["LastChapterId"]);
            item.LastPageNumber = reader["LastPageNumber"] == DBNull.Value ? 0 : Convert.ToInt32(reader["LastPageNumber"]);
            // From here on, columns are converted without a DBNull check. Convert throws
            // InvalidCastException on DBNull, so these columns must hold values in every row.
            item.ReadProgress = Convert.ToInt32(reader["ReadProgress"]);
            item.Language = reader["Language"] as string;
            item.Publisher = reader["Publisher"] as string;
            item.Size = Convert.ToInt32(reader["Size"]);
            item.IsDownloaded = Convert.ToBoolean(reader["IsDownloaded"]);
            item.Title = reader["Title"] as string;
            // Convert.ToInt16 throws OverflowException for a stored Version outside -32768 to
            // 32767.
            item.Version = Convert.ToInt16(reader["Version"]);
            item.Volume = Convert.ToInt32(reader["Volume"]);
            item.IsDirty = false;

            return item;
        }

        /// <summary>
        /// Chapter rows also carry LibraryItemId and ParentId. GetChaptersAsync sets LibraryItem
        /// and builds the parent links itself, so this reader maps only the chapter's own columns.
        /// </summary>
        private Chapter ReadChapter(SQLiteDataReader reader)
        {
            return new Chapter
                       {
                           Id = Convert.ToInt32(reader["Id"]),
                           PlayOrder = Convert.ToInt32(reader["PlayOrder"]),
                           Title = (string)reader["Title"],
                           LastPage = Convert.ToInt32(reader["LastPage"]),
                           Source = (string)reader["Source"],
                           IsDirty = false
                       };
        }

        /// <summary>
        /// Bookmark and note readers leave the chapter link unset. GetChaptersAsync adds each one
        /// to the chapter whose Id it queried by.
        /// </summary>
        private Bookmark ReadBookmark(SQLiteDataReader reader)
        {
            return new Bookmark
            {
                Id = Convert.ToInt32(reader["Id"]),
                Position = Convert.ToInt32(reader["Position"]),
                IsDirty = false
            };
        }

        private Note ReadNote(SQLiteDataReader reader)
        {
            return new Note
            {
                Id = Convert.ToInt32(reader["Id"]),
                Position = Convert.ToInt32(reader["Position"]),
                Text = (string)reader["Text"],
                IsDirty = false
            };
        }


        /// <summary>
        /// Opens nothing. The first query, or BeginTransaction, creates a connection from the
        /// string passed here.
        /// </summary>
        public SQLiteRepository(string database, IThreadDispatcher dispatcher)
        {
            this._database = database;
            this._dispatcher = dispatcher;
        }

        public string Database { get { return _database; } }

        /// <summary>
        /// Casting to dynamic defers overload choice to run time, so the private Save that matches
        /// the entity's runtime type runs; for example, a Folder reaches Save(Folder). A type with
        /// no matching overload raises a RuntimeBinderException inside the task. That error, like
        /// any database error, surfaces only when the returned task is awaited or waited on.
        /// </summary>
        public Task SaveAsync<T>(T entity) where T : class
        {
            return Task.Factory.StartNew(() => { Save((dynamic)entity); });
        }

        /// <summary>
        /// Only Save(string, string, bool) takes three arguments, so binding succeeds only when
        /// entity is a string. isLine picks which Espeak column is written.
        /// </summary>
        public Task SaveAsync<T>(T entity, string line, bool isLine) where T : class
        {
            return Task.Factory.StartNew(() => { Save((dynamic)entity, line, isLine); });
        } 

        /// <summary>
        /// Reads Id through dynamic, so the entity must expose an Id member. The table comes from
        /// Tables, keyed by the entity's runtime type rather than T.
        /// </summary>
        public Task DeleteAsync<T>(T entity) where T : class
        {
            return Task.Factory.StartNew(() => { Delete(((dynamic)entity).Id, Tables[entity.GetType()]); });
        }

        /// <summary>
        /// Chooses a loader by comparing T, not by looking at stored data, and returns null for any
        /// type outside the five listed, such as Chapter. A LibraryItem comes back without its
        /// cover image. For Languages the id is ignored, and the first Languages row, or null for
        /// an empty table, is returned.
        /// </summary>
        public Task<T> GetAsync<T>(int id) where T : class
        {
            return Task.Factory.StartNew(() =>
                                             {
                                                 if (typeof (T) == typeof (ProcessName))
                                                 {
                                                     return GetProcessName(id) as T;
                                                 }
                                                 if (typeof (T) == typeof (ProductType))
                                                 {
                                                     return GetProductType(id) as T;
                                                 }
                                                 if (typeof (T) == typeof (Folder))
                                                 {
                                                     return GetFolder(id) as T;
                                                 }
                                                 if (typeof (T) == typeof (LibraryItem))
                                                 {
                                                     return GetLibraryItem(id, false) as T;
                                                 }
                                                 if (typeof (T) == typeof (Languages))
                                                 {
                                                     return GetLanguages() as T;
                                                 }
                                                 return null;
                                             });
        }

        /// <summary>
        /// Returns every ProcessNames row as a list. The query has no ORDER BY, so the order is
        /// whatever SQLite yields.
        /// </summary>
        public Task<IEnumerable<ProcessName>> GetBlacklistedProcessesAsync()
        {
            return Task<IEnumerable<ProcessName>>.Factory.StartNew(() =>
            {

                // Every method repeats this pattern: use the transaction connection if one is
                // open, otherwise create a private one, and at the end close only a connection
                // created here.
                var connection = _connection ?? new SQLiteConnection(_database);
                OpenConnection(connection);
                using (var command = connection.CreateCommand())
                {


                    // With no transaction open this assigns null, and SQLite then commits each
                    // statement on its own.
                    command.Transaction = _transaction;
                    command.Connection = connection;
                    command.CommandText = @"SELECT * FROM ProcessNames";

                    var processNames = new List<ProcessName>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            processNames.Add(ReadProcessName(reader));

                        }
                    }
                    // Comparing against _connection keeps the shared transaction connection open
                    // for the next call in the same transaction.
                    if (connection != _connection)
                    {
                        connection.Close();
                    }

                    return processNames;
                }
            });
        }

        /// <summary>
        /// Returns all ProductTypes rows with IsDirty false. No ORDER BY is given, so the order is
        /// not fixed.
        /// </summary>
        public Task<IEnumerable<ProductType>> GetProductTypesAsync()
        {
            return Task<IEnumerable<ProductType>>.Factory.StartNew(() =>
                {

                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;
                        command.CommandText = "SELECT * FROM ProductTypes";

                        var productTypes = new List<ProductType>();
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                productTypes.Add(ReadProductType(reader));
                            }
                        }

                        if (connection != _connection)
                        {
                            connection.Close();
                        }

                        return productTypes;
                    }
                });
        }
        /// <summary>
        /// Reads only the first Languages row. Unlike GetAsync&lt;Languages&gt;, which returns null
        /// for an empty table, this returns a default Languages object.
        /// </summary>
        public Task<Languages> GetLanguagesAsync()
        {
            return Task<Languages>.Factory.StartNew(() =>
            {

                var connection = _connection ?? new SQLiteConnection(_database);
                OpenConnection(connection);
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = _transaction;
                    command.Connection = connection;
                    command.CommandText = "SELECT * FROM Languages";

                    // This empty object is the result when the table has no rows, so callers of
                    // this method never receive null.
                    var languages = new Languages {};
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            languages = ReadLanguages(reader);
                        }
                    }

                    if (connection != _connection)
                    {
                        connection.Close();
                    }

                    return languages;
                }
            });
        }



        /// <summary>
        /// Reads Num from the Espeak row with Id 1 and returns an empty string when that row is
        /// absent.
        /// </summary>
        public string GetText()
        {

            // Runs synchronously on the caller's thread, unlike the Async methods, and uses the
            // transaction connection when one is open.
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);
            using (var command = connection.CreateCommand())
            {
                command.Transaction = _transaction;
                command.Connection = connection;
                command.CommandText = "SELECT * FROM Espeak WHERE Id = 1";


 
                // The empty string is what callers get when the row with Id 1 is missing.
                var text = "";
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        text = ReadText(reader);
                    }
                }

                if (connection != _connection)
                {
                    connection.Close();
                }

                return text;
            }
        }

        /// <summary>
        /// Each folder runs its own ProductTypes lookup inside ReadFolder while this reader is
        /// still open, so n folders cost n extra queries.
        /// </summary>
        public Task<IEnumerable<Folder>> GetFoldersAsync()
        {
            return Task<IEnumerable<Folder>>.Factory.StartNew(() =>
                {

                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;
                        command.CommandText = "SELECT * FROM Folders";

                        var folders = new List<Folder>();
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                folders.Add(ReadFolder(reader));
                            }
                        }

                        if (connection != _connection)
                        {
                            connection.Close();
                        }

                        return folders;
                    }
                });
        }

        /// <summary>
        /// The {0} placeholder becomes ", CoverImage" or nothing, so cover blobs are fetched only
        /// on request. The same flag goes to ReadLibraryItem, which reads the column only when it
        /// was selected.
        /// </summary>
        public Task<IEnumerable<LibraryItem>> GetProductsAsync(bool includeCoverImages)
        {
            return Task<IEnumerable<LibraryItem>>.Factory.StartNew(() =>
                {

                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;
                        command.CommandText = @"SELECT Id, ProductTypeId, FolderId, Author, Buyout, Categories, Description, ExpireDate, 
                                                    InsertDate, UpdateDate, Language, Publisher, Size, Title, Version, IsDownloaded, OpenDate,
                                                    LastChapterId, LastPageNumber, ReadProgress, Volume{0}
                                                    FROM LibraryItems".With(includeCoverImages ? ", CoverImage" : string.Empty);

                        var items = new List<LibraryItem>();
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                items.Add(ReadLibraryItem(reader, includeCoverImages));
                            }
                        }

                        if (connection != _connection)
                        {
                            connection.Close();
                        }

                        return items;
                    }
                });
        }

        /// <summary>
        /// Matches the search text at the start of Author, Publisher or Title, or at the start of
        /// any word following a space. For example, "Tol" matches "Tolkien" and "J. R. R. Tolkien"
        /// but not "Bartolo". SQLite's LIKE ignores case only for ASCII letters, so "tol" matches
        /// as well. The text is bound as a parameter, but % and _ inside it still act as LIKE
        /// wildcards.
        /// </summary>
        public Task<IEnumerable<LibraryItem>> GetProductsAsync(string searchText, bool includeCoverImages)
        {
            return Task<IEnumerable<LibraryItem>>.Factory.StartNew(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;
                        command.CommandText = @"SELECT Id, ProductTypeId, FolderId, Author, Buyout, Categories, Description, ExpireDate, 
                                                            InsertDate, UpdateDate, Language, Publisher, Size, Title, Version, IsDownloaded, OpenDate,
                                                            LastChapterId, LastPageNumber, ReadProgress, Volume{0}
                                                            FROM LibraryItems WHERE Author LIKE @Search || '%' OR Author LIKE '% ' || @Search || '%' OR
                                                            Publisher LIKE @Search || '%' OR Publisher LIKE '% ' || @Search || '%' OR 
                                                            Title LIKE @Search || '%' OR Title LIKE '% ' || @Search || '%'"
                            .With(includeCoverImages ? ", CoverImage" : string.Empty);
                        // A null search becomes an empty string, which turns the patterns into '%'
                        // and '% %'. '%' matches any non-null value, so every item with a non-null
                        // Author, Publisher or Title is returned.
                        command.Parameters.Add(new SQLiteParameter("@Search", searchText ?? string.Empty));

                        var items = new List<LibraryItem>();
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                items.Add(ReadLibraryItem(reader, includeCoverImages));
                            }
                        }

                        if (connection != _connection)
                        {
                            connection.Close();
                        }

                        return items;
                    }
                });
        }

        /// <summary>
        /// Returns only items that have an OpenDate, ascending, so the earliest opened comes first
        /// and the most recent last. Cover images are always included, and ReadLibraryItem is told
        /// so with true.
        /// </summary>
        public Task<IEnumerable<LibraryItem>> GetLastReadProductsAsync()
        {
            return Task<IEnumerable<LibraryItem>>.Factory.StartNew(() =>
            {
                var connection = _connection ?? new SQLiteConnection(_database);
                OpenConnection(connection);

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = _transaction;
                    command.Connection = connection;
                    command.CommandText = @"SELECT Id, ProductTypeId, FolderId, Author, Buyout, Categories, Description, ExpireDate, 
                                            InsertDate, UpdateDate, Language, Publisher, Size, Title, Version, IsDownloaded, OpenDate,
                                            LastChapterId, LastPageNumber, ReadProgress, Volume, CoverImage
                                            FROM LibraryItems WHERE OpenDate IS NOT NULL ORDER BY OpenDate";

                    var items = new List<LibraryItem>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            items.Add(ReadLibraryItem(reader, true));
                        }
                    }

                    if (connection != _connection)
                    {
                        connection.Close();
                    }

                    return items;
                }
            });
        }

        /// <summary>
        /// Fills item.CoverImage in place and returns no value. If no row has item.Id, or its cover
        /// is NULL, the item's current CoverImage is left as it was. Save(LibraryItem) calls this
        /// and blocks on it with Wait when the item has no cover.
        /// </summary>
        public Task LoadCoverImageAsync(LibraryItem item)
        {
            return Task.Factory.StartNew(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;
                        command.CommandText = @"SELECT CoverImage FROM LibraryItems WHERE Id = @Id";
                        command.Parameters.Add(new SQLiteParameter("@Id", item.Id));
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read() && reader["CoverImage"] != DBNull.Value)
                            {
                                item.CoverImage = reader["CoverImage"] as byte[];
                            }
                        }
                    }

                    if (connection != _connection)
                    {
                        connection.Close();
                    }
                });
        }

        /// <summary>
        /// Returns the EPUB bytes stored for the item, or null when no row exists or its Data is
        /// NULL. If several EPUB rows exist for the item, the first one the query yields is
        /// returned. The try/finally closes a private connection on the early return from inside
        /// the reader block as well.
        /// </summary>
        public Task<byte[]> GetEpubFileAsync(int libraryItemId)
        {
            return Task<byte[]>.Factory.StartNew(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    try
                    {

                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = _transaction;
                            command.Connection = connection;
                            command.CommandText = @"SELECT Data FROM Blobs WHERE LibraryItemId = @LibraryItemId AND Type = @Type";
                            command.Parameters.Add(new SQLiteParameter("@LibraryItemId", libraryItemId));
                            command.Parameters.Add(new SQLiteParameter("@Type", BLOB_TYPE_EPUB));
                            using (var reader = command.ExecuteReader())
                            {
                                if (reader.Read() && reader["Data"] != DBNull.Value)
                                {
                                    return reader["Data"] as byte[];
                                }
                            }
                        }


                    }
                    finally
                    {
                        if (connection != _connection)
                        {
                            connection.Close();
                        }
                    }

                    return null;
                });
        }

        /// <summary>
        /// Returns the Data of the first key-type Blobs row, whatever its LibraryItemId, or null
        /// when there is none.
        /// </summary>
        public Task<byte[]> GetPrivateKeyAsync()
        {
            return Task<byte[]>.Factory.StartNew(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    try
                    {

                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = _transaction;
                            command.Connection = connection;
                            command.CommandText = @"SELECT Data FROM Blobs WHERE Type = @Type";
                            command.Parameters.Add(new SQLiteParameter("@Type", BLOB_TYPE_KEY));
                            using (var reader = command.ExecuteReader())
                            {
                                if (reader.Read() && reader["Data"] != DBNull.Value)
                                {
                                    return reader["Data"] as byte[];
                                }
                            }
                        }


                    }
                    finally
                    {
                        if (connection != _connection)
                        {
                            connection.Close();
                        }
                    }

                    return null;
                });
        }

        /// <summary>
        /// Inserts a new EPUB blob row and then sets IsDownloaded on the item. Outside a
        /// transaction the two statements commit separately, so a failed update leaves the blob
        /// stored; inside one they commit or roll back together. The insert does not remove an EPUB
        /// row already stored for the item.
        /// </summary>
        public Task WriteEpubAsync(byte[] buff, int libraryItemId)
        {
            return Task.Factory.StartNew(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;

                        command.CommandText = @"INSERT INTO Blobs(Data, LibraryItemId, Type) VALUES(@Data, @LibraryItemId, @Type)";
                        command.Parameters.Add(new SQLiteParameter("@Data", buff));
                        command.Parameters.Add(new SQLiteParameter("@Type", BLOB_TYPE_EPUB));
                        command.Parameters.Add(new SQLiteParameter("@LibraryItemId", libraryItemId));
                        command.ExecuteNonQuery();
                        // The command is reused for the next statement. Without clearing, the
                        // earlier @Data, @Type and @LibraryItemId values would stay bound
                        // alongside the new ones.
                        command.Parameters.Clear();

                        command.CommandText = @"UPDATE LibraryItems SET IsDownloaded = @IsDownloaded WHERE Id = @Id";
                        command.Parameters.Add(new SQLiteParameter("@Id", libraryItemId));
                        command.Parameters.Add(new SQLiteParameter("@IsDownloaded", true));
                        command.ExecuteNonQuery();
                    }

                    if (connection != _connection)
                    {
                        connection.Close();
                    }
                });
        }

        /// <summary>
        /// Stores the key with a NULL LibraryItemId. A key row already present stays unless
        /// DeletePrivateKeyAsync ran first, and GetPrivateKeyAsync then returns whichever key row
        /// the query yields first.
        /// </summary>
        public Task WritePrivateKeyAsync(byte[] buff)
        {
            return Task.Factory.StartNew(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;

                        command.CommandText = @"INSERT INTO Blobs(Data, Type) VALUES(@Data, @Type)";
                        command.Parameters.Add(new SQLiteParameter("@Data", buff));
                        command.Parameters.Add(new SQLiteParameter("@Type", BLOB_TYPE_KEY));
                        command.ExecuteNonQuery();
                    }

                    if (connection != _connection)
                    {
                        connection.Close();
                    }
                });
        }

        /// <summary>
        /// Does the reverse of WriteEpubAsync: removes every EPUB row for the item and sets
        /// IsDownloaded to false, even if no blob row existed. Key rows are kept because of the
        /// Type filter.
        /// </summary>
        public Task DeleteEpubFileAsync(int libraryItemId)
        {
            return Task.Factory.StartNew(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;

                        command.CommandText = @"DELETE FROM Blobs WHERE LibraryItemId = @LibraryItemId AND Type = @Type";
                        command.Parameters.Add(new SQLiteParameter("@LibraryItemId", libraryItemId));
                        command.Parameters.Add(new SQLiteParameter("@Type", BLOB_TYPE_EPUB));
                        command.ExecuteNonQuery();
                        command.Parameters.Clear();

                        command.CommandText = @"UPDATE LibraryItems SET IsDownloaded = @IsDownloaded WHERE Id = @Id";
                        command.Parameters.Add(new SQLiteParameter("@Id", libraryItemId));
                        command.Parameters.Add(new SQLiteParameter("@IsDownloaded", false));
                        command.ExecuteNonQuery();
                    }

                    if (connection != _connection)
                    {
                        connection.Close();
                    }
                });
        }

        /// <summary>
        /// Removes every key-type row, whatever its LibraryItemId.
        /// </summary>
        public Task DeletePrivateKeyAsync()
        {
            return Task.Factory.StartNew(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;

                        command.CommandText = @"DELETE FROM Blobs WHERE Type = @Type";
                        command.Parameters.Add(new SQLiteParameter("@Type", BLOB_TYPE_KEY));
                        command.ExecuteNonQuery();
                    }

                    if (connection != _connection)
                    {
                        connection.Close();
                    }
                });
        }

        /// <summary>
        /// Keeps rows whose LibraryItemId is NULL, so the key written by WritePrivateKeyAsync
        /// survives while every EPUB file goes. IsDownloaded on LibraryItems is not reset here,
        /// unlike DeleteEpubFileAsync.
        /// </summary>
        public Task DeleteAllBlobsAsync()
        {
            return Task.Factory.StartNew(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;

                        command.CommandText = @"DELETE FROM Blobs WHERE LibraryItemId IS NOT NULL";
                        command.ExecuteNonQuery();
                    }

                    if (connection != _connection)
                    {
                        connection.Close();
                    }
                });
        }

        /// <summary>
        /// Deletes the item's chapters by LibraryItemId only. Bookmark and note rows are not named
        /// in this statement.
        /// </summary>
        public Task DeleteChaptersAsync(LibraryItem item)
        {
            return Task.Factory.StartNew(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;

                        command.CommandText = @"DELETE FROM Chapters WHERE LibraryItemId = @LibraryItemId";
                        command.Parameters.Add(new SQLiteParameter("@LibraryItemId", item.Id));
                        command.ExecuteNonQuery();
                    }

                    if (connection != _connection)
                    {
                        connection.Close();
                    }
                });
        }

        /// <summary>
        /// Empties the Chapters table. Bookmarks and notes are cleared by their own method or left
        /// as they are.
        /// </summary>
        public Task DeleteAllChaptersAsync()
        {
            return Task.Factory.StartNew(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;

                        command.CommandText = @"DELETE FROM Chapters";
                        command.ExecuteNonQuery();
                    }

                    if (connection != _connection)
                    {
                        connection.Close();
                    }
                });
        }

        /// <summary>
        /// Empties the Bookmarks table for every chapter. Notes are not touched.
        /// </summary>
        public Task DeleteAllBookmarksAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                var connection = _connection ?? new SQLiteConnection(_database);
                OpenConnection(connection);
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = _transaction;
                    command.Connection = connection;

                    command.CommandText = @"DELETE FROM Bookmarks";
                    command.ExecuteNonQuery();
                }

                if (connection != _connection)
                {
                    connection.Close();
                }
            });
        }

        /// <summary>
        /// Empties the Folders table. Library items keep their FolderId values, and GetFolder
        /// returns null for those Ids afterwards.
        /// </summary>
        public Task DeleteAllFoldersAsync()
        {
            return Task.Factory.StartNew(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;

                        command.CommandText = @"DELETE FROM Folders";
                        command.ExecuteNonQuery();
                    }

                    if (connection != _connection)
                    {
                        connection.Close();
                    }
                });
        }


        /// <summary>
        /// Opens the connection that every later call shares until Commit or Rollback. The check is
        /// on _connection, so a second call before the first transaction ends throws
        /// InvalidOperationException, and nested transactions are not possible.
        /// </summary>
        public void BeginTransaction()
        {
            if (_connection != null)
            {
                throw new InvalidOperationException("Transaction already created.");
            }

            _connection = new SQLiteConnection(_database);
            _connection.Open();
            _transaction = _connection.BeginTransaction();
        }

        /// <summary>
        /// Requires a transaction opened by BeginTransaction. The finally block closes the
        /// connection and clears both fields even when Commit throws, so a new BeginTransaction can
        /// follow either way.
        /// </summary>
        public void Commit()
        {
            try
            {
                _transaction.Commit();
            }
            finally
            {
                _connection.Close();
                _connection = null;
                _transaction = null;
            }
        }

        /// <summary>
        /// Returns quietly when _transaction is null, and the finally block still runs. For
        /// example, if BeginTransaction opened the connection but BeginTransaction on it then
        /// threw, _connection is set and _transaction is null; Rollback closes that connection and
        /// resets both fields.
        /// </summary>
        public void Rollback()
        {
            try
            {
                if (_transaction == null)
                {
                    return;
                }

                _transaction.Rollback();
            }
            finally
            {
                if (_connection != null)
                {
                    _connection.Close();
                }
                _connection = null;
                _transaction = null;
            }
        }

        /// <summary>
        /// INSERT OR REPLACE with the caller's Id works as an upsert: an existing row with that Id
        /// is replaced, and otherwise a row is added with exactly that Id.
        /// </summary>
        private void Save(ProcessName proc)
        {
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);

            using (var command = connection.CreateCommand())
            {
                command.Transaction = _transaction;
                command.Connection = connection;
                command.CommandText = @"INSERT OR REPLACE INTO ProcessNames(Id, Name) VALUES(@Id, @Name)";

                command.Parameters.Add(new SQLiteParameter("@Id", proc.Id));
                command.Parameters.Add(new SQLiteParameter("@Name", proc.Name));


                command.ExecuteNonQuery();
            }

            if (connection != _connection)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Replaces the whole Languages table with one row; WHERE 1 matches every row. Inside a
        /// transaction the delete and insert commit together. Outside one, the delete is already
        /// committed if the insert then fails.
        /// </summary>
        private void Save(Languages lang)
        {
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);

            using (var command = connection.CreateCommand())
            {
                command.Transaction = _transaction;
                command.Connection = connection;
                command.CommandText = "DELETE FROM Languages WHERE 1".With();
                command.ExecuteNonQuery();
                // The command is reused. The delete had no parameters, so nothing stale is bound
                // when the insert's three are added.
                command.CommandText = @"INSERT INTO Languages(Code, Name, Number) VALUES(@Code, @Name, @Number)";

                command.Parameters.Add(new SQLiteParameter("@Code", lang.Code));
                command.Parameters.Add(new SQLiteParameter("@Name", lang.Name));
                command.Parameters.Add(new SQLiteParameter("@Number", lang.Number));

                command.ExecuteNonQuery();
            }

            if (connection != _connection)
            {
                connection.Close();
            }
        }
        /// <summary>
        /// Same upsert as Save(ProcessName): the stored row with this Id is replaced, or a new one
        /// is added with this Id.
        /// </summary>
        private void Save(ProductType type)
        {
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);

            using (var command = connection.CreateCommand())
            {
                command.Transaction = _transaction;
                command.Connection = connection;

                command.CommandText = @"INSERT OR REPLACE INTO ProductTypes(Id, Name) VALUES(@Id, @Name)";
                command.Parameters.Add(new SQLiteParameter("@Id", type.Id));
                command.Parameters.Add(new SQLiteParameter("@Name", type.Name));
                command.ExecuteNonQuery();
            }

            if (connection != _connection)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// A folder with no Type is stored with a NULL ProductTypeId. Its Id comes from the caller,
        /// and INSERT OR REPLACE overwrites any folder with that Id.
        /// </summary>
        private void Save(Folder folder)
        {
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);

            using (var command = connection.CreateCommand())
            {
                command.Transaction = _transaction;
                command.Connection = connection;

                command.CommandText = @"INSERT OR REPLACE INTO Folders(Id, ProductTypeId, Name) VALUES(@Id, @ProductTypeId, @Name)";
                command.Parameters.Add(new SQLiteParameter("@Id", folder.Id));
                command.Parameters.Add(new SQLiteParameter("@ProductTypeId", folder.Type != null ? folder.Type.Id : (object)DBNull.Value));
                command.Parameters.Add(new SQLiteParameter("@Name", folder.Name));
                command.ExecuteNonQuery();
            }

            if (connection != _connection)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Inserts the chapter when its Id is 0 and otherwise updates the row with that Id, then
        /// writes its dirty bookmarks and notes and recurses into its child chapters.
        /// chapter.LibraryItem must be set, because its Id is written. Parents are saved before
        /// children, so a new child's ParentId refers to a row that already has an Id.
        /// </summary>
        private void Save(Chapter chapter)
        {
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);

            using (var command = connection.CreateCommand())
            {
                command.Transaction = _transaction;
                // Id 0 marks an unsaved chapter. The appended SELECT last_insert_rowid() makes the
                // batch return the new rowid to ExecuteScalar.
                if (chapter.Id == 0)
                {
                    command.CommandText =
                        @"INSERT INTO Chapters(LibraryItemId, Title, PlayOrder, Source, LastPage, ParentId) VALUES(@LibraryItemId, @Title, @PlayOrder, @Source, @LastPage, @ParentId); SELECT last_insert_rowid();";
                }
                else
                {
                    command.CommandText =
                        @"UPDATE Chapters SET LibraryItemId = @LibraryItemId, Title = @Title, PlayOrder = @PlayOrder, Source = @Source, LastPage = @LastPage, ParentId = @ParentId Where Id = @Id";
                    command.Parameters.Add(new SQLiteParameter("@Id", chapter.Id));
                }

                command.Parameters.Add(new SQLiteParameter("@LibraryItemId", chapter.LibraryItem.Id));
                command.Parameters.Add(new SQLiteParameter("@Title", chapter.Title));
                command.Parameters.Add(new SQLiteParameter("@PlayOrder", chapter.PlayOrder));
                command.Parameters.Add(new SQLiteParameter("@Source", chapter.Source));
                command.Parameters.Add(new SQLiteParameter("@LastPage", chapter.LastPage));
                command.Parameters.Add(new SQLiteParameter("@ParentId",
                                                           chapter.Parent == null ? (object)DBNull.Value : chapter.Parent.Id));

                // ExecuteScalar serves both forms. After an insert it returns the new rowid; for
                // example, 42 becomes chapter.Id. After an update its result is ignored, because
                // chapter.Id is already non-zero.
                var result = command.ExecuteScalar();
                chapter.Id = chapter.Id == 0 ? Convert.ToInt32(result) : chapter.Id;

                // Only bookmarks with IsDirty set are written, and this method does not reset the
                // flag. New bookmarks get their Id from last_insert_rowid, as the chapter did.
                // chapter.Id is final by now, so new rows point at the right chapter.
                foreach (var b in chapter.Bookmarks.Where(i => i.IsDirty))
                using (var cmdBookmark = connection.CreateCommand())
                {
                    cmdBookmark.Transaction = _transaction;
                    if (b.Id == 0)
                    {
                        cmdBookmark.CommandText =
                            @"INSERT INTO Bookmarks(ChapterId, Position) VALUES(@ChapterId, @Position); SELECT last_insert_rowid();";
                    }
                    else
                    {
                        cmdBookmark.CommandText =
                            @"UPDATE Bookmarks SET ChapterId = @ChapterId, Position = @Position WHERE Id = @Id";
                        cmdBookmark.Parameters.Add(new SQLiteParameter("@Id", b.Id));
                    }

                    cmdBookmark.Parameters.Add(new SQLiteParameter("@ChapterId", chapter.Id));
                    cmdBookmark.Parameters.Add(new SQLiteParameter("@Position", b.Position));
                    result = cmdBookmark.ExecuteScalar();
                    b.Id = b.Id == 0 ? Convert.ToInt32(result) : b.Id;
                }

                // Notes follow the same insert-or-update rule as bookmarks, with Text as an extra
                // column, and are likewise filtered on IsDirty without resetting it.
                foreach (var n in chapter.Notes.Where(i => i.IsDirty))
                using (var cmdNote = connection.CreateCommand())
                {
                    cmdNote.Transaction = _transaction;
                    if (n.Id == 0)
                    {
                        cmdNote.CommandText =
                            @"INSERT INTO Notes(ChapterId, Position, Text) VALUES(@ChapterId, @Position, @Text); SELECT last_insert_rowid();";
                    }
                    else
                    {
                        cmdNote.CommandText =
                            @"UPDATE Notes SET ChapterId = @ChapterId, Position = @Position, Text = @Text WHERE Id = @Id";
                        cmdNote.Parameters.Add(new SQLiteParameter("@Id", n.Id));
                    }

                    cmdNote.Parameters.Add(new SQLiteParameter("@ChapterId", chapter.Id));
                    cmdNote.Parameters.Add(new SQLiteParameter("@Position", n.Position));
                    cmdNote.Parameters.Add(new SQLiteParameter("@Text", n.Text));
                    result = cmdNote.ExecuteScalar();
                    n.Id = n.Id == 0 ? Convert.ToInt32(result) : n.Id;
                }

                // Each child writes its ParentId from child.Parent, so Parent must refer to this
                // chapter for the link to be stored. A child whose Parent is null is saved as a
                // top-level chapter.
                foreach (var child in chapter.Chapters)
                {
                    Save(child);
                }
            }

            if (connection != _connection)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Upserts the whole LibraryItems row keyed by item.Id. INSERT OR REPLACE writes every
        /// listed column, so each property overwrites the stored value. DateTime.MinValue dates and
        /// a null Type, Folder or Categories are written as NULL.
        /// </summary>
        private void Save(LibraryItem item)
        {
            // The stored cover is loaded first, so the INSERT OR REPLACE below keeps it.
            if (item.CoverImage == null)
            {
                // Wait blocks this worker thread until the cover query finishes. Inside a
                // transaction that query runs on the same shared connection and sees the
                // transaction's uncommitted changes.
                LoadCoverImageAsync(item).Wait();
            }

            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);
            using (var command = connection.CreateCommand())
            {
                command.Connection = connection;
                command.Transaction = _transaction;

                command.CommandText = @"INSERT OR REPLACE INTO LibraryItems(Id, ProductTypeId, FolderId, Author, Buyout, Categories, CoverImage, Description, ExpireDate, InsertDate,
                                                                        UpdateDate, Language, Publisher, Size, Title, Version, Volume, IsDownloaded, OpenDate, LastPageNumber, 
                                                                        LastChapterId, ReadProgress) 
                                        VALUES(@Id, @ProductTypeId, @FolderId, @Author, @Buyout, @Categories, @CoverImage, @Description, @ExpireDate, @InsertDate,
                                                @UpdateDate, @Language, @Publisher, @Size, @Title, @Version, @Volume, @IsDownloaded, @OpenDate, @LastPageNumber, 
                                                @LastChapterId, @ReadProgress)";

                command.Parameters.Add(new SQLiteParameter("@Id", item.Id));
                command.Parameters.Add(new SQLiteParameter("@Author", item.Author));
                command.Parameters.Add(new SQLiteParameter("@Buyout",
                                                           item.Buyout == DateTime.MinValue ? DBNull.Value : (object)item.Buyout));
                // After the load above, CoverImage is still null only when the stored row had no
                // cover or did not exist, so NULL is written only in those cases.
                command.Parameters.Add(new SQLiteParameter("@CoverImage", item.CoverImage));
                command.Parameters.Add(new SQLiteParameter("@Description", item.Description));
                command.Parameters.Add(new SQLiteParameter("@ExpireDate",
                                                           item.ExpireDate == DateTime.MinValue
                                                               ? DBNull.Value
                                                               : (object)item.ExpireDate));
                command.Parameters.Add(new SQLiteParameter("@InsertDate",
                                                           item.InsertDate == DateTime.MinValue
                                                               ? DBNull.Value
                                                               : (object)item.InsertDate));
                command.Parameters.Add(new SQLiteParameter("@UpdateDate",
                                                           item.UpdateDate == DateTime.MinValue
                                                               ? DBNull.Value
                                                               : (object)item.UpdateDate));
                // A NULL OpenDate keeps the item out of GetLastReadProductsAsync, so saving an
                // item whose OpenDate is MinValue removes it from that list.
                command.Parameters.Add(new SQLiteParameter("@OpenDate",
                                                           item.OpenDate == DateTime.MinValue
                                                               ? DBNull.Value
                                                               : (object)item.OpenDate));
                command.Parameters.Add(new SQLiteParameter("@Language", item.Language));
                command.Parameters.Add(new SQLiteParameter("@Publisher", item.Publisher));
                command.Parameters.Add(new SQLiteParameter("@Size", item.Size));
                command.Parameters.Add(new SQLiteParameter("@Title", item.Title));
                command.Parameters.Add(new SQLiteParameter("@Version", item.Version));
                command.Parameters.Add(new SQLiteParameter("@Volume", item.Volume));
                command.Parameters.Add(new SQLiteParameter("@IsDownloaded", item.IsDownloaded));
                command.Parameters.Add(new SQLiteParameter("@ProductTypeId",
                                                           item.Type != null ? item.Type.Id : (object)DBNull.Value));
                command.Parameters.Add(new SQLiteParameter("@FolderId",
                                                           item.Folder != null ? item.Folder.Id : (object)DBNull.Value));
                // Categories are joined with commas, the form that ReadLibraryItem splits apart
                // again.
                command.Parameters.Add(new SQLiteParameter("@Categories",
                                                           item.Categories != null
                                                               ? (object)string.Join(",", item.Categories)
                                                               : DBNull.Value));
                command.Parameters.Add(new SQLiteParameter("@LastPageNumber", item.LastPageNumber));
                command.Parameters.Add(new SQLiteParameter("@LastChapterId", item.LastChapterId));
                command.Parameters.Add(new SQLiteParameter("@ReadProgress", item.ReadProgress));

               

                // A failure of this statement faults the caller's task.
                command.ExecuteNonQuery();
            }

            if (connection != _connection)
            {
                connection.Close();
            }
        }
        /// <summary>
        /// Reached only through the three-argument SaveAsync, which passes the entity as text and
        /// its other two arguments unchanged. It writes to the same Espeak row that GetText reads.
        /// </summary>
        private void Save(string text, string line, bool isLine)
        {
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);

            using (var command = connection.CreateCommand())
            {

                // When isLine is false the second argument goes into Num; when true the first
                // argument goes into TLine. Both only touch the row with Id 1, so nothing changes
                // if that row is missing.
                if (!isLine)
                {

                    command.Transaction = _transaction;
                    command.Connection = connection;

                    command.CommandText = @"UPDATE Espeak SET Num=@Num WHERE Id = 1";

                    command.Parameters.Add(new SQLiteParameter("@Text", text));
                    command.Parameters.Add(new SQLiteParameter("@Num", line));
                }
                else
                {

                    command.Transaction = _transaction;
                    command.Connection = connection;

                    command.CommandText = @"UPDATE Espeak SET TLine = @Text WHERE Id = 1";

                    command.Parameters.Add(new SQLiteParameter("@Text", text));
                }
  
                command.ExecuteNonQuery();
            }

            if (connection != _connection)
            {
                connection.Close();
            }
        }

        private void Delete(int id, string table)
        {
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);

            using (var command = connection.CreateCommand())
            {
                command.Transaction = _transaction;
                command.Connection = connection;

                command.CommandText = string.Format(@"DELETE FROM {0} WHERE Id = @Id", table);
                command.Parameters.Add(new SQLiteParameter("@Id", id));
                command.ExecuteNonQuery();
            }

            if (connection != _connection)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Returns null when no row has the Id. The try/finally closes a private connection even
        /// though the method returns from inside the reader block.
        /// </summary>
        private ProcessName GetProcessName(int id)
        {
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);

            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = _transaction;
                    command.Connection = connection;
                    command.CommandText = @"SELECT * FROM ProcessNames WHERE Id = @Id";
                    command.Parameters.Add(new SQLiteParameter("@Id", id));

                    using (var reader = command.ExecuteReader())
                    {
                        return reader.Read() ? ReadProcessName(reader) : null;
                    }
                }

            }
            finally
            {
                if (connection != _connection)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns the first Languages row, or null for an empty table. GetAsync&lt;Languages&gt;
        /// uses this method, while GetLanguagesAsync returns a default object in the empty case.
        /// </summary>
        private Languages GetLanguages()
        {
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);

            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = _transaction;
                    command.Connection = connection;
                    command.CommandText = @"SELECT * FROM Languages";
                    using (var reader = command.ExecuteReader())
                    {
                        return reader.Read() ? ReadLanguages(reader) : null;
                    }
                }

            }
            finally
            {
                if (connection != _connection)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Called from ReadFolder and ReadLibraryItem while their reader is still open. Inside a
        /// transaction two readers are then active on one connection, and outside one each call
        /// opens and closes its own. Returns null when no row has the Id.
        /// </summary>
        private ProductType GetProductType(int id)
        {
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);

            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = _transaction;
                    command.Connection = connection;
                    command.CommandText = @"SELECT * FROM ProductTypes WHERE Id = @Id";
                    command.Parameters.Add(new SQLiteParameter("@Id", id));
                   
                    using (var reader = command.ExecuteReader())
                    {
                        return reader.Read() ? ReadProductType(reader) : null;
                    }
                }
                
            }
            finally
            {
                if (connection != _connection)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Every folder read here also runs a GetProductType query through ReadFolder. Returns null
        /// when no row has the Id.
        /// </summary>
        private Folder GetFolder(int id)
        {
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);

            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = _transaction;
                    command.Connection = connection;
                    command.CommandText = @"SELECT * FROM Folders WHERE Id = @Id";
                    command.Parameters.Add(new SQLiteParameter("@Id", id));

                    using (var reader = command.ExecuteReader())
                    {
                        return reader.Read() ? ReadFolder(reader) : null;
                    }
                }
                
            }
            finally
            {
                if (connection != _connection)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Uses the same column list as GetProductsAsync, filtered to one Id, and returns null when
        /// nothing matches. The cover flag controls both the selected columns and what
        /// ReadLibraryItem reads.
        /// </summary>
        private LibraryItem GetLibraryItem(int id, bool includeCoverImage)
        {
            var connection = _connection ?? new SQLiteConnection(_database);
            OpenConnection(connection);

            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = _transaction;
                    command.Connection = connection;
                    command.CommandText = @"SELECT Id, ProductTypeId, FolderId, Author, Buyout, Categories, Description, ExpireDate, 
                                                        InsertDate, UpdateDate, Language, Publisher, Size, Title, Version, IsDownloaded, OpenDate, 
                                                        LastChapterId, LastPageNumber, ReadProgress, Volume{0}
                                                        FROM LibraryItems WHERE Id = @Id"
                        .With(includeCoverImage ? ", CoverImage" : string.Empty);

                    command.Parameters.Add(new SQLiteParameter("@Id", id));

                    using (var reader = command.ExecuteReader())
                    {
                        return reader.Read() ? ReadLibraryItem(reader, includeCoverImage) : null;
                    }
                }

            }
            finally
            {
                if (connection != _connection)
                {
                    connection.Close();
                }
            }

        }

        /// <summary>
        /// Loads the item's chapters in PlayOrder and rebuilds their tree. For each chapter row it
        /// queries that chapter's bookmarks and notes, then either adds the chapter to the
        /// top-level list or attaches it under an earlier chapter. The returned list holds only
        /// top-level chapters; nested ones are reached through Chapters.
        /// </summary>
        public Task<IEnumerable<Chapter>> GetChaptersAsync(LibraryItem item)
        {

            return Task.Factory.StartNew<IEnumerable<Chapter>>(() =>
                {
                    var connection = _connection ?? new SQLiteConnection(_database);
                    OpenConnection(connection);

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = _transaction;
                        command.Connection = connection;
                        command.CommandText = @"SELECT * FROM Chapters WHERE LibraryItemId = @LibraryItemId ORDER BY PlayOrder";
                        command.Parameters.Add(new SQLiteParameter("@LibraryItemId", item.Id));
                        // The reader, bookmark and note readers here are closed once read, so none
                        // stays open on the shared transaction connection.
                        var reader = command.ExecuteReader();

                        var chapters = new List<Chapter>();

                        while (reader.Read())
                        {
                            var chapter = ReadChapter(reader);
                            // Every chapter, nested or not, points at the item passed in, which
                            // Save(Chapter) needs for LibraryItemId.
                            chapter.LibraryItem = item;

                            var cmdBookmark = connection.CreateCommand();
                            cmdBookmark.Transaction = _transaction;
                            cmdBookmark.CommandText = @"SELECT * FROM Bookmarks WHERE ChapterId = @ChapterId";
                            cmdBookmark.Parameters.Add(new SQLiteParameter("@ChapterId", chapter.Id));
                            var readerBookmark = cmdBookmark.ExecuteReader();

                            while (readerBookmark.Read())
                            {
                                chapter.Bookmarks.Add(ReadBookmark(readerBookmark));
                            }
                            readerBookmark.Close();

                            var cmdNote = connection.CreateCommand();
                            cmdNote.Transaction = _transaction;
                            cmdNote.CommandText = @"SELECT * FROM Notes WHERE ChapterId = @ChapterId";
                            cmdNote.Parameters.Add(new SQLiteParameter("@ChapterId", chapter.Id));
                            // The note reader reuses the bookmark reader variable.
                            readerBookmark = cmdNote.ExecuteReader();

                            while (readerBookmark.Read())
                            {
                                chapter.Notes.Add(ReadNote(readerBookmark));
                            }
                            readerBookmark.Close();

                            // NULL and 0 both mean a top-level chapter.
                            var parentId = reader["ParentId"] == DBNull.Value ? 0 : Convert.ToInt32(reader["ParentId"]);
                            if (parentId == 0)
                            {
                                chapters.Add(chapter);
                            }
                            else
                            {
                                // The parent is searched for among the chapters built so far,
                                // using Flatten over each chapter's Chapters. Rows arrive in
                                // PlayOrder, so a parent must come before its children. If the
                                // parent has not been built yet, Single finds no match and throws
                                // InvalidOperationException, which faults the task.
                                var parent = chapters.Flatten(x => x.Chapters).Single(c => c.Id == parentId);
                                parent.Chapters.Add(chapter);
                                // The link is set in both directions, so Save(Chapter) can later
                                // write ParentId from chapter.Parent.
                                chapter.Parent = parent;
                            }
                        }
                        // The outer reader is closed only after the loop, because the bookmark and
                        // note queries ran while it was still open.
                        reader.Close();

                        if (connection != _connection)
                        {
                            connection.Close();
                        }

                        return chapters;
                    }
                });
        }

        /// <summary>
        /// Explicit IFluent implementation. Calls made through the interface get the instance's
        /// runtime type from object.GetType, so a subclass reports its own type.
        /// </summary>
        Type IFluent.GetType()
        {
            return GetType();
        }
    }
}
