/*
 * Serves one Perforce workspace: the constructor connects with the given server address, user and
 * workspace name, and every query then goes through that connection's Repository and Client. A
 * path can be local or depot and becomes a file spec by its leading //. Asset lookups and statuses
 * come from file metadata, the workspace's pending changelists are listed afresh on every read,
 * and syncing one revision back starts from the revision the workspace has.
 */
using System.Collections.Generic;
using System.Linq;
using Perforce.P4;
using Solvitra.AssetManager.Infrastructure.Data;
using Solvitra.AssetManager.Interfaces;

namespace Solvitra.AssetManager.P4API
{
    /// <summary>
    /// Connects to one workspace on a Perforce server and hands out its files as assets.
    /// </summary>
    public class P4AssetManager : IAssetManager
    {
        private readonly string _serverAddress, _userName, _clientName;

        public P4AssetManager(string serverAddress, string userName, string clientName)
        {
            _serverAddress = serverAddress;
            _userName = userName;
            _clientName = clientName;
            // Connecting in the constructor means Repository and Client are set before any other
            // member is used.
            this.Connect();
        }

        public Repository Repository { get; private set; }

        public Client Client => this.Repository.Connection.Client;

        /// <summary>
        /// Each read lists the server again and builds new wrappers, so a dictionary kept from an
        /// earlier read misses later changes; keys are the changelist ids cast to uint.
        /// </summary>
        public IDictionary<uint, IChangeList> ChangeLists => this.Repository.GetChangelists(new Options { { "-s", "pending" }, { "-c", _clientName } }).ToDictionary(p => (uint)p.Id, p => (IChangeList)new P4ChangeList(p, this));

        public void Connect()
        {
            this.Repository = new Repository(new Server(new ServerAddress(_serverAddress)));
            this.Repository.Connection.UserName = _userName;
            this.Repository.Connection.Client = new Client { Name = _clientName };
            this.Repository.Connection.Connect(null);
        }

        // A file the server does not know keeps just the given path; the other is derived.
        public IAsset GetAsset(string path)
        {
            var fileSpec = path.ToFileSpec();
            // A null or an empty answer both fall back to bare metadata, with Action None and both
            // revisions 0.
            var fileMeta = this.Repository.GetFileMetaData(null, fileSpec)?.FirstOrDefault() ?? new FileMetaData { DepotPath = fileSpec.DepotPath, LocalPath = fileSpec.LocalPath };
            return new P4Asset(fileMeta, this, null);
        }

        public FileStatus GetFileStatus(string depotPath)
        {
            var fileMeta = this.Repository.GetFileMetaData(null, depotPath.ToFileSpec())?.FirstOrDefault();
            // Action None means not opened, and only then are revisions compared: have #0 against
            // head #2 gives OutOfDate. A file opened for edit gives CheckedOut or Locked whatever
            // its revisions.
            return fileMeta == null ? FileStatus.NotInDepot : fileMeta.Action switch
            {
                FileAction.Add or FileAction.MoveAdd => FileStatus.MarkedForAdd,
                FileAction.Delete or FileAction.MoveDelete => FileStatus.MarkedForDelete,
                FileAction.Edit => fileMeta.OurLock ? FileStatus.Locked : FileStatus.CheckedOut,
                _ => fileMeta.HaveRev < fileMeta.HeadRev ? FileStatus.OutOfDate : FileStatus.UpToDate
            };
        }

        // Syncs the file to the revision before the one the workspace has.
        public bool GetPrevious(string localPath, bool force)
        {
            var fileSpec = localPath.ToFileSpec();
            // The file must be known to the server, or [0] fails on the empty list; with #2 held,
            // previous is 1, and from #1 it is 0, which syncs the file away.
            var previous = this.Repository.GetFileMetaData(null, fileSpec)[0].HaveRev - 1;
            fileSpec.Version = new VersionRange(previous, previous);
            // True when the sync reports a file; false when it skips one, for example one that is
            // already at that revision and not forced.
            return this.Client.SyncFiles(new SyncFilesCmdOptions(force ? SyncFilesCmdFlags.Force : SyncFilesCmdFlags.None, 1), fileSpec).Any();
        }
    }
}
