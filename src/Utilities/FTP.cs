/*
 * Wraps the WinINet FTP functions in a class that keeps one session handle and one connection
 * handle. Open creates both handles. The file and directory methods pass the connection handle to
 * the matching native call, and all of them except GetCurrentDirectory throw a plain Exception
 * when that call returns false. GetEntries lists the remote matches for a filter as a flat string
 * array, turning FILETIME values into ticks through GetTime. Close and Dispose release both
 * handles and set them back to zero, and the other methods expect Open to have succeeded first.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace FTP
{
    /// <summary>
    /// Plain holder that pairs an entry name with a DateTime.
    /// </summary>
    public class cDirEntry
    {
        public string stName;
        public DateTime dDate;

        public cDirEntry()
        {
        }
    }

    /// <summary>
    /// Implements IDisposable so that a using block ends by calling Close.
    /// </summary>
    public class FTP : IDisposable
    {
        public double DLLVersion { get { return 1.3; } }
        private const int INTERNET_OPEN_TYPE_PRECONFIG = 0;
        private const int INTERNET_OPEN_TYPE_DIRECT = 1;
        private const int INTERNET_OPEN_TYPE_PROXY = 2;
        private const int INTERNET_OPEN_TYPE_PRECONFIG_WITH_NO_AUTOPROXY = 4;
        private const int INTERNET_DEFAULT_FTP_PORT = 21;
        private const int INTERNET_FLAG_TRANSFER_BINARY = 2;
        private const int GENERIC_WRITE = 1073741824;
        private const int FILE_SHARE_WRITE = 2;
        private const int OPEN_EXISTING = 3;
        private const int FILE_ATTRIBUTE_DIRECTORY = 16;
        private const int FILE_ATTRIBUTE_NORMAL = 128;
        private const int INTERNET_SERVICE_FTP = 1;
        private const int INTERNET_FLAG_PASSIVE = 134217728;
        private const int INTERNET_FLAG_DONT_CACHE = 67108864;
        /// <summary>
        /// This is 0x80000000 stored as a signed int, the flag that makes WinINet fetch from the
        /// server instead of its cache.
        /// </summary>
        private const int INTERNET_FLAG_RELOAD = -2147483648;
        private const int MAX_PATH = 260;
        /// <summary>
        /// Session handle from InternetOpen, where zero means none is held.
        /// </summary>
        private int hInternet;
        /// <summary>
        /// Connection handle from InternetConnect, where zero means not connected; Close and
        /// IsFTPConnected test it with greater-than-zero.
        /// </summary>
        private int hFtp;
        /// <summary>
        /// Context value passed to every native call that accepts one; the constructor sets it to
        /// 1.
        /// </summary>
        private int nID;
        /// <summary>
        /// Fixed en-US culture so the numbers GetEntries turns into strings do not depend on the
        /// thread's culture.
        /// </summary>
        private CultureInfo cul;

        /// <summary>
        /// VBByRefStr marshals each string as a by-reference buffer, which is why every string
        /// argument in these imports is passed with ref.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int InternetOpen([MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszAgent, int dwAccessType, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszProxy, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszProxyBypass, int dwFlags);
        [DllImport("wininet.dll",SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int InternetConnect(int hInternet, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszServerName, int nServerPort, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszUserName, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszPassword, int dwService, int dwFlags, int dwContext);
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool InternetCloseHandle(int hInternet);
        [DllImport("wininet.dll", SetLastError = true, CharSet= CharSet.Auto)]
        private static extern bool FtpGetFile(int hConnect, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszRemoteFile, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszNewFile, bool fFailIfExists, int dwFlagsAndAttributes, int dwFlags, int dwContext);
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool FtpPutFile(int hConnect, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszLocalFile, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszNewRemoteFile, int dwFlags, int dwContext);
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool FtpDeleteFile(int hConnect, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszFileName);
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool FtpRenameFile(int hConnect, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszExisting, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszNew);
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int FtpFindFirstFile(int hConnect, [MarshalAs(UnmanagedType.VBByRefStr)]ref string searchFile, ref WIN32_FIND_DATA findFileData, int flags, int context);
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool InternetFindNextFile(int hConnect, ref WIN32_FIND_DATA lpvFindData);
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool FtpCreateDirectory(int hConnect, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszDirectory);
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool FtpRemoveDirectory(int hConnect, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszDirectory);
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool FtpSetCurrentDirectory(int hConnect, [MarshalAs(UnmanagedType.VBByRefStr)]ref string lpszDirectory);
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool FtpGetCurrentDirectory(int hConnect, StringBuilder lpszCurrentDirectory, ref int p2);

        /// <summary>
        /// Sequential layout mirrors the native find-data record, so field order and the fixed
        /// string sizes (MAX_PATH and 14 characters) must not change.
        /// </summary>
        [Serializable()]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WIN32_FIND_DATA
        {
            public int dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public int nFileSizeHigh;
            public int nFileSizeLow;
            public int dwReserved0;
            public int dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternate;   
        }

        /// <summary>
        /// A 64-bit count of 100-nanosecond intervals split into two unsigned 32-bit halves, low
        /// half first.
        /// </summary>
        public struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }
    
        /// <summary>
        /// Opens a direct session (no proxy) and connects to the host on port 21 in passive mode,
        /// storing both handles for later calls.
        /// </summary>
        public void Open(string URL, string UserName, string Password)
        {
            string stProxyBypass, stProxy, stAgent = "PosPDA";

            stProxy = "";
            stProxyBypass = "";
            // The last argument is the flags parameter, and the constant passed there is 0, so no
            // open flags are set.
            hInternet = InternetOpen(ref stAgent, INTERNET_OPEN_TYPE_DIRECT, ref stProxy, ref stProxyBypass, INTERNET_OPEN_TYPE_PRECONFIG );

            hFtp = InternetConnect(hInternet, ref URL, INTERNET_DEFAULT_FTP_PORT, ref UserName, ref Password, INTERNET_SERVICE_FTP, INTERNET_FLAG_PASSIVE, nID);
            // If the connect fails, the session handle is closed before throwing so the native
            // handle is released.
            if (hFtp == 0)
            {
                InternetCloseHandle(hInternet);
                throw ( new Exception("Error openning connection.") );
            }
        }

        /// <summary>
        /// Closes the connection before the session it belongs to, and zeroes each field so a
        /// second Close or Dispose closes nothing.
        /// </summary>
        public void Close()
        {
            if(hFtp > 0){ InternetCloseHandle(hFtp); }
            hFtp = 0;
            if(hInternet > 0){ InternetCloseHandle(hInternet); }
            hInternet = 0;
        }

        /// <summary>
        /// Downloads remote SrcFile to local DstFile, overwriting an existing local file because
        /// fFailIfExists is false; RELOAD | TRANSFER_BINARY bypasses the cache and copies bytes
        /// unchanged.
        /// </summary>
        public void GetFile(string SrcFile, string DstFile)
        {
            if (FtpGetFile(hFtp, ref SrcFile, ref DstFile, false, FILE_ATTRIBUTE_NORMAL
                , (INTERNET_FLAG_RELOAD | INTERNET_FLAG_TRANSFER_BINARY), nID) == false)
            {
                throw( new Exception("Error getting file.") );
            }
        }

        /// <summary>
        /// Uploads local SrcFile to remote DstFile in binary mode.
        /// </summary>
        public void PutFile(string SrcFile, string DstFile)
        {
            if ( FtpPutFile(hFtp, ref SrcFile, ref DstFile, INTERNET_FLAG_TRANSFER_BINARY, nID) == false)
            {
                throw (new Exception("Error uploading file."));
            }
        }

        public void DeleteFile(string SrcFile)
        {
            if( FtpDeleteFile(hFtp, ref SrcFile) == false)
            {
                throw ( new Exception("Error deleting file."));
            }
        }

        public void RenameFile(string SrcFile, string DestFile)
        {
            if(FtpRenameFile(hFtp, ref SrcFile, ref DestFile) == false)
            {
                throw(new Exception("Error renaming file."));
            }
        }

        /// <summary>
        /// Gives the native call a MAX_PATH-character buffer, with nSize holding that length on
        /// entry. The native result is not checked, so this method never throws.
        /// </summary>
        public string GetCurrentDirectory()
        {
            int nSize; 
            StringBuilder CurDir = new StringBuilder();

            CurDir.Capacity = MAX_PATH;
            nSize = MAX_PATH;

            FtpGetCurrentDirectory(hFtp, CurDir, ref nSize);
            return CurDir.ToString();
        }

        /// <summary>
        /// Changes the remote working directory, which later relative paths on this connection
        /// resolve against.
        /// </summary>
        public void SetCurrentDirectory(string Dir)
        {
            if(FtpSetCurrentDirectory(hFtp, ref Dir) == false)
            {
                throw(new Exception("Error setting directory."));
            }
        }

        public void CreateDirectory(string Dir)
        {
            if(FtpCreateDirectory(hFtp, ref Dir) == false)
            {
                throw(new Exception("Error creating directory"));
            }
        }

        /// <summary>
        /// Returns three strings for each match, in this order: the name, the last-write time as
        /// DateTime ticks, and the size ("0" when listing directories). Dir true keeps only
        /// directories and Dir false keeps only files. For example, two matching files give a
        /// six-element array, and no matches give an empty array.
        /// </summary>
        public string[] GetEntries(string Filter, bool Dir)
        {
            WIN32_FIND_DATA findData = new WIN32_FIND_DATA();

            int hFind;
            System.Collections.ArrayList aryEntry = new System.Collections.ArrayList();
            // The first match comes back in findData from this call itself, and hFind is zero when
            // nothing matches.
            hFind = FtpFindFirstFile(hFtp, ref Filter, ref findData, INTERNET_FLAG_RELOAD, nID);

            // The first match must be tested here, before the loop. Because && binds tighter than
            // ||, it is kept only when its directory bit agrees with Dir.
            if(hFind != 0 && ((findData.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) == 0 && Dir == false ||
                ((findData.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) > 0 && Dir == true)))
            {
                aryEntry.Add(findData.cFileName);

                aryEntry.Add(GetTime(findData.ftLastWriteTime).Ticks.ToString(cul));

                // Only nFileSizeLow is used, so the size shown is the low 32 bits of the file size
                // as a signed int.
                if(Dir){ aryEntry.Add("0"); }else{ aryEntry.Add(findData.nFileSizeLow.ToString(cul)); }
            }
            // Each call overwrites findData with the next match until the native call returns
            // false.
            while(InternetFindNextFile(hFind, ref findData))
            {
                if ((((findData.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) == 0) && Dir == false) ||
                    ((findData.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) > 0) && Dir == true)
                {
                    aryEntry.Add(findData.cFileName);
                    aryEntry.Add(GetTime(findData.ftLastWriteTime).Ticks.ToString(cul));
                    if(Dir){ aryEntry.Add("0"); }else{ aryEntry.Add(findData.nFileSizeLow.ToString(cul)); }
                }
            }
            InternetCloseHandle(hFind);
            // ToArray with typeof(string) produces a typed string array rather than object[].
            return (string[])aryEntry.ToArray(typeof(string));

        }

        /// <summary>
        /// Puts the low half in bytes 0–3 and the high half in bytes 4–7, so on a little-endian
        /// machine ToInt64 gives (high &lt;&lt; 32) | low. Both formats count 100-nanosecond ticks,
        /// but DateTime counts from year 1 and FILETIME from year 1601, so 1600 years are added.
        /// For example, a FILETIME of 0 gives DateTime ticks 0 (year 1), which becomes the start of
        /// year 1601.
        /// </summary>
        private DateTime GetTime(FILETIME lpTime)
        {
            byte[] AllTime = new byte[8];
            byte[] HighTime;
            byte[] LowTime;
            LowTime = System.BitConverter.GetBytes(lpTime.dwLowDateTime);
            HighTime = System.BitConverter.GetBytes(lpTime.dwHighDateTime);
            LowTime.CopyTo(AllTime, 0);
            HighTime.CopyTo(AllTime, 4);
            DateTime oTime = new DateTime(BitConverter.ToInt64(AllTime, 0));
            return ( oTime.AddYears(1600) );
        }

        /// <summary>
        /// Takes the current UTC time, moves it back 1600 years, and splits its 64-bit tick count
        /// into low bytes 0–3 and high bytes 4–7 of a FILETIME, the reverse of GetTime.
        /// </summary>
        private FILETIME SetTime(System.DateTime oTime)
        {
            byte[] AllTime = new byte[8];
            byte[] HighTime;
            byte[] LowTime = new byte[4];
            HighTime = new byte[4];
            oTime = DateTime.UtcNow.AddYears(-1600);
            AllTime = System.BitConverter.GetBytes(oTime.Ticks);
            System.Array.Copy(AllTime, 0, LowTime, 0, 4);
            System.Array.Copy(AllTime, 4, HighTime, 0, 4);
            FILETIME NewFile = new FILETIME();
            NewFile.dwHighDateTime = BitConverter.ToUInt32(HighTime, 0);
            NewFile.dwLowDateTime = BitConverter.ToUInt32(LowTime, 0);
            return ( NewFile );
        }

        /// <summary>
        /// Reports only whether a connection handle is held; it sends nothing over the network.
        /// </summary>
        public bool IsFTPConnected()
        {
            return (hFtp > 0);
        }

        /// <summary>
        /// Handles start at zero, so Close or Dispose before Open closes nothing.
        /// </summary>
        public FTP()
        {
            cul = new CultureInfo("en-US", false);
            hInternet = 0;
            hFtp = 0;
            nID = 1;
        }
        /// <summary>
        /// Dispose does exactly what Close does.
        /// </summary>
        public void Dispose()
        {
            this.Close();
        }
    }

}
