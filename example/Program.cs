// The host's part on the stand-in (another user submits two revisions), then the library's use.
using System;
using System.IO;
using System.Linq;
using Perforce.P4;
using Solvitra.AssetManager.P4API;

// A fresh temporary folder per run; bob's workspace sits under root/bob and ann's at root itself,
// so their copies of //depot/logo.txt never share a file.
const string serverAddress = "localhost:1666";
var root = Directory.CreateTempSubdirectory().FullName;
var repository = new Repository(new Server(new ServerAddress(serverAddress)));
var other = repository.CreateClient(new Client { Name = "bob-ws", Root = root + "/bob", OwnerName = "bob" });
var logoSpec = new FileSpec(new DepotPath("//depot/logo.txt"), null, null, null);
Directory.CreateDirectory(root + "/bob/depot");
File.WriteAllText(root + "/bob/depot/logo.txt", "logo v1");
// Host side: the add and the edit each go into the default changelist and each submit makes one
// revision, so the depot ends with #1 "logo v1" and #2 "logo v2", both by bob.
other.AddFiles(new Options(), logoSpec);
other.SubmitFiles("First logo");
other.EditFiles(new Options(), logoSpec);
File.WriteAllText(root + "/bob/depot/logo.txt", "logo v2");
other.SubmitFiles("Brighter logo");
// Ann's workspace has synced nothing yet, so the logo starts out of date there.
repository.CreateClient(new Client { Name = "ann-ws", Root = root });
// A pending changelist of ann-ws, made on the host side; its number is the target of the Move
// below.
var pending = (uint)repository.CreateChangelist(new Changelist { ClientId = "ann-ws" }).Id;

// The constructor connects at once, and on this server the workspace name is looked up then, so
// ann-ws must be created before the manager.
var manager = new P4AssetManager(serverAddress, "ann", "ann-ws");
File.WriteAllText(root + "/notes.txt", "notes");
var notes = manager.GetAsset(root + "/notes.txt");
// Interpolation runs left to right, so FileStatus is read after MarkForAdd has run.
Console.WriteLine($"MarkForAdd {notes.DepotPath}: {notes.MarkForAdd()}, {notes.FileStatus}");
var logo = manager.GetAsset("//depot/logo.txt");
// The caller evaluates result before Step runs, so the status and file contents printed show the
// state after each call.
void Step(string name, object result) => Console.WriteLine($"{name}: {result} ({logo.FileStatus}, local file: {(File.Exists(logo.LocalPath) ? File.ReadAllText(logo.LocalPath) : "none")})");
Step("GetHistory", string.Join("; ", logo.GetHistory().Select(r => $"#{r.Revision} {r.Action} by {r.User}: {r.Description}")));
Step("GetLatest", logo.GetLatest(false));
// GetLatest just brought #2, so this syncs #1.
Step("GetPrevious", logo.GetPrevious(false));
Step("Checkout(true)", logo.Checkout(true));
// Checkout opened the file in the default changelist; after the move, ChangeLists asks the server
// again, and Single expects exactly one file in that changelist.
Step($"Move to {pending}", $"{logo.Move(pending)}, it holds {manager.ChangeLists[pending].AssetDepotPaths.Single()}");
Step("Revert", logo.Revert());
