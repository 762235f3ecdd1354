/*
 * Drives IpcClient's static calls against an in-process SyncApp and checks two things: the exact
 * command text the app recorded, and the reply that IpcClient returned or converted. Each test
 * gets a new SyncApp loaded from items.txt, so state changed by one test never reaches another.
 * IpcClient finds the app through the user in LOGNAME, as NoSyncApplicationListening shows, so the
 * constructor sets it before each test. Most tests capture commands through Sent; the last ones
 * cover a missing app, empty paths and unparsable replies.
 */
using System;
using System.Linq;
using FilrIpcClientLib;
using FilrLib;
using FilrSyncApp;
using Xunit;

namespace FilrIpcClientLib.Tests
{
    // One class: the user (LOGNAME) and IpcClient's server-status cache are process-wide.
    public class IpcClientTests : IDisposable
    {
        /// <summary>
        /// Adding the process id gives each test run its own socket name, so parallel runs on one
        /// machine do not meet each other's app.
        /// </summary>
        static readonly string User = "filrtest" + Environment.ProcessId;
        readonly SyncApp _app;

        /// <summary>
        /// xUnit builds a new instance for every test, so LOGNAME is set again here. That undoes
        /// the change NoSyncApplicationListening makes, and the app's table is reloaded.
        /// </summary>
        public IpcClientTests()
        {
            Environment.SetEnvironmentVariable("LOGNAME", User);
            _app = new SyncApp(User, "items.txt");
        }

        /// <summary>
        /// Closing the listener makes the app's Accept throw, which ends its serving thread and
        /// frees the socket name for the next test's SyncApp.
        /// </summary>
        public void Dispose()
        {
            _app.Dispose();
        }

        /// <summary>
        /// The app queues a command before it sends the reply, so once a call has its reply, its
        /// command is already in the snapshot; old entries are cleared first.
        /// </summary>
        string[] Sent(Action call)
        {
            _app.Commands.Clear();
            call();
            return _app.Commands.ToArray();
        }

        [Fact]
        public void AccountDetailsTokenAndSettings()
        {
            string user = null, token = null, settings = null;
            Assert.Equal(new[] { "account get_user", "account get_token", "account get_settings" }, Sent(() =>
            {
                user = IpcClient.GetCurrentUserDetails();
                token = IpcClient.GetTokenId();
                settings = IpcClient.GetAccountSettings();
            }));
            Assert.Equal("{\"name\":\"" + User + "\"}", user);
            // The token is a fresh Guid in its 36-character hyphenated form, so only its shape can
            // be checked.
            Assert.Matches("^{\"token\":\"[0-9a-f-]{36}\"}$", token);
            // The app counts only state-and-path entries, not blacklist or whitelist lines, so
            // items.txt must hold four such entries.
            Assert.Equal("{\"user\":\"" + User + "\",\"items\":4}", settings);
        }

        [Fact]
        public void ServerStatusIsCachedUntilForced()
        {
            string status = null;
            // Exactly one of these three calls reaches the app, and the third returns the cached
            // reply; the process-wide cache is why the count holds only if no other test calls
            // this.
            Assert.Equal(new[] { "account get_state" }, Sent(() =>
            {
                IpcClient.GetFilrServerStatus(false, true);
                IpcClient.GetFilrServerStatus(false, false);
                status = IpcClient.GetFilrServerStatus(true, false);
            }));
            Assert.Equal("{\"state\":\"connected\"}", status);
            // With both flags true, the status is queried again even though a value is cached.
            Assert.Equal(new[] { "account get_state" }, Sent(() => IpcClient.GetFilrServerStatus(true, true)));
        }

        [Fact]
        public void ResetAndRemoveObsoletePaths()
        {
            Assert.Equal(new[] { "account reset_state", "account remove_obsolete_paths" }, Sent(() =>
            {
                Assert.True(IpcClient.accountReset());
                Assert.True(IpcClient.RemoveObsoletePaths());
            }));
        }

        [Fact]
        public void ProcessListsAndDownloadBlocked()
        {
            string black = null, white = null;
            // Both names are sent in quotes, so the space in "a b.txt" stays inside one argument;
            // the app accepts any text after this prefix.
            Assert.Equal(new[] { "account get_process_lists", "account get_process_lists", "account local_blocked_process \"badtool.exe\" \"My Files/a b.txt\"" }, Sent(() =>
            {
                Assert.True(IpcClient.GetBlackList(out black));
                Assert.True(IpcClient.GetWhiteList(out white));
                Assert.True(IpcClient.DownloadBlocked("badtool.exe", "My Files/a b.txt"));
            }));
            // The app answers get_process_lists with both lists together, so GetBlackList and
            // GetWhiteList each receive the same whole reply.
            Assert.Equal("{\"blacklist\":[\"badtool.exe\"],\"whitelist\":[\"WINWORD.EXE\"]}", black);
            Assert.Equal(black, white);
        }

        [Fact]
        public void FileAndDirectoryInfoAndState()
        {
            string[] replies = new string[4];
            // Info calls turn each backslash into four, while state calls and forward slashes pass
            // unchanged. For example, @"My Files\report.docx" is sent with four backslashes.
            Assert.Equal(new[] { @"file get_info My Files\\\\report.docx", "file get_state My Files/report.docx", @"directory get_info My Files\\\\Sub", "directory get_state My Files" }, Sent(() =>
            {
                replies[0] = IpcClient.GetFileInfo(@"My Files\report.docx");
                replies[1] = IpcClient.GetFileState("My Files/report.docx");
                replies[2] = IpcClient.GetDirectoryInfo(@"My Files\Sub");
                replies[3] = IpcClient.GetDirectoryState("My Files");
            }));
            // Each of those four backslashes is JSON-escaped in the reply, which gives eight. The
            // state is online_only because the app keys report.docx with a forward slash, so the
            // backslashed path misses the table and falls back to the default.
            Assert.Equal(new[] { @"{""path"":""My Files\\\\\\\\report.docx"",""state"":""online_only""}", "{\"state\":\"modified\"}",
                @"{""path"":""My Files\\\\\\\\Sub"",""state"":""online_only""}", "{\"state\":\"online_only\"}" }, replies);
        }

        [Fact]
        public void GetSyncInfoOfFileAndFolder()
        {
            SyncInfo file = null, folder = null;
            Assert.Equal(new[] { "file get_sync_info My Files/budget.xlsx", "directory get_sync_info My Files" }, Sent(() =>
            {
                Assert.True(IpcClient.GetSyncInfo("My Files/budget.xlsx", false, out file));
                // The second argument selects the directory form of the command.
                Assert.True(IpcClient.GetSyncInfo("My Files", true, out folder));
            }));
            Assert.Equal(("My Files/budget.xlsx", "conflict"), (file.Path, file.State));
            Assert.Equal(("My Files", "online_only"), (folder.Path, folder.State));
        }

        [Fact]
        public void GetSyncChanges()
        {
            PendingChangesResponse changes = null;
            Assert.Equal(new[] { "directory get_local_changes My Files" }, Sent(() => changes = IpcClient.GetSyncChanges("My Files")));
            // The app lists keys that start with the folder and are modified or in conflict;
            // sorting keeps the check independent of table order.
            Assert.Equal(new[] { "My Files/budget.xlsx", "My Files/report.docx" }, changes.Changes.OrderBy(p => p));
        }

        [Fact]
        public void SynchroniseNowAndSyncFiles()
        {
            string reply = null;
            Assert.Equal(new[] { "file refresh My Files/report.docx", "directory refresh My Files", "sync" }, Sent(() =>
            {
                Assert.True(IpcClient.synchroniseNow("My Files/report.docx", false));
                Assert.True(IpcClient.synchroniseNow("My Files", true));
                // SyncFiles returns the raw reply text, unlike synchroniseNow, which returns only
                // a success flag.
                reply = IpcClient.SyncFiles();
            }));
            Assert.Equal("{\"result\":\"ok\"}", reply);
        }

        [Fact]
        public void UndoLocalChanges()
        {
            Assert.Equal(new[] { "file revert My Files/report.docx", "directory revert My Files" }, Sent(() =>
            {
                Assert.True(IpcClient.UndoLocalChanges("My Files/report.docx", false));
                Assert.True(IpcClient.UndoLocalChanges("My Files", true));
            }));
        }

        [Fact]
        public void MakeOnlineOfflineAndEditOnline()
        {
            MakeOnlineOfflineResponse leave = null, delete = null, offline = null, edit = null;
            Assert.Equal(new[] { "file make_online_only leave_unsynced_changes My Files/report.docx", "file make_online_only delete_unsynced_changes My Files/report.docx",
                "directory make_offline My Files", "file edit_online My Files/notes.txt,42" }, Sent(() =>
            {
                // With the app, leave_unsynced_changes keeps a modified item as it is, while
                // delete_unsynced_changes forces online_only; the arguments here are path,
                // directory, online-only and delete.
                Assert.True(IpcClient.MakeOnlineOffline("My Files/report.docx", false, true, false, out leave));
                Assert.True(IpcClient.MakeOnlineOffline("My Files/report.docx", false, true, true, out delete));
                Assert.True(IpcClient.MakeOnlineOffline("My Files", true, false, true, out offline));
                Assert.True(IpcClient.EditOnline("My Files/notes.txt", "42", out edit));
            }));
            // Traced through the app: report.docx stays modified, then becomes online_only, and
            // the folder becomes offline. edit_online sends "path,id", and the app looks up only
            // the part before the comma.
            Assert.Equal(new[] { "modified", "online_only", "offline", "offline" }, new[] { leave.State, delete.State, offline.State, edit.State });
            Assert.Equal("My Files/notes.txt", edit.Path);
        }

        [Fact]
        public void ResolveConflictAndShowConflictDialog()
        {
            FilrConflictResponse response = null;
            string dialog = null;
            // The three choices map to LocalOnly, ServerOnly and KeepBothFiles. ShowConfictDialog
            // sends resolve_conflict with no choice, so the app sees "My" as the choice, rejects
            // it and reports the whole path.
            Assert.Equal(new[] { "file resolve_conflict LocalOnly My Files/budget.xlsx", "file resolve_conflict ServerOnly My Files/budget.xlsx",
                "file resolve_conflict KeepBothFiles My Files/budget.xlsx", "file resolve_conflict My Files/notes.txt" }, Sent(() =>
            {
                Assert.True(IpcClient.ResolveConflict("My Files/budget.xlsx", IpcClient.ResolveConflictEnum.E_KEEP_LOCAL, out response));
                Assert.True(IpcClient.ResolveConflict("My Files/budget.xlsx", IpcClient.ResolveConflictEnum.E_KEEP_SERVER, out response));
                Assert.True(IpcClient.ResolveConflict("My Files/budget.xlsx", IpcClient.ResolveConflictEnum.E_KEEP_BOTH, out response));
                dialog = IpcClient.ShowConfictDialog("My Files/notes.txt");
            }));
            // response holds the last reply, the KeepBothFiles one, after which the app marks the
            // item offline.
            Assert.Equal(("My Files/budget.xlsx", "offline"), (response.Path, response.State));
            Assert.Equal("{\"path\":\"My Files/notes.txt\",\"state\":\"offline\"}", dialog);
        }

        [Fact]
        public void InformSyncAppAboutDownloadAndDirCreate()
        {
            // The info argument is embedded as raw JSON, not as a string, and the backslash in the
            // path is JSON-escaped to two.
            Assert.Equal(new[] { "file add_external {\"path\":\"My Files\\\\new.txt\",\"info\":{\"size\":3},\"id\":\"7\",\"md5\":\"abc\"}",
                "directory create_local_placeholder_path My Files/New" }, Sent(() =>
            {
                Assert.True(IpcClient.InformSyncAppAboutDownload("7", @"My Files\new.txt", "{\"size\":3}", "abc"));
                // The root and its following separator are stripped, leaving the path relative to
                // the sync folder: "/home/u/Filr/My Files/New" becomes "My Files/New".
                Assert.True(IpcClient.InformSyncAppAboutDirCreate("/home/u/Filr/My Files/New", "/home/u/Filr"));
            }));
        }

        [Fact]
        public void ReplyLongerThanOneBufferArrivesWhole()
        {
            // 70000 characters is more than the app's 65536-byte receive buffer, and the reply is
            // longer still, so both directions cross several reads; the test asserts that the
            // whole reply comes back.
            string path = new string('x', 70000), reply = null;
            Assert.Equal(2, Sent(() => reply = IpcClient.GetFileInfo(path)).Length);
            Assert.Equal("{\"path\":\"" + path + "\",\"state\":\"online_only\"}", reply);
        }

        [Fact]
        public void NoSyncApplicationListening()
        {
            // No app listens under this user, so each call below fails to connect: SendCommand
            // gives null and the others give false.
            Environment.SetEnvironmentVariable("LOGNAME", User + "_gone");
            Assert.Null(IpcClient.SendCommand(0, "account get_user"));
            Assert.False(IpcClient.GetSyncInfo("My Files/notes.txt", false, out _));
            Assert.False(IpcClient.accountReset());
            Assert.False(IpcClient.RemoveObsoletePaths());
            Assert.False(IpcClient.synchroniseNow("My Files", true));
            Assert.False(IpcClient.GetWhiteList(out _));
            Assert.False(IpcClient.DownloadBlocked("badtool.exe", "My Files/a.txt"));
            // Nothing reached the app, because every call failed before connecting.
            Assert.Empty(_app.Commands);
        }

        [Fact]
        public void EmptyPathSendsNothing()
        {
            // An empty path is refused before anything is sent, and each call reports false.
            Assert.Empty(Sent(() =>
            {
                Assert.False(IpcClient.GetSyncInfo("", false, out _));
                Assert.False(IpcClient.UndoLocalChanges("", false));
                Assert.False(IpcClient.MakeOnlineOffline("", false, true, false, out _));
                Assert.False(IpcClient.EditOnline("", "1", out _));
                Assert.False(IpcClient.ResolveConflict("", IpcClient.ResolveConflictEnum.E_KEEP_LOCAL, out _));
            }));
        }

        [Fact]
        public void ErrorReplyFailsDownload()
        {
            // Because info is embedded raw, "not json" makes the whole command invalid JSON; the
            // app answers with an error, and the call reports false.
            Assert.False(IpcClient.InformSyncAppAboutDownload("7", "My Files/new.txt", "not json", "abc"));
        }

        [Fact]
        public void TextThatIsNotJsonConvertsToNull()
        {
            // Text that is not JSON raises a Newtonsoft JsonException, which each converter
            // catches and turns into null.
            Assert.Null(SyncInfo.ConvertToSyncInfoResponse("not json"));
            Assert.Null(FilrConflictResponse.ConvertToFilrConflictResponse("{\"path\":"));
            // An array cannot fill an object, and the number 3 cannot fill a List. Both raise
            // JsonSerializationException, a JsonException, so both also give null.
            Assert.Null(MakeOnlineOfflineResponse.ConvertToMakeOnlineOfflineResponse("[1]"));
            Assert.Null(PendingChangesResponse.ConvertToPendingChangesResponse("{\"changes\":3}"));
        }
    }
}
