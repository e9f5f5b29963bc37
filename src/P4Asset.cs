/*
 * Represents one Perforce file as an asset, holding its depot and local paths, head revision and
 * action, and turns each operation into a client or repository call. Every call goes through the
 * private RunWithRetry helpers. They allow ten attempts and reconnect the asset manager after the
 * first failure, so lasting errors surface as an exception with an operation-specific message.
 * When either path is missing, it is converted from the other through the asset manager. A fresh
 * FileSpec is built from both paths for each command.
 */
using System;
using Perforce.P4;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IO = System.IO;
using Solvitra.AssetManager.Interfaces;
using Solvitra.AssetManager.Infrastructure.Data;

namespace Solvitra.AssetManager.P4API
{
    public class P4Asset : IAsset
    {
        /// <summary>
        /// Number of attempts per command passed to CommandRunner. The first failed attempt also
        /// triggers a reconnect.
        /// </summary>
        private const int Retry = 10;
        public string Action { get; set; }
        public IAssetManager AssetManager { get; }

        private IChangeList _changeList;

        public IChangeList ChangeList
        {
            get
            {
                // Finds the first known changelist that lists this asset by local or depot path,
                // compared case-insensitively. A match is cached, but a miss leaves the field
                // null, so the search runs again on the next read.
                if (_changeList == null)
                {
                    _changeList = this.AssetManager.ChangeLists.Values.FirstOrDefault(p=> p.AssetLocalPaths.Contains(this.LocalPath, StringComparer.CurrentCultureIgnoreCase) || p.AssetDepotPaths.Contains(this.DepotPath, StringComparer.CurrentCultureIgnoreCase));
                }

                return _changeList;
            }
            set => _changeList = value;
        }


        private string _depotPath;

        public string DepotPath
        {
            get
            {
                // An empty depot path is derived from the local path on every read and is never
                // stored. LocalPath does the reverse.
                if (string.IsNullOrEmpty(_depotPath))
                {
                    return LocalPath.ToDepotPath(this.P4AssetManager);
                }
                return _depotPath;
            }
            set => _depotPath = value;
        }

        public int Revision { get; set; }

        private string _localPath;

        public string LocalPath
        {
            get
            {
                if (string.IsNullOrEmpty(_localPath))
                {
                    return DepotPath.ToLocalPath(this.P4AssetManager);
                }
                return _localPath;
            }
            set => _localPath = value;
        }

        public FileSpec FileSpec
        {
            get
            {
                // Built anew on each read from the current path properties, without a revision.
                return new FileSpec(new DepotPath(DepotPath), null, new LocalPath(LocalPath), null);
            }

            private set
            {
                if (value.DepotPath != null)
                    this.DepotPath = value.DepotPath.Path;
                if (value.LocalPath != null)
                    this.LocalPath = value.LocalPath.Path;
            }
        }

        /// <summary>
        /// Asks the asset manager on every read instead of caching the result.
        /// </summary>
        public FileStatus FileStatus => this.P4AssetManager.GetFileStatus(this.DepotPath);

        private P4AssetManager P4AssetManager => this.AssetManager as P4AssetManager;

        /// <summary>
        /// Each path is assigned only when the metadata has it, so the missing one is derived
        /// later. A null changelist leaves the lazy lookup in ChangeList to fill it in.
        /// </summary>
        internal P4Asset(FileMetaData fileMeta, IAssetManager assetManager, IChangeList changelist)
        {
            if (fileMeta.LocalPath != null)
                LocalPath = fileMeta.LocalPath.Path;
            if (fileMeta.DepotPath != null)
                DepotPath = fileMeta.DepotPath.Path;
            Action = fileMeta.Action.ToString();
            Revision = fileMeta.HeadRev;
            AssetManager = assetManager;
            _changeList = changelist;
        }

        public IList<RevisionInfo> GetHistory(int maxHistoryLength = 100, int latestChangelist = 0, int oldestRevision = 0, int newestRevision = int.MaxValue)
        {
            var filespec = FileSpec.StripVersion();
            // Replaces any version with a revision range. With the defaults 0 to int.MaxValue any
            // revision qualifies, and maxHistoryLength caps the number of entries.
            filespec.Version = new VersionRange(oldestRevision, newestRevision);
            IList<FileHistory> assetHistory = this.RunWithRetry(() => this.P4AssetManager.Repository.GetFileHistory(new GetFileHistoryCmdOptions(GetFileHistoryCmdFlags.IncludeInherited, latestChangelist, maxHistoryLength), new[] { filespec }), "Could not get history for asset");
            return assetHistory.Select(p => p.ToRevisionInfo()).ToList();
        }

        public RevisionInfo GetRevisionInfo(int revision = 0)
        {
            // Zero selects the revision recorded at construction. For example, Revision 7 requests
            // the range 7 to 7 with a limit of one entry. An empty result yields null.
            if (revision == 0)
            {
                revision = this.Revision;
            }
            var result = GetHistory(1, 0, revision, revision);
            if (result != null && result.Count > 0)
            {
                return result[0];
            }
            return null;
        }

        public bool Checkout(bool lockAsset)
        {
            // Forces a sync before opening for edit. Each step retries on its own, and true is
            // always returned because failures surface as exceptions.
            this.GetLatest(true);

            this.RunWithRetry(() => this.P4AssetManager.Client.EditFiles(new Options(), new[] { this.FileSpec }), $"Could not check out {this.DepotPath}");

            if (lockAsset)
            {
                this.RunWithRetry(() => this.P4AssetManager.Client.LockFiles(new Options(), new[] { this.FileSpec }), $"Could not lock {this.DepotPath}");
            }

            return true;
        }

        public bool GetLatest(bool force)
        {
            // Returns whether the sync reported any file. When force is true, the force flag is
            // set.
            return this.RunWithRetry(() => this.P4AssetManager.Client.SyncFiles(new SyncFilesCmdOptions(force ? SyncFilesCmdFlags.Force : SyncFilesCmdFlags.None, 1), new[] { this.FileSpec }).Any(), $"Could not get latest on {this.DepotPath}");
        }

        public bool GetPrevious(bool force)
        {
            return this.RunWithRetry(() => this.P4AssetManager.GetPrevious(this.LocalPath, force), $"Could not get previous on {this.DepotPath}");
        }

        public bool IsReadonly()
        {
            // A missing local file throws instead of returning false.
            if (!IO.File.Exists(this.LocalPath))
                throw new IO.FileNotFoundException(this.LocalPath);
            return new FileInfo(this.LocalPath).IsReadOnly;
        }

        public bool Lock()
        {
            this.RunWithRetry(()=> this.P4AssetManager.Client.LockFiles(new Options(), new[] { this.FileSpec }), $"Could not lock {this.DepotPath}");
            return true;
        }

        public bool MarkForAdd()
        {
            this.RunWithRetry(() => this.P4AssetManager.Client.AddFiles(new Options(), new[] { this.FileSpec }), $"Could not mark {this.DepotPath} for add");
            return true;
        }


        public bool MarkForAdd(string type)
        {
            // When no changelist is known, a new P4ChangeList wrapping an empty Changelist
            // performs the add. It is created inside the lambda, so each attempt gets a fresh one.
            this.RunWithRetry(() => (this.ChangeList ?? new P4ChangeList(new Changelist(), this.P4AssetManager)).MarkAssetForAdd(LocalPath, type), $"Could not mark {this.DepotPath} for add as {type}");
            return true;
        }

        public bool MarkForDelete()
        {
            this.RunWithRetry(() => this.P4AssetManager.Client.DeleteFiles(null, new[] { FileSpec }), $"Could not mark {this.DepotPath} for delete");
            return true;
        }

        public bool Move(IChangeList newChangeList)
        {
            this.RunWithRetry(() => this.P4AssetManager.Client.ReopenFiles(new ReopenCmdOptions((int)newChangeList.Number, null), new[] { this.FileSpec }), $"Could not move {this.DepotPath}");
            return true;
        }

        public bool Move(uint newChangeListNumber)
        {
            this.RunWithRetry(() => this.P4AssetManager.Client.ReopenFiles(new ReopenCmdOptions((int)newChangeListNumber, null), new[] { this.FileSpec }), $"Could not move {this.DepotPath} to {newChangeListNumber}");
            return true;
        }

        public bool MoveAsset(string newFilePath)
        {
            var newFileSpec = new FileSpec();

            // IsLocalPath decides whether the target is stored as a local or a depot path.
            if (newFilePath.IsLocalPath())
            {
                newFileSpec.LocalPath = new LocalPath(newFilePath);
            }
            else
            {
                newFileSpec.DepotPath = new DepotPath(newFilePath);
            }
            this.RunWithRetry(()=> this.P4AssetManager.Client.MoveFiles(this.FileSpec, newFileSpec, null), $"Could not move asset to {newFilePath}");
            return true;
        }

        public bool Revert(bool removeFromChangeList = true)
        {
            this.RunWithRetry(() => this.P4AssetManager.Client.RevertFiles(new Options(), new[] { FileSpec }), $"Could not revert asset {this.DepotPath}");
            return true;
        }

        public bool SetReadonly(bool flag)
        {
            if (!IO.File.Exists(this.LocalPath))
                throw new IO.FileNotFoundException(this.LocalPath);

            // Only the read-only bit changes; for example, Hidden | ReadOnly becomes Hidden when
            // flag is false.
            var attributes = IO.File.GetAttributes(this.LocalPath);
            if (flag)
            {
                IO.File.SetAttributes(this.LocalPath, attributes | IO.FileAttributes.ReadOnly);
            }
            else
            {
                IO.File.SetAttributes(this.LocalPath, attributes & ~IO.FileAttributes.ReadOnly);
            }

            return true;
        }

        private T RunWithRetry<T>(System.Func<T> func, string exceptionMessage)
        {
            // Reconnecting after the first failure lets the remaining attempts run on a new
            // connection.
            return CommandRunner.RunWithRetry<T>(func, () => this.AssetManager.Connect(), exceptionMessage, Retry);
        }

        private void RunWithRetry(System.Action func, string exceptionMessage)
        {
            CommandRunner.RunWithRetry(func, () => this.AssetManager.Connect(), exceptionMessage, Retry);
        }
    }
}
