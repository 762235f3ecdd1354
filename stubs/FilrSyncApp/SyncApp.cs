// Stand-in for the Filr sync application: serves IpcClient's commands on the abstract unix socket that
// stubs/kernel32 connects for the pipe \\.\pipe\novell_filr_<user>, from a table path -> sync state.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace FilrSyncApp
{
    public sealed class SyncApp : IDisposable
    {
        const string Ok = "{\"result\":\"ok\"}";
        const string PipePrefix = "\\\\.\\pipe\\novell_filr_";
        static readonly string[] ConflictChoices = { "LocalOnly", "ServerOnly", "KeepBothFiles" };

        readonly string _user;
        readonly string _token = Guid.NewGuid().ToString();
        readonly Dictionary<string, string> _items = new Dictionary<string, string>();
        readonly List<string> _blacklist = new List<string>();
        readonly List<string> _whitelist = new List<string>();
        readonly Socket _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        /// <summary>Every command received, in order.</summary>
        public ConcurrentQueue<string> Commands { get; } = new ConcurrentQueue<string>();

        /// <param name="itemsFile">Optional: one "&lt;state&gt; &lt;path&gt;", "blacklist &lt;process&gt;" or "whitelist &lt;process&gt;" a line.</param>
        public SyncApp(string user, string itemsFile)
        {
            _user = user;
            foreach (var line in itemsFile == null ? new string[0] : File.ReadAllLines(itemsFile))
            {
                var parts = line.Split(' ', 2);
                if (parts.Length < 2)
                    continue;
                if (parts[0] == "blacklist")
                    _blacklist.Add(parts[1]);
                else if (parts[0] == "whitelist")
                    _whitelist.Add(parts[1]);
                else
                    _items[parts[1]] = parts[0];
            }
            _listener.Bind(new UnixDomainSocketEndPoint("\0" + PipePrefix + user));
            _listener.Listen();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            string user = (Environment.GetEnvironmentVariable("LOGNAME") ?? Environment.GetEnvironmentVariable("USER")
                ?? Environment.GetEnvironmentVariable("LNAME") ?? Environment.GetEnvironmentVariable("USERNAME") ?? Environment.UserName).Trim();
            new SyncApp(user, args.Length > 0 ? args[0] : null);
            Console.WriteLine("Serving " + PipePrefix + user);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _listener.Dispose();
        }

        void Serve()
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = _listener.Accept();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    try
                    {
                        var command = new MemoryStream();
                        var buffer = new byte[65536];
                        int n;
                        while ((n = client.Receive(buffer)) > 0)
                        {
                            int end = Array.IndexOf(buffer, (byte)0, 0, n);
                            command.Write(buffer, 0, end < 0 ? n : end);
                            if (end >= 0)
                                break;
                        }
                        string text = Encoding.UTF8.GetString(command.ToArray());
                        Console.WriteLine(text);
                        Commands.Enqueue(text);
                        client.Send(Encoding.UTF8.GetBytes(Reply(text)));
                    }
                    catch (Exception)
                    {
                        // the client went away, or the command was cut short: no reply
                    }
                }
            }
        }

        string Reply(string command)
        {
            switch (command)
            {
                case "account get_state": return Json(new { state = "connected" });
                case "account get_user": return Json(new { name = _user });
                case "account get_token": return Json(new { token = _token });
                case "account get_settings": return Json(new { user = _user, items = _items.Count });
                case "account get_process_lists": return Json(new { blacklist = _blacklist, whitelist = _whitelist });
                case "account reset_state": _items.Clear(); return Ok;
                case "account remove_obsolete_paths": return Ok;
                case "sync": Synchronise(""); return Ok;
            }
            if (command.StartsWith("account local_blocked_process "))
                return Ok;

            var words = command.Split(' ', 3);
            if (words.Length < 3 || (words[0] != "file" && words[0] != "directory"))
                return Json(new { error = "unknown command" });
            string path = words[2];
            string[] choice = path.Split(' ', 2);
            switch (words[1])
            {
                case "get_info":
                case "get_sync_info":
                    return Item(path);
                case "get_state":
                    return Json(new { state = State(path) });
                case "get_local_changes":
                    return Json(new { changes = _items.Where(i => i.Key.StartsWith(path) && Unsynced(i.Value)).Select(i => i.Key) });
                case "refresh":
                    Synchronise(path);
                    return Ok;
                case "revert":
                    Synchronise(path);
                    return Item(path);
                case "make_offline":
                    _items[path] = "offline";
                    return Item(path);
                case "make_online_only":
                    if (choice[0] == "delete_unsynced_changes" || !Unsynced(State(choice[1])))
                        _items[choice[1]] = "online_only";
                    return Item(choice[1]);
                case "resolve_conflict":
                    if (!ConflictChoices.Contains(choice[0]) || choice.Length < 2)
                        return Item(path);
                    _items[choice[1]] = "offline";
                    return Item(choice[1]);
                case "edit_online":
                    return Item(path.Split(',')[0]);
                case "create_local_placeholder_path":
                    _items[path] = "online_only";
                    return Ok;
                case "add_external":
                    try
                    {
                        _items[JsonDocument.Parse(path).RootElement.GetProperty("path").GetString()] = "offline";
                        return Ok;
                    }
                    catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException)
                    {
                        return Json(new { error = e.Message });
                    }
            }
            return Json(new { error = "unknown command" });
        }

        void Synchronise(string under)
        {
            foreach (var path in _items.Keys.Where(p => p.StartsWith(under) && _items[p] == "modified").ToList())
                _items[path] = "offline";
        }

        string State(string path)
        {
            return _items.TryGetValue(path, out var state) ? state : "online_only";
        }

        static bool Unsynced(string state)
        {
            return state == "modified" || state == "conflict";
        }

        string Item(string path)
        {
            return Json(new { path, state = State(path) });
        }

        static string Json(object value)
        {
            return JsonSerializer.Serialize(value);
        }
    }
}
