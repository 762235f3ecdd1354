/*
 * Runs a fixed sequence of IpcClient calls and prints each reply, with the library's Trace output
 * sent to the console; args[0] is read unchecked, so running with no argument throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using FilrIpcClientLib;
using FilrLib;

// Asks the sync application about the item given as argument, makes it offline, and lists its folder's changes.
Trace.Listeners.Add(new ConsoleTraceListener());
string path = args[0];

Console.WriteLine("server status: " + IpcClient.GetFilrServerStatus(true, false));
Console.WriteLine("user: " + IpcClient.GetCurrentUserDetails());
IpcClient.GetSyncInfo(path, false, out SyncInfo info);
Console.WriteLine($"sync info: {info?.Path} is {info?.State}");
IpcClient.MakeOnlineOffline(path, false, false, false, out MakeOnlineOfflineResponse made);
Console.WriteLine($"make offline: {made?.Path} is {made?.State}");
IpcClient.GetSyncInfo(path, false, out info);
Console.WriteLine($"sync info: {info?.Path} is {info?.State}");
string folder = Path.GetDirectoryName(path);
PendingChangesResponse changes = IpcClient.GetSyncChanges(folder);
// A null reply or a null Changes list prints as an empty list instead of throwing.
Console.WriteLine($"changes under {folder}: {string.Join(", ", changes?.Changes ?? new())}");
