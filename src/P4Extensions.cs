/*
 * Path helpers: they tell depot paths from local ones, convert between the two through the
 * workspace mapping, and turn a Perforce history entry into RevisionInfo.
 */
using Perforce.P4;
using Solvitra.AssetManager.Infrastructure.Data;

namespace Solvitra.AssetManager.P4API
{
    public static class P4Extensions
    {
        // Both conversions ask the workspace's view, as `p4 where` does.
        public static string ToDepotPath(this string localPath, P4AssetManager assetManager) => assetManager.Client.GetClientFileMappings(localPath.ToFileSpec())[0].DepotPath.Path;

        public static string ToLocalPath(this string depotPath, P4AssetManager assetManager) => assetManager.Client.GetClientFileMappings(depotPath.ToFileSpec())[0].LocalPath.Path;

        /// <summary>
        /// Only a leading // marks a depot path, so "//depot/a.txt" is depot while "/tmp/a.txt" and
        /// relative paths count as local.
        /// </summary>
        public static bool IsLocalPath(this string path) => !path.StartsWith("//");

        public static FileSpec ToFileSpec(this string path) => path.IsLocalPath() ? new FileSpec(null, null, new LocalPath(path), null) : new FileSpec(new DepotPath(path), null, null, null);

        /// <summary>
        /// The action becomes its enum name, for example FileAction.Edit gives "Edit".
        /// </summary>
        public static RevisionInfo ToRevisionInfo(this FileHistory history) => new RevisionInfo { Revision = history.Revision, ChangeList = history.ChangelistId, Action = history.Action.ToString(), User = history.UserName, Date = history.Date, Description = history.Description };
    }
}
