/*
 * Exercises the Perforce asset layer on the in-memory server. The constructor builds the depot
 * through a host workspace h, connects a manager as ann to workspace w, and takes the asset for
 * //depot/a.txt before anything is synced. Each test drives IAsset operations and checks
 * FileStatus, the readonly flag or the file under _root. xUnit makes a new instance per test, so
 * no test sees another's files or changelists.
 */
using System;
using System.IO;
using System.Linq;
using Perforce.P4;
using Solvitra.AssetManager.Infrastructure.Data;
using Solvitra.AssetManager.Interfaces;
using Solvitra.AssetManager.P4API;
using Xunit;

// Each test: its own server with //depot/a.txt at "one" and "two", and an empty workspace at _root.
public class AssetTests
{
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly Repository _host;
    private readonly P4AssetManager _manager;
    private readonly IAsset _asset;
    /// <summary>
    /// Where //depot/a.txt lands in workspace w, whose root is _root.
    /// </summary>
    private string Local => _root + "/depot/a.txt";

    public AssetTests()
    {
        // Stores are shared per address within the process, so a Guid address keeps each test's
        // depot apart.
        var address = Guid.NewGuid().ToString();
        _host = new Repository(new Server(new ServerAddress(address)));
        // The host workspace lives under _root/h so that its files never collide with w's at
        // _root.
        var other = _host.CreateClient(new Client { Name = "h", Root = _root + "/h", OwnerName = "bob" });
        var spec = new FileSpec(new DepotPath("//depot/a.txt"), null, null, null);
        Directory.CreateDirectory(_root + "/h/depot");
        File.WriteAllText(_root + "/h/depot/a.txt", "one");
        other.AddFiles(new Options(), spec);
        other.SubmitFiles("first");
        other.EditFiles(new Options(), spec);
        File.WriteAllText(_root + "/h/depot/a.txt", "two");
        other.SubmitFiles("second");
        _host.CreateClient(new Client { Name = "w", Root = _root });
        _manager = new P4AssetManager(address, "ann", "w");
        // Taken with nothing synced: w holds #0 against head #2.
        _asset = _manager.GetAsset("//depot/a.txt");
    }

    private IAsset NewFile(string name)
    {
        // Content equals the name; the file exists on disk but not in the depot.
        File.WriteAllText(_root + "/" + name, name);
        return _manager.GetAsset(_root + "/" + name);
    }

    /// <summary>
    /// Made on the host side, yet listed by _manager.ChangeLists because it belongs to w.
    /// </summary>
    private uint NewChangeList() => (uint)_host.CreateChangelist(new Changelist { ClientId = "w" }).Id;

    [Fact]
    public void GetAssetDerivesTheOtherPath()
    {
        // Neither file is in the depot, so the other path comes from the workspace root:
        // _root/b.txt maps to //b.txt.
        Assert.Equal("//b.txt", _manager.GetAsset(_root + "/b.txt").DepotPath);
        Assert.Equal(_root + "/depot/c.txt", _manager.GetAsset("//depot/c.txt").LocalPath);
    }

    [Fact]
    public void FileStatusTellsDepotAgainstWorkspace()
    {
        // Have #0 is below head #2, so OutOfDate.
        Assert.Equal(FileStatus.OutOfDate, _asset.FileStatus);
        Assert.Equal(FileStatus.NotInDepot, this.NewFile("b.txt").FileStatus);
    }

    [Fact]
    public void HistoryIsNewestFirstAndRevisionInfoPicksOne()
    {
        Assert.Equal(new[] { 2, 1 }, _asset.GetHistory().Select(r => r.Revision));
        // Without an argument the head revision is expected; #3 lies past the head, so null.
        Assert.Equal("second", _asset.GetRevisionInfo().Description);
        Assert.Equal("bob", _asset.GetRevisionInfo(1).User);
        Assert.Null(_asset.GetRevisionInfo(3));
    }

    [Fact]
    public void GetLatestSyncsHeadReadonlyOnceUnlessForced()
    {
        Assert.True(_asset.GetLatest(false));
        Assert.Equal("two", File.ReadAllText(this.Local));
        Assert.True(_asset.IsReadonly());
        Assert.Equal(FileStatus.UpToDate, _asset.FileStatus);
        // w already has #2, so an unforced sync skips the file and gives false; forcing syncs it
        // again.
        Assert.False(_asset.GetLatest(false));
        Assert.True(_asset.GetLatest(true));
    }

    [Fact]
    public void GetPreviousSyncsTheRevisionBefore()
    {
        _asset.GetLatest(false);
        Assert.True(_asset.GetPrevious(false));
        Assert.Equal("one", File.ReadAllText(this.Local));
        // Back at #1 with head #2, so OutOfDate again.
        Assert.Equal(FileStatus.OutOfDate, _asset.FileStatus);
    }

    [Fact]
    public void CheckoutOpensForEditAndLocks()
    {
        // Nothing is synced first, and the stub opens for edit only a file the workspace holds, so
        // this passes only if Checkout brings the file into the workspace itself.
        _asset.Checkout(false);
        Assert.Equal(FileStatus.CheckedOut, _asset.FileStatus);
        Assert.False(_asset.IsReadonly());
        // Calling Checkout again on the opened file, this time with a lock, moves it from
        // CheckedOut to Locked.
        _asset.Checkout(true);
        Assert.Equal(FileStatus.Locked, _asset.FileStatus);
    }

    [Fact]
    public void LockNeedsAnOpenedFile()
    {
        // The file is not opened yet; the expected message names the asset rather than repeating
        // the server's refusal.
        Assert.Equal("Could not lock //depot/a.txt", Assert.Throws<Exception>(() => _asset.Lock()).Message);
        _asset.Checkout(false);
        _asset.Lock();
        Assert.Equal(FileStatus.Locked, _asset.FileStatus);
    }

    [Fact]
    public void MarkForAddPlainAndIntoTheAssetsChangeList()
    {
        var plain = this.NewFile("b.txt");
        plain.MarkForAdd();
        Assert.Equal(FileStatus.MarkedForAdd, plain.FileStatus);
        var loose = this.NewFile("d.txt");
        loose.MarkForAdd("text");
        Assert.Equal(FileStatus.MarkedForAdd, loose.FileStatus);
        var number = this.NewChangeList();
        var typed = this.NewFile("c.txt");
        // The add is expected to land in the asset's changelist; reading ChangeLists afresh picks
        // up the new file.
        typed.ChangeList = _manager.ChangeLists[number];
        typed.MarkForAdd("binary");
        Assert.Equal(new[] { typed.LocalPath }, _manager.ChangeLists[number].AssetLocalPaths);
    }

    [Fact]
    public void MarkForDeleteRemovesTheLocalFile()
    {
        _asset.GetLatest(false);
        _asset.MarkForDelete();
        Assert.Equal(FileStatus.MarkedForDelete, _asset.FileStatus);
        // Deleting removes the workspace copy at once, before any submit.
        Assert.False(File.Exists(this.Local));
    }

    [Fact]
    public void MoveBetweenChangeListsByNumberAndByChangeList()
    {
        _asset.Checkout(false);
        var first = this.NewChangeList();
        var second = this.NewChangeList();
        _asset.Move(first);
        Assert.Equal(first, _asset.ChangeList.Number);
        // The second check reads ChangeLists afresh, since a wrapper keeps the files of its own
        // read.
        _asset.Move(_manager.ChangeLists[second]);
        Assert.Equal(new[] { "//depot/a.txt" }, _manager.ChangeLists[second].AssetDepotPaths);
    }

    [Fact]
    public void MoveAssetMovesTheOpenedFile()
    {
        _asset.Checkout(false);
        // The folder sub does not exist yet; the move creates it, and the new depot path is open
        // as a move-add, hence MarkedForAdd.
        _asset.MoveAsset(_root + "/depot/sub/b.txt");
        Assert.Equal("two", File.ReadAllText(_root + "/depot/sub/b.txt"));
        Assert.Equal(FileStatus.MarkedForAdd, _manager.GetAsset("//depot/sub/b.txt").FileStatus);
    }

    [Fact]
    public void RevertRestoresTheRevisionHeld()
    {
        _asset.Checkout(false);
        File.WriteAllText(this.Local, "changed");
        // The edit is thrown away and the held #2 is written back; with have equal to head the
        // file is UpToDate.
        _asset.Revert();
        Assert.Equal("two", File.ReadAllText(this.Local));
        Assert.Equal(FileStatus.UpToDate, _asset.FileStatus);
    }

    [Fact]
    public void ReadonlyFlagOnTheLocalFileOnly()
    {
        _asset.GetLatest(false);
        _asset.SetReadonly(false);
        Assert.False(_asset.IsReadonly());
        // //depot/c.txt is neither in the depot nor on disk, so both readonly calls expect
        // FileNotFoundException.
        var missing = _manager.GetAsset("//depot/c.txt");
        Assert.Throws<FileNotFoundException>(() => missing.IsReadonly());
        Assert.Throws<FileNotFoundException>(() => missing.SetReadonly(true));
    }
}
