-- Schema of EmptyDb.db, the database each user starts with (Resources.EmptyDbFile).
-- Rebuild: rm -f EmptyDb.db && sqlite3 EmptyDb.db < EmptyDb.sql
CREATE TABLE ProcessNames (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE ProductTypes (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE Folders (Id INTEGER PRIMARY KEY, ProductTypeId INTEGER, Name TEXT NOT NULL);
CREATE TABLE LibraryItems (
    Id INTEGER PRIMARY KEY,
    ProductTypeId INTEGER,
    FolderId INTEGER,
    Author TEXT,
    Buyout DATETIME,
    Categories TEXT,
    CoverImage BLOB,
    Description TEXT,
    ExpireDate DATETIME,
    InsertDate DATETIME,
    UpdateDate DATETIME,
    Language TEXT,
    Publisher TEXT,
    Size INTEGER NOT NULL DEFAULT 0,
    Title TEXT,
    Version INTEGER NOT NULL DEFAULT 0,
    Volume INTEGER NOT NULL DEFAULT 0,
    IsDownloaded BOOLEAN NOT NULL DEFAULT 0,
    OpenDate DATETIME,
    LastPageNumber INTEGER,
    LastChapterId INTEGER,
    ReadProgress INTEGER NOT NULL DEFAULT 0);
CREATE TABLE Chapters (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    LibraryItemId INTEGER NOT NULL,
    Title TEXT NOT NULL DEFAULT '',
    PlayOrder INTEGER NOT NULL DEFAULT 0,
    Source TEXT NOT NULL DEFAULT '',
    LastPage INTEGER NOT NULL DEFAULT 0,
    ParentId INTEGER);
CREATE TABLE Bookmarks (Id INTEGER PRIMARY KEY AUTOINCREMENT, ChapterId INTEGER NOT NULL, Position INTEGER NOT NULL);
CREATE TABLE Notes (Id INTEGER PRIMARY KEY AUTOINCREMENT, ChapterId INTEGER NOT NULL, Position INTEGER NOT NULL, Text TEXT NOT NULL DEFAULT '');
CREATE TABLE Blobs (Id INTEGER PRIMARY KEY AUTOINCREMENT, Data BLOB, LibraryItemId INTEGER, Type INTEGER NOT NULL);
CREATE TABLE Languages (Code TEXT, Name TEXT, Number INTEGER);
CREATE TABLE Espeak (Id INTEGER PRIMARY KEY, Num TEXT NOT NULL DEFAULT '', TLine TEXT NOT NULL DEFAULT '');
INSERT INTO Espeak (Id, Num, TLine) VALUES (1, '', '');
