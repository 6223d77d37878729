using System;

// Opens an FTP server, uploads a file, lists the files and downloads the file back.
// Usage: dotnet run --project example -- <server> <user> <password> <local file>
class Program
{
    static void Main(string[] args)
    {
        string server = args[0], user = args[1], password = args[2], local = args[3];
        string name = System.IO.Path.GetFileName(local);
        using (FTP.FTP ftp = new FTP.FTP())
        {
            ftp.Open(server, user, password);
            Console.WriteLine("Connected: " + ftp.IsFTPConnected());
            Console.WriteLine("Current directory: " + ftp.GetCurrentDirectory());
            ftp.PutFile(local, name);
            Console.WriteLine("Uploaded " + local + " as " + name);
            string[] entries = ftp.GetEntries("", false);
            // GetEntries returns a flat array of triples (name, last write time in ticks, size in
            // bytes), so the index steps by three.
            for (int i = 0; i < entries.Length; i += 3)
            {
                Console.WriteLine("  " + entries[i] + "  " + new DateTime(long.Parse(entries[i + 1])) + "  " + entries[i + 2] + " bytes");
            }
            // The ".downloaded" suffix keeps the download from overwriting the file just uploaded.
            ftp.GetFile(name, local + ".downloaded");
            Console.WriteLine("Downloaded " + name + " as " + local + ".downloaded");
            ftp.Close();
            Console.WriteLine("Closed; connected: " + ftp.IsFTPConnected());
        }
    }
}
