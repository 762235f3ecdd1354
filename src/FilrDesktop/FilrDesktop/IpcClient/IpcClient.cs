using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using FilrLib;
using FilrLog;

namespace FilrIpcClientLib
{
    public partial class IpcClient
    {
        /// <summary>
        /// Win32 error codes read after a failed CallNamedPipe: 234 means the reply did not fit the
        /// read buffer, and 2 means no pipe of that name exists.
        /// </summary>
        const int ERROR_MORE_DATA = 234;
        const int ERROR_FILE_NOT_FOUND = 2;
        /// <summary>
        /// This is the total number of attempts, not extra retries. Every failure except a missing
        /// pipe uses one up.
        /// </summary>
        const int MAX_CONNECT_RETRY = 3;
        /// <summary>
        /// This is the base reply buffer. Each ERROR_MORE_DATA adds another 64 KiB, so the third
        /// and last attempt reads up to 192 KiB.
        /// </summary>
        const uint MAX_BUFFER_SIZE = 64 * 1024;

        private static readonly IFilrLog _log = FilrLogManager.GetLogger(typeof(IpcClient));

        [DllImport("kernel32.dll", EntryPoint = "CallNamedPipe")]
        static extern bool CallNamedPipe(
            string lpNamedPipeName, // pipe name
            byte[] lpInBuffer, // write buffer
            uint nInBufferSize, // size of write buffer (65535 max)
            [Out] byte[] lpOutBuffer, // read buffer
            uint nOutBufferSize, // size of read buffer (65535 max)
            out uint lpBytesRead, // number of bytes read
            uint nTimeOut); // time-out interval
        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        static extern uint GetLastError();
        #region Filr APIs
        public static IFilrLog Log
        {
            get
            {
                return _log;
            }
        }
        /// <summary>
        /// Returns null when the pipe call fails or the reply cannot be converted. Exceptions are
        /// logged, not thrown.
        /// </summary>
        public static PendingChangesResponse GetSyncChanges(string path)
        {
            PendingChangesResponse outputObject = null;
            try
            {
                string command = "directory get_local_changes " + path;
                string res = SendCommand(0, command);
                outputObject = PendingChangesResponse.ConvertToPendingChangesResponse(res);
            }
            catch (Exception e)
            {
                _log.Error("Exception in IpcClient::GetSyncChanges([{0}])-[{1}]",path,e.ToString());
            }
            return outputObject;                
        }
        /// <summary>
        /// This method and the two below return true whenever any reply arrives, even an empty one.
        /// The reply text is never checked.
        /// </summary>
        public static bool accountReset()
        {
            //Reset the account
            bool result = false;
            try
            {
                String command = "account reset_state";
                result = SendCommand(command) != null;
            }
            catch (Exception e)
            {
                _log.Error("Exception in IpcClient::accountReset() - [{0}]", e.ToString());
                result = false;
            }
            return result;
        }

        public static bool RemoveObsoletePaths()
        {
            bool result = false;
            try
            {
                String command = "account remove_obsolete_paths";
                result = SendCommand(command) != null;
            }
            catch (Exception e)
            {
                _log.Error("Exception in IpcClient::RemoveObsoletePaths() - [{0}]", e.ToString());
                result = false;
            }
            return result;
        }

        public static bool synchroniseNow(string path, Boolean isFolder)
        {
            bool result = false;
            try
            {
                string command = string.Empty;
                if (isFolder)
                {
                    command = "directory refresh " + path;
                }
                else
                {
                    command = "file refresh " + path;
                }
                
                result = SendCommand(command) != null;
            }
            catch (Exception e)
            {
                _log.Error("Exception in IpcClient::synchroniseNow([{0}]) - [{1}]",path,e.ToString());
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Get user Details of logged in user.
        /// </summary>
        /// <returns>
        /// Its json fromat for logged in user
        /// </returns>
        public static string GetCurrentUserDetails()
        {
            // string.Empty is returned only if an exception is thrown before the call. A failed
            // pipe call yields null, so callers of this and the getters below must handle both.
            string res = string.Empty;
            try
            {
                string command = "account get_user";
                //debug inst may not be needed, see comments in sendCommand function.
                res = SendCommand(0, command);
            }
            catch
            {
            }
            return res;
        }

        /// <summary>
        /// Get metadata of selected file.
        /// </summary>
        /// <returns>
        /// Its json fromat for selected file
        /// </returns>
        public static string GetFileInfo(string mPath)
        {
            string res = string.Empty;
            try
            {
                // In a Regex replacement only $ is special, so this verbatim string inserts four
                // backslashes for each one matched. For example, a\b becomes a\\\\b.
                string path = Regex.Replace(mPath, @"\\", @"\\\\");
                string command = "file get_info " + path;
                //debug inst may not be needed, see comments in sendCommand function. 
                res = SendCommand(0, command);
            }
            catch
            {
            }
            return res;
        }

        public static string GetFileState(string mPath)
        {
            string res = string.Empty;
            try
            {
                // The path is sent unchanged here, unlike in GetFileInfo. The same holds for
                // GetDirectoryState.
                string command = "file get_state " + mPath;
                res = SendCommand(0, command);
            }
            catch
            {
            }
            return res;
        }

        public static string GetDirectoryInfo(string mPath)
        {
            string res = string.Empty;
            try
            {
                string path = Regex.Replace(mPath, @"\\", @"\\\\");
                string command = "directory get_info " + path;
                //debug inst may not be needed, see comments in sendCommand function.
                res = SendCommand(0, command);
            }
            catch
            {
            }
            return res;
        }
        public static string GetDirectoryState(string mPath)
        {
            string res = string.Empty;
            try
            {
                string command = "directory get_state " + mPath;
                //debug inst may not be needed, see comments in sendCommand function.
                res = SendCommand(0, command);
            }
            catch
            {
            }
            return res;
        }
        public static string SyncFiles()
        {
            string res = string.Empty;
            try
            {
                string command = "sync";
                //debug inst may not be needed, see comments in sendCommand function.
                res = SendCommand(0, command);
            }
            catch
            {
            }
            return res;
        }
        static string serverStatus = "";
        static string accountsettings = "";
        static DateTime lastServerStatusCheckTime = System.DateTime.Now;
        static object syncSyncStatus = new object();
        /// <summary>
        /// With getFromCache and no forced update, a cached status of any age is returned.
        /// Otherwise the private overload applies its 5-second rule.
        /// </summary>
        public static string GetFilrServerStatus(bool getFromCache, bool forceServerUpdate)
        {
            string res = "";
            try
            {
                // The lock serializes reads and writes of serverStatus and
                // lastServerStatusCheckTime made through this entry point.
                lock (syncSyncStatus)
                {
                    if (!forceServerUpdate && getFromCache == true)
                    {
                        if (string.IsNullOrEmpty(serverStatus))
                        {
                            res = GetFilrServerStatus(forceServerUpdate);
                        }
                        else
                        {
                            res = serverStatus;
                        }
                    }
                    else
                    {
                        res = GetFilrServerStatus(forceServerUpdate);
                    }
                }
            }
            catch
            {
            }
            return res;
        }

        private static string GetFilrServerStatus(bool forceServerUpdate)
        {
            try
            {
                // A non-empty status younger than 5 seconds is reused unless an update is forced.
                if (!string.IsNullOrEmpty(serverStatus))
                {
                    //don't check server status very often
                    if (forceServerUpdate == false)
                    {
                        if ((System.DateTime.Now - lastServerStatusCheckTime).TotalSeconds <= 5)
                        {
                            return serverStatus;
                        }
                    }
                }
                // The time is stamped before the call. A failed call stores null in serverStatus,
                // so the next call queries again instead of serving the failure.
                lastServerStatusCheckTime = System.DateTime.Now;
                string command = "account get_state";
                //debug inst may not be needed, see comments in sendCommand function.
                serverStatus = SendCommand(0, command);
            }
            catch
            {
            }
            return serverStatus;
        }
        public static string GetTokenId()
        {
            string res = string.Empty;
            try
            {
                string command = "account get_token";
                //debug inst may not be needed, see comments in sendCommand function.
                res = SendCommand(0, command);
            }
            catch
            {
            }
            return res;
        }
        public static string GetAccountSettings()
        {
            string res = string.Empty;
            try
            {
                string command = "account get_settings";
                res = SendCommand(0, command);
            }
            catch
            {
            }
            return res;
        }

        public static string ShowConfictDialog(string mPath)
        {
            string output = string.Empty;
            try
            {
                string command = "file resolve_conflict " + mPath;
                output = SendCommand(0, command);
            }
            catch
            {
            }
            return output;
        }
        #endregion

        #region Private Function
        private static string SendCommand(string command)
        {
            string username = null;

            // Some environment variables are named differently on various platforms,
            // so we just try a few different names.
            username = Environment.GetEnvironmentVariable("LOGNAME");
            if (username == null)
                username = Environment.GetEnvironmentVariable("USER");
            if (username == null)
                username = Environment.GetEnvironmentVariable("LNAME");
            if (username == null)
                username = Environment.GetEnvironmentVariable("USERNAME");

            // Apparently we don't use multiple instances in the ui, so
            // simplify the client by always using instance 0.
            if (username == null)
                return SendCommand(Environment.UserName, 0, command);
            else
                return SendCommand(username, 0, command);
        }
        /// <summary>
        /// The username is the first of LOGNAME, USER, LNAME and USERNAME that is set, falling back
        /// to Environment.UserName.
        /// </summary>
        public static string SendCommand(int debugInstance, string command)
        {
            string username = null;

            // Some environment variables are named differently on various platforms,
            // so we just try a few different names.
            username = Environment.GetEnvironmentVariable("LOGNAME");
            if (username == null)
                username = Environment.GetEnvironmentVariable("USER");
            if (username == null)
                username = Environment.GetEnvironmentVariable("LNAME");
            if (username == null)
                username = Environment.GetEnvironmentVariable("USERNAME");

            if (username == null)
                return SendCommand(Environment.UserName, debugInstance, command);
            else
                return SendCommand(username, debugInstance, command);
        }

        /// <summary>
        /// Returns the raw reply text, or null on any failure. A null username makes Trim throw,
        /// which is caught and also gives null.
        /// </summary>
        private static string SendCommand(string username, int inst, string cmd)
        {
            try
            {
                string retval = string.Empty;
                username = username.Trim();

                // For example, username "user" with inst 2 gives \\.\pipe\novell_filr_user_2. An
                // inst of 0 or below adds no suffix.
                string pipename = "\\\\.\\pipe\\novell_filr_" + username;
                if (inst > 0)
                {
                    pipename += "_" + inst;
                }

                //append NULL
                Byte[] command = UTF8Encoding.UTF8.GetBytes(cmd + Convert.ToChar(0x0));
                // The appended NUL is part of the encoded bytes and is counted in cmdlen, so it is
                // sent with the command.
                UInt32 cmdlen = (UInt32)command.Length;

                // Retry a few times, since the server may be busy/out of resources.
                int retries;
                int datacnt;
                // Each attempt is a complete CallNamedPipe transaction that resends the whole
                // command and reads the reply from the start. After ERROR_MORE_DATA only the
                // buffer and the timeout grow.
                for(retries = 0, datacnt = 0; retries < MAX_CONNECT_RETRY; ++retries)
                {
                    Byte[] buffer = new Byte[MAX_BUFFER_SIZE * (datacnt + 1)];
                    uint bufferSize = (uint)buffer.Length;

                    UInt32 numBytes = 0;

                    // The timeout is in milliseconds and grows with the buffer: 3000, 6000, then
                    // 9000.
                    bool result = CallNamedPipe(pipename, command, cmdlen, buffer, bufferSize, out numBytes, (uint)((datacnt + 1) * 3 * 1000));

                    // ERROR_MORE_DATA means that there are more pieces of the message left to
                    // read.  Just loop around again and it'll pick up the next part.
                    if (result == false)
                    {
                        // This must be read straight after the failed call, before any other call
                        // can change the thread's last error.
                        uint lastError = GetLastError();
                        //When user info not found on pipe then this error will come
                        if (ERROR_FILE_NOT_FOUND == lastError && cmd == "account get_state")
                        {
                            Log.Warn("Unable to connect with Filr application. Check if the Filr application is running.");
                        }
                        else
                        {
                            _log.Info("Calling Named pipe with parameters: [{0}, {1}, {2}]", pipename, cmd, cmdlen);
                            _log.Error("CallNamedPipe([{0}]-[{1}]) failed.", cmd, lastError);
                        }
                        // If the file does not exist, that means that the server is down, so
                        // fail.
                        if (ERROR_FILE_NOT_FOUND == lastError)
                        {
                            // No pipe means nothing is listening, so further attempts are skipped
                            // and null is returned.
                            break;
                        }

                        // If there is just more data, then spin around the while loop
                        // for one more iteration.  Otherwise, just fail and return.
                        if (ERROR_MORE_DATA != lastError) {
                            // Any other error is logged again and retried with the same buffer
                            // size and timeout.
                            _log.Error("CallNamedPipe([{0}]-[{1}]) failed.", cmd, lastError);
                        }
                        else
                        {
                            datacnt++;
                        }
                    }
                    else
                    {
                        // Only the numBytes actually written into the buffer are decoded.
                        retval = Encoding.UTF8.GetString(buffer, 0, (int)numBytes);
                        return retval;
                    }
                }

            }
            catch (Exception ex)
            {

                _log.Error("IPCClient::SendCommand([{0}]), [{1}]", cmd, ex.ToString());
            }
            // Reached after an exception, a missing pipe, or three failed attempts.
            return null;
        }

        /// <summary>
        /// ResolveConflict maps these to LocalOnly, ServerOnly and KeepBothFiles.
        /// </summary>
        public enum ResolveConflictEnum
        {
            E_KEEP_LOCAL,
            E_KEEP_SERVER,
            E_KEEP_BOTH
        }
        #endregion

    }
}
