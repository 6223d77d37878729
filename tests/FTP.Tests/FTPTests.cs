/*
 * Tests the FTP class against the live server that ServerFixture starts, which is shared by every
 * test in the class. xUnit builds a new instance for each test, so each test gets its own
 * connected FTP object and its own local temp path, and Dispose closes and deletes them
 * afterwards. Tests put fixtures straight into the server's folder on disk, call one FTP method,
 * then check the result on disk or through the return value.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FTP.Tests
{
    public class FTPTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture server;
        private readonly FTP ftp = new FTP();
        /// <summary>
        /// This file is never created here; tests write it when needed, and File.Delete in Dispose
        /// does nothing if it does not exist.
        /// </summary>
        private readonly string local = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public FTPTests(ServerFixture server)
        {
            this.server = server;
            // Logging in here means every test starts connected, with "/" as the current
            // directory.
            ftp.Open("127.0.0.1", ServerFixture.User, ServerFixture.Password);
        }

        public void Dispose()
        {
            ftp.Dispose();
            File.Delete(local);
        }

        /// <summary>
        /// The server's "/" is the fixture's Root folder, so server names map directly to paths on
        /// disk.
        /// </summary>
        private string OnServer(string name) => Path.Combine(server.Root, name);

        [Fact]
        public void OpenLogsInAndCloseLogsOut()
        {
            Assert.True(ftp.IsFTPConnected());
            ftp.Close();
            Assert.False(ftp.IsFTPConnected());
        }

        [Fact]
        public void PutFileUploads()
        {
            File.WriteAllText(local, "uploaded");
            // A name with a space and a non-ASCII letter checks that both reach the server
            // unchanged.
            ftp.PutFile(local, "put ä.txt");
            Assert.Equal("uploaded", File.ReadAllText(OnServer("put ä.txt")));
        }

        [Fact]
        public void GetFileDownloads()
        {
            File.WriteAllText(OnServer("get.txt"), "downloaded");
            ftp.GetFile("get.txt", local);
            Assert.Equal("downloaded", File.ReadAllText(local));
        }

        [Fact]
        public void DeleteFileDeletes()
        {
            File.WriteAllText(OnServer("delete.txt"), "");
            ftp.DeleteFile("delete.txt");
            Assert.False(File.Exists(OnServer("delete.txt")));
        }

        [Fact]
        public void RenameFileRenames()
        {
            File.WriteAllText(OnServer("old.txt"), "renamed");
            ftp.RenameFile("old.txt", "new name.txt");
            Assert.False(File.Exists(OnServer("old.txt")));
            Assert.Equal("renamed", File.ReadAllText(OnServer("new name.txt")));
        }

        [Fact]
        public void SetCurrentDirectoryChangesWhereNamesPoint()
        {
            Directory.CreateDirectory(OnServer("current"));
            Assert.Equal("/", ftp.GetCurrentDirectory());
            ftp.SetCurrentDirectory("current");
            Assert.Equal("/current", ftp.GetCurrentDirectory());
            File.WriteAllText(local, "inside");
            ftp.PutFile(local, "inside.txt");
            Assert.True(File.Exists(OnServer("current/inside.txt")));
            ftp.SetCurrentDirectory("..");
            Assert.Equal("/", ftp.GetCurrentDirectory());
        }

        [Fact]
        public void CreateDirectoryCreates()
        {
            ftp.CreateDirectory("made");
            Assert.True(Directory.Exists(OnServer("made")));
        }

        [Fact]
        public void GetEntriesListsNameDateAndSizeByKindAndFilter()
        {
            Directory.CreateDirectory(OnServer("list/folder"));
            File.WriteAllText(OnServer("list/a.txt"), "12345");
            File.WriteAllText(OnServer("list/b.log"), "");
            // A fixed UTC time lets the date field be compared exactly as ticks.
            DateTime written = new DateTime(2020, 5, 17, 8, 30, 15, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(OnServer("list/a.txt"), written);
            Directory.SetLastWriteTimeUtc(OnServer("list/folder"), written);
            ftp.SetCurrentDirectory("list");

            // Entries come back as a flat array of triples: name, last-write time in ticks, size
            // in bytes; "*.txt" keeps only a.txt, giving {"a.txt", ticks, "5"}.
            Assert.Equal(new[] { "a.txt", written.Ticks.ToString(), "5" }, ftp.GetEntries("*.txt", false));
            // An empty filter lists every file; indexes 0, 3, 6 and so on are the names, sorted so
            // the check does not depend on listing order.
            Assert.Equal(new[] { "a.txt", "b.log" }, ftp.GetEntries("", false).Where((_, i) => i % 3 == 0).OrderBy(n => n));
            // Passing true lists only directories, and a directory reports size "0".
            Assert.Equal(new[] { "folder", written.Ticks.ToString(), "0" }, ftp.GetEntries("", true));
            Assert.Empty(ftp.GetEntries("*.none", false));
        }

        [Fact]
        public void FailuresThrowTheirOwnMessages()
        {
            // A separate instance keeps the failed login from touching the connected one.
            FTP other = new FTP();
            Assert.Equal("Error openning connection.", Assert.Throws<Exception>(() => other.Open("127.0.0.1", ServerFixture.User, "wrong")).Message);
            Assert.False(other.IsFTPConnected());

            // This folder exists only so that CreateDirectory("exists") fails.
            Directory.CreateDirectory(OnServer("exists"));
            Assert.Equal("Error getting file.", Assert.Throws<Exception>(() => ftp.GetFile("missing.txt", local)).Message);
            // A failed download must leave no partial local file.
            Assert.False(File.Exists(local));
            // The local file still does not exist at this point, so the upload fails on the local
            // side.
            Assert.Equal("Error uploading file.", Assert.Throws<Exception>(() => ftp.PutFile(local, "missing.txt")).Message);
            Assert.Equal("Error deleting file.", Assert.Throws<Exception>(() => ftp.DeleteFile("missing.txt")).Message);
            Assert.Equal("Error renaming file.", Assert.Throws<Exception>(() => ftp.RenameFile("missing.txt", "other.txt")).Message);
            Assert.Equal("Error setting directory.", Assert.Throws<Exception>(() => ftp.SetCurrentDirectory("missing")).Message);
            // A failed change of directory leaves the current directory at "/".
            Assert.Equal("/", ftp.GetCurrentDirectory());
            Assert.Equal("Error creating directory", Assert.Throws<Exception>(() => ftp.CreateDirectory("exists")).Message);
        }
    }
}
