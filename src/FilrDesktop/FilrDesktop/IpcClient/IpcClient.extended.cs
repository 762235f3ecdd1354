/*
 * Extends IpcClient with commands sent to the sync application through the private single-argument
 * SendCommand, which picks the user name from environment variables, uses pipe instance 0 and
 * returns null when the named pipe call fails. Each method builds a text command from its
 * arguments, sends it, and reports success as a bool, handing back parsed response objects or raw
 * reply strings through out parameters. Exceptions are caught, logged and turned into false rather
 * than rethrown. Most methods treat an empty reply the same as no reply, but DownloadBlocked,
 * GetBlackList and GetWhiteList accept an empty string as success.
 */
using FilrLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FilrIpcClientLib
{
    public partial class IpcClient
    {
        /// <summary>
        /// Maps the enum to the keyword the sync application expects and sends "file
        /// resolve_conflict &lt;keyword&gt; &lt;path&gt;", e.g. E_KEEP_BOTH with path "Docs\a.txt"
        /// gives "file resolve_conflict KeepBothFiles Docs\a.txt".
        /// </summary>
        public static bool ResolveConflict(string path, ResolveConflictEnum resolveConflictEnum, out FilrConflictResponse resolveConflictResponse)
        {
            bool success = false;
            // Pre-set so callers get a non-null object on the early returns; once a reply is
            // parsed it holds whatever the converter returns, which may be null.
            resolveConflictResponse = new FilrConflictResponse();
            string res = null;
            string command = null;
            try
            {
                if (string.IsNullOrEmpty(path))
                    return success;

                switch (resolveConflictEnum)
                {
                    case ResolveConflictEnum.E_KEEP_LOCAL:
                        {
                            res = "LocalOnly";
                            break;
                        }
                    case ResolveConflictEnum.E_KEEP_SERVER:
                        {
                            res = "ServerOnly";
                            break;
                        }
                    case ResolveConflictEnum.E_KEEP_BOTH:
                        {
                            res = "KeepBothFiles";
                            break;
                        }
                    // Reached only by values cast from integers outside the three declared
                    // members; nothing is sent in that case.
                    default:
                        return success;

                }
                command = "file resolve_conflict " + res + " " + path;
                //debug inst may not be needed, see comments in sendCommand function.
                string output = SendCommand(command);
                // SendCommand returns null when the pipe call fails or its retries run out, and an
                // empty reply is handled the same way.
                if (string.IsNullOrEmpty(output))
                {
                    _log.Error("IpcClient::SendCommand(.[{0}].)", command);
                    return success;
                }
                resolveConflictResponse = FilrConflictResponse.ConvertToFilrConflictResponse(output);
                // Success depends only on the reply converting into an object, not on any field of
                // the parsed response.
                if (resolveConflictResponse != null)
                {
                    success = true;
                }
                else
                {
                    _log.Error("FilrConflictResponse.ConvertoFilrConflictResponse(.[{0}].)", output);
                }

            }
            catch (Exception ex)
            {
                _log.Error("Exception in IpcClient::ResolveConflict(path=[{0}],command=[{1}]),Exception:[{2}]", path, res, ex.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Sends "file revert &lt;path&gt;" or, for folders, "directory revert &lt;path&gt;"; any
        /// non-empty reply counts as success and its text is not examined.
        /// </summary>
        public static bool UndoLocalChanges(string path, Boolean isFolder)
        {
            bool success = false;
            try
            {
                if (string.IsNullOrEmpty(path))
                    return success;

                // The file form is the default and is replaced when isFolder is set.
                string command = "file revert " + path;
                if (isFolder)
                {
                    command = "directory revert " + path;
                }
                //debug inst may not be needed, see comments in sendCommand function.
                string output = SendCommand(command);
                if (string.IsNullOrEmpty(output))
                {
                    _log.Error("IpcClient::SendCommand(.[{0}].)", command);
                    return success;
                }
                success = true;

            }
            catch (Exception ex)
            {
                _log.Error("Exception in IpcClient::UndoLocalChanges(.[{0}].),Exception:[{1}]", path, ex.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Gets Sync status of a file.
        /// </summary>
        public static bool GetSyncInfo(string path, Boolean isFolder, out SyncInfo syncInfoResponse)
        {
            bool success = false;
            // Starts as an empty SyncInfo so the out value is set on the early returns; it becomes
            // null if the reply cannot be converted, with success left false.
            syncInfoResponse = new SyncInfo();
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    _log.Error("Invalid argument - path");
                    return success;
                }
                string command = "";
                if (isFolder)
                {
                    // Folders and files share the get_sync_info subcommand and differ only in the
                    // leading "directory" or "file" word.
                    command = "directory get_sync_info " + path;
                }
                else
                {
                    command = "file get_sync_info " + path;
                }
                //debug inst may not be needed, see comments in sendCommand function.
                string output = SendCommand(command);
                if (string.IsNullOrEmpty(output))
                {
                    _log.Error("IpcClient::SendCommand(.[{0}].)", command);
                    return success;
                }
                syncInfoResponse = SyncInfo.ConvertToSyncInfoResponse(output);
                if (syncInfoResponse == null)
                {
                    _log.Error("SyncInfo.ConverToSyncInfoResponse(.[{0}].)", output);
                }else
                {
                    success = true;
                }

            }
            catch (Exception ex)
            {
                _log.Error("Exception in IpcClient::GetSyncInfo([{0}]) : [{1}]", path, ex.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Get Black list - list of blacklisted applications
        /// </summary>
        public static bool GetBlackList(out string blackList)
        {
            bool success = false;
            blackList = string.Empty;
            try
            {
                // The whole process-list reply is returned unparsed, and it is logged before the
                // null check, so failed calls are logged too.
                string command = "account get_process_lists";
                blackList = SendCommand(command);
                _log.Info("List of blacklisted applications [{0}]", blackList);

                // Null means the pipe call failed; an empty reply string still counts as success
                // here.
                if (blackList == null)
                {
                    success = false;
                }else
                {
                    success = true;
                }

            }
            catch (Exception ex)
            {
                _log.Error("Exception in IpcClient::GetBlackList() : [{0}]", ex.ToString());
            }

            return success;
        }

        /// <summary>
        /// Get White list of applications, the ones which are allowed to access cloud files.
        /// </summary>
        public static bool GetWhiteList(out string whiteList)
        {
            bool success = false;
            whiteList = string.Empty;
            try
            {
                // Sends the same process-list command as GetBlackList and returns the whole raw
                // reply, leaving the caller to pick out the allowed applications.
                string command = "account get_process_lists";
                whiteList = SendCommand(command);
                success = whiteList != null;

            }
            catch (Exception ex)
            {
                _log.Error("Exception in IpcClient::GetWhiteList() : [{0}]", ex.ToString());
            }

            return success;
        }

        /// <summary>
        /// Application must call this method if download is blocked.
        /// </summary>
        public static bool DownloadBlocked(string processName, string path)
        {
            bool success = false;
            try
            {
                // Both values are wrapped in double quotes so names and paths containing spaces
                // arrive as single arguments, e.g. "account local_blocked_process "app.exe"
                // "Docs\a b.txt"".
                string strToFormat = "account local_blocked_process \"{0}\" \"{1}\"";
                string command = string.Format(strToFormat, processName, path);
                // Success needs only a non-null reply; its content is not inspected.
                success = SendCommand(command) != null;

            }
            catch (Exception ex)
            {
                _log.Error("Exception in IpcClient::DownloadBlocked(.[{0}]-[{1}].) : [{2}]", processName, path, ex.ToString());
            }
            return success;
        }

        /// <summary>
        /// Passing Online offline option to sync/Filr app.
        /// </summary>
        public static bool MakeOnlineOffline(string relativePath, bool isFolder, bool canMakeOnline, bool isUnsyncData, out MakeOnlineOfflineResponse response )
        {
            bool success = false;
            response = null;
            string subcmd = null;
            try
            {
                if (string.IsNullOrEmpty(relativePath)){
                    return success;
                }

                // canMakeOnline true with isUnsyncData false keeps unsynced changes, both true
                // deletes them, and canMakeOnline false always selects make_offline whatever
                // isUnsyncData is.
                if (canMakeOnline && !isUnsyncData)
                {
                    subcmd = "make_online_only leave_unsynced_changes";
                }
                else if (canMakeOnline && isUnsyncData)
                {
                    subcmd = "make_online_only delete_unsynced_changes";
                }
                else
                {
                    subcmd = "make_offline";
                }
                string command = "";
                if (isFolder)
                {
                    // Produces e.g. "directory make_offline Docs\Reports" or "file
                    // make_online_only leave_unsynced_changes Docs\a.txt".
                    command = "directory " + subcmd + " " + relativePath;
                }
                else
                {
                    command = "file " + subcmd + " " + relativePath;
                }
                //debug inst may not be needed, see comments in sendCommand function.
                string output = SendCommand(command);
                if (string.IsNullOrEmpty(output))
                {
                    _log.Error("IpcClient::SendCommand(.[{0}].)", command);
                    return success;
                }
                // A reply that cannot be converted leaves response null and success false, so
                // callers must check the return value before using response.
                response = MakeOnlineOfflineResponse.ConvertToMakeOnlineOfflineResponse(output);
                if (response == null)
                {
                    _log.Error("MakeOnlineOfflineResponse.ConvertToMakeOnlineOfflineResponse(.[{0}].)", output);
                }
                else
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Exception in IpcClient::MakeOnlineOffline(path=[{0}],command=[{1}]),Exception:[{2}]", relativePath, subcmd, ex.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Passing Edit online option to sync/Filr app.
        /// </summary>
        public static bool EditOnline(string relativePath, string id, out MakeOnlineOfflineResponse response)
        {
            bool success = false;
            response = null;
            string subcmd = null;
            try
            {
                if (string.IsNullOrEmpty(relativePath))
                    return success;

                subcmd = "edit_online";
                // Path and id are joined by a comma into one argument, e.g. path "Docs\a.docx" and
                // id "42" give "file edit_online Docs\a.docx,42".
                string command = "file " + subcmd + " " + relativePath + "," + id;
                //debug inst may not be needed, see comments in sendCommand function.
                string output = SendCommand(command);
                if (string.IsNullOrEmpty(output))
                {
                    _log.Error("IpcClient::SendCommand(.[{0}].)", command);
                    return success;
                }
                // The edit-online reply is read with the same converter as MakeOnlineOffline, so
                // both hand back a MakeOnlineOfflineResponse.
                response = MakeOnlineOfflineResponse.ConvertToMakeOnlineOfflineResponse(output);
                if (response == null)
                {
                    _log.Error("MakeOnlineOfflineResponse.ConvertToMakeOnlineOfflineResponse(.[{0}].)", output);
                }
                else
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Exception in IpcClient::EditOnline(path=[{0}],command=[{1}]),Exception:[{2}]", relativePath, subcmd, ex.ToString());
                success = false;
            }
            return success;
        }

        //This function tell sync app about new download
        public static bool InformSyncAppAboutDownload(string id,string path, string metadata, string md5)
        {
            bool success = false;
            //convert \ to \\ because json is not processing single '\' properly.
            string convertedsrc = string.Empty;
            try
            {
                convertedsrc = path.Replace("\\", "\\\\");
                // metadata is inserted as a raw JSON value without surrounding quotes, so it must
                // already be valid JSON, while id and md5 are placed inside quotes as given.
                string command = "file add_external {\"path\":\"" + convertedsrc + "\",\"info\":" + metadata + ",\"id\":\"" + id + "\",\"md5\":\""+md5+"\"}";
                string output = SendCommand(command);

                // Besides null or empty, any reply containing the lowercase substring "error"
                // counts as failure.
                if (string.IsNullOrEmpty(output) || output.Contains("error"))
                {
                    _log.Error("IpcClient::SendCommand(.[{0}].)-([{1}])", command, output);
                }
                else
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Exception in IpcClient::InformSyncAppAboutDownload(id=[{0}],src=[{1}]),Exception:[{2}]", id, convertedsrc, ex.ToString());
            }
           
            return success;
        }

        /// <summary>
        /// Sends "directory create_local_placeholder_path &lt;relative path&gt;", where the
        /// relative path is derived from path by dropping the backEndPath prefix.
        /// </summary>
        public static bool InformSyncAppAboutDirCreate(string path, string backEndPath)
        {
            bool success = false;
            string command = "directory create_local_placeholder_path ";
            try
            {
                // Removes backEndPath plus one separator, e.g. "C:\Filr\Docs\New" with backEndPath
                // "C:\Filr" (7 characters) drops 8 characters and sends "Docs\New"; a path shorter
                // than that throws ArgumentOutOfRangeException, caught below.
                string relativePath = path.Remove(0, backEndPath.Count() + 1);
                command = command + relativePath;
                string response = SendCommand(command);
                // Uses the same failure rule as InformSyncAppAboutDownload: null, empty, or a
                // reply containing "error".
                if (string.IsNullOrEmpty(response) || response.Contains("error"))
                {
                    _log.Error("IpcClient::SendCommand(.[{0}].)", command);
                    return success;
                }
                success = true;
            }
            catch (Exception ex)
            {
                _log.Error("Exception in IpcClient::InformSyncAppAboutDirCreate(path=[{0}]),Exception:[{1}]", path, ex.ToString());
                success = false;
            }

            return success;
        }


    }
}
