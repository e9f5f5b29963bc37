// Stand-in for the Perforce .NET API and a Perforce server: the members this project calls, on one
// store in memory per server address and on the workspace files (//x maps to <Root>/x). CreateClient,
// CreateChangelist and SubmitFiles are the host's part, for the example and tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Perforce.P4;

public record PathSpec(string Path);
public record DepotPath(string Path) : PathSpec(Path);
public record LocalPath(string Path) : PathSpec(Path);
public record VersionRange(int Lower, int Upper);
public record ServerAddress(string Uri);
public record Server(ServerAddress Address);

public class FileSpec(DepotPath depotPath, PathSpec clientPath, LocalPath localPath, VersionRange version)
{
    public DepotPath DepotPath = depotPath;
    public LocalPath LocalPath = localPath;
    public VersionRange Version = version;

    public FileSpec() : this(null, null, null, null) { }

    public FileSpec StripVersion() => new FileSpec(DepotPath, clientPath, LocalPath, null);
}

public enum FileAction { None, Add, Edit, Delete, MoveAdd, MoveDelete }

public class FileMetaData
{
    public DepotPath DepotPath;
    public LocalPath LocalPath;
    public FileAction Action;
    public int HeadRev, HaveRev, Change;
    public bool OurLock;
}

public class FileHistory
{
    public int Revision, ChangelistId;
    public FileAction Action;
    public string UserName, Description;
    public DateTime Date;
    internal string Content;
}

public class Changelist
{
    public int Id;
    public string ClientId;
    public IList<FileMetaData> Files;
}

// Flags as the command line spells them, with their values.
public class Options : Dictionary<string, string>
{
    protected void Set(bool on, string flag, object value = null)
    {
        if (on) this[flag] = value?.ToString();
    }

    internal int Number(string flag, int otherwise) => TryGetValue(flag, out var value) ? int.Parse(value) : otherwise;
}

public enum GetFileHistoryCmdFlags { None, IncludeInherited }

public class GetFileHistoryCmdOptions : Options
{
    /// <summary>
    /// The flags are ignored here, so IncludeInherited adds nothing, whereas the Perforce API turns
    /// it into -i.
    /// </summary>
    public GetFileHistoryCmdOptions(GetFileHistoryCmdFlags flags, int changelistId, int maxItems)
    {
        Set(changelistId > 0, "-c", changelistId);
        Set(maxItems > 0, "-m", maxItems);
    }
}

public enum SyncFilesCmdFlags { None, Force }

public class SyncFilesCmdOptions : Options
{
    /// <summary>
    /// maxItems is ignored here, whereas the Perforce API passes a positive value on as -m.
    /// </summary>
    public SyncFilesCmdOptions(SyncFilesCmdFlags flags, int maxItems) => Set(flags == SyncFilesCmdFlags.Force, "-f");
}

public class ReopenCmdOptions : Options
{
    /// <summary>
    /// fileType is ignored here, whereas the Perforce API passes a given type on as -t.
    /// </summary>
    public ReopenCmdOptions(int changeListId, string fileType) => Set(true, "-c", changeListId);
}

internal class Store
{
    internal static readonly ConcurrentDictionary<string, Store> All = new();
    internal Dictionary<string, List<FileHistory>> Depot = new();
    internal Dictionary<string, Client> Clients = new();
    internal List<Changelist> Pending = new();
    internal int LastChange;
}

public class Repository(Server server)
{
    private readonly Store _store = Store.All.GetOrAdd(server.Address.Uri, _ => new Store());

    public Connection Connection => field ??= new Connection { Store = _store };

    public Client CreateClient(Client client)
    {
        client.Store = _store;
        return _store.Clients[client.Name] = client;
    }

    public Changelist CreateChangelist(Changelist changelist)
    {
        changelist.Id = ++_store.LastChange;
        _store.Pending.Add(changelist);
        return changelist;
    }

    // The pending changelists of the workspace -c, each with the files open in it.
    public IList<Changelist> GetChangelists(Options options)
    {
        // This stub needs -c and ignores -s, always giving pending changelists; without -c it
        // throws, whereas Perforce then lists the changelists of every workspace.
        var client = _store.Clients[options["-c"]];
        var pending = _store.Pending.Where(c => c.ClientId == client.Name).ToList();
        pending.ForEach(c => c.Files = client.Opened.Values.Where(f => f.Change == c.Id).ToList());
        return pending;
    }

    // filelog: newest first, within each spec's range, up to change -c, at most -m a file.
    public IList<FileHistory> GetFileHistory(Options options, params FileSpec[] files) => files.SelectMany(f => Connection.Client.Revisions(f)
        .Where(r => r.Revision >= (f.Version?.Lower ?? 0) && r.Revision <= (f.Version?.Upper ?? int.MaxValue) && r.ChangelistId <= options.Number("-c", int.MaxValue))
        .Reverse().Take(options.Number("-m", int.MaxValue))).ToList();

    // fstat: nothing for a file neither in the depot nor opened.
    public IList<FileMetaData> GetFileMetaData(Options options, params FileSpec[] files) => files.Select(Connection.Client.Stat).Where(m => m != null).ToList();
}

public class Connection
{
    internal Store Store;
    /// <summary>
    /// Never read here: submits record the workspace owner as the user, whereas a Perforce server
    /// records the connection's user.
    /// </summary>
    public string UserName;
    public Client Client;

    public void Connect(Options options) => Client = Store.Clients[Client.Name];
}

public class Client
{
    internal Store Store;
    internal Dictionary<string, int> Have = new();
    internal Dictionary<string, FileMetaData> Opened = new();
    public string Name, Root, OwnerName;

    internal string ToLocal(string depot) => Path.GetFullPath(Path.Combine(Root, depot.Substring(2)));

    internal string ToDepot(FileSpec spec) => spec.DepotPath?.Path ?? "//" + Path.GetRelativePath(Root, spec.LocalPath.Path).Replace('\\', '/');

    internal List<FileHistory> Revisions(FileSpec spec) => Store.Depot[ToDepot(spec)];

    internal FileMetaData Stat(FileSpec spec)
    {
        var depot = ToDepot(spec);
        var file = Opened.GetValueOrDefault(depot) ?? new FileMetaData { DepotPath = new DepotPath(depot) };
        (file.LocalPath, file.HeadRev, file.HaveRev) = (new LocalPath(ToLocal(depot)), Store.Depot.GetValueOrDefault(depot)?.Count ?? 0, Have.GetValueOrDefault(depot));
        return file.HeadRev == 0 && file.Action == FileAction.None ? null : file;
    }

    public IList<FileSpec> GetClientFileMappings(params FileSpec[] files) => files.Select(f => new FileSpec(new DepotPath(ToDepot(f)), null, new LocalPath(ToLocal(ToDepot(f))), null)).ToList();

    // To head or the range's upper end (#0 removes the file); skips opened files, and unforced, held ones.
    public IList<FileSpec> SyncFiles(Options options, params FileSpec[] files) => files.Where(spec =>
    {
        var depot = ToDepot(spec);
        var revisions = Revisions(spec);
        var revision = Math.Min(spec.Version?.Upper ?? int.MaxValue, revisions.Count);
        if (Opened.ContainsKey(depot) || (Have.GetValueOrDefault(depot) == revision && !options.ContainsKey("-f")))
            return false;
        Put(ToLocal(depot), revision > 0 ? revisions[revision - 1].Content : null);
        Have[depot] = revision;
        return true;
    }).ToList();

    public IList<FileSpec> EditFiles(Options options, params FileSpec[] files) => Each(files, (depot, local) =>
    {
        Open(depot, Have.GetValueOrDefault(depot) > 0, "file(s) not on client", FileAction.Edit);
        File.SetAttributes(local, FileAttributes.Normal);
    });

    public IList<FileSpec> AddFiles(Options options, params FileSpec[] files) => Each(files, (depot, local) =>
        Open(depot, File.Exists(local), "file(s) not found", FileAction.Add, options.Number("-c", 0)));

    public IList<FileSpec> DeleteFiles(Options options, params FileSpec[] files) => Each(files, (depot, local) =>
    {
        Open(depot, Have.GetValueOrDefault(depot) > 0, "file(s) not on client", FileAction.Delete);
        File.Delete(local);
    });

    public IList<FileSpec> LockFiles(Options options, params FileSpec[] files) => Each(files, (depot, local) => OpenedFile(depot).OurLock = true);

    public IList<FileSpec> ReopenFiles(Options options, params FileSpec[] files) => Each(files, (depot, local) => OpenedFile(depot).Change = options.Number("-c", 0));

    // Back to the revision held, read-only; a file opened for add stays on disk.
    public IList<FileSpec> RevertFiles(Options options, params FileSpec[] files) => Each(files, (depot, local) =>
    {
        OpenedFile(depot);
        Opened.Remove(depot);
        var have = Have.GetValueOrDefault(depot);
        if (have > 0) Put(local, Store.Depot[depot][have - 1].Content);
    });

    public IList<FileSpec> MoveFiles(FileSpec fromFile, FileSpec toFile, Options options)
    {
        var source = OpenedFile(ToDepot(fromFile));
        // Only a file open for edit may move here, whereas p4 move also accepts a file open for
        // add.
        Open(ToDepot(toFile), source.Action == FileAction.Edit, "source not opened for edit", FileAction.MoveAdd, source.Change);
        source.Action = FileAction.MoveDelete;
        var target = ToLocal(ToDepot(toFile));
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.Move(ToLocal(source.DepotPath.Path), target);
        return new[] { toFile };
    }

    // Submits what is open in the default changelist as one new change; returns its number.
    public int SubmitFiles(string description)
    {
        var change = ++Store.LastChange;
        foreach (var file in Opened.Values.Where(f => f.Change == 0).ToList())
        {
            var depot = file.DepotPath.Path;
            Store.Depot.TryAdd(depot, new List<FileHistory>());
            var revisions = Store.Depot[depot];
            revisions.Add(new FileHistory { Revision = revisions.Count + 1, ChangelistId = change, Action = file.Action, UserName = OwnerName,
                Date = DateTime.Now, Description = description, Content = file.Action is FileAction.Delete or FileAction.MoveDelete ? null : File.ReadAllText(ToLocal(depot)) });
            Have[depot] = revisions.Count;
            Opened.Remove(depot);
            Put(ToLocal(depot), revisions[^1].Content);
        }
        return change;
    }

    private IList<FileSpec> Each(FileSpec[] files, Action<string, string> action)
    {
        Array.ForEach(files, spec => action(ToDepot(spec), ToLocal(ToDepot(spec))));
        return files;
    }

    private void Open(string depot, bool allowed, string refusal, FileAction action, int change = 0)
    {
        // Refusals throw a plain Exception here, whereas the Perforce API raises P4Exception.
        if (!allowed) throw new Exception($"{depot} - {refusal}.");
        Opened.TryAdd(depot, new FileMetaData { DepotPath = new DepotPath(depot), Action = action, Change = change });
    }

    private FileMetaData OpenedFile(string depot) => Opened.TryGetValue(depot, out var file) ? file : throw new Exception($"{depot} - file(s) not opened on this client.");

    private static void Put(string local, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(local));
        if (File.Exists(local)) File.SetAttributes(local, FileAttributes.Normal);
        File.Delete(local);
        if (content == null) return;
        File.WriteAllText(local, content);
        File.SetAttributes(local, FileAttributes.ReadOnly);
    }
}
