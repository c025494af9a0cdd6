// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Mount), which is not in this repo.
using System;
using System.Collections.Generic;
using System.IO;

namespace MeldaRix.Client.Windows.Cbfs.Mount
{
    /// <summary>A mount point of the drive: a local directory that shows a folder of the account.</summary>
    public class MountPoint
    {
        public MountPoint(string localDirectory)
        {
            LocalDirectory = Path.GetFullPath(localDirectory);
        }

        public string LocalDirectory { get; }

        /// <summary>Whether a local path lies under this mount point.</summary>
        public bool Contains(string localPath)
        {
            string full = Path.GetFullPath(localPath);
            return full.Equals(LocalDirectory, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(LocalDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public MeldaRix.Client.Windows.Models.Types.InternalPath InternalPath { get; set; }

        public bool TryGetInternalPath(MeldaRix.Client.Windows.Models.Types.MountPointPath mountPointPath, out MeldaRix.Client.Windows.Models.Types.InternalPath internalPath)
        {
            string local = mountPointPath.ToString();
            if (!Contains(local))
            {
                internalPath = default!;
                return false;
            }

            string relative = Path.GetFullPath(local).Substring(LocalDirectory.Length).TrimStart('\\', '/');
            internalPath = new MeldaRix.Client.Windows.Models.Types.InternalPath(Path.Combine(InternalPath.ToString(), relative));
            return true;
        }

        public bool TryGetMountPointPath(MeldaRix.Client.Windows.Models.Types.InternalPath internalPath, out MeldaRix.Client.Windows.Models.Types.MountPointPath mountPointPath)
        {
            string root = InternalPath.ToString().TrimEnd('\\', '/');
            string path = internalPath.ToString();
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                mountPointPath = default!;
                return false;
            }

            mountPointPath = new MeldaRix.Client.Windows.Models.Types.MountPointPath(Path.Combine(LocalDirectory, path.Substring(root.Length).TrimStart('\\', '/')));
            return true;
        }
    }

    /// <summary>The drive's mount points.</summary>
    public interface IMountPointService
    {
        IEnumerable<MountPoint> GetMountPoints();

        System.Threading.Tasks.Task PrepareForExit();

        bool TryGetMountPointPath(string localPath, out MeldaRix.Client.Windows.Models.Types.MountPointPath mountPointPath);

        bool TryGetMountPointPath(MeldaRix.Client.Windows.Models.Types.InternalPath internalPath, out MeldaRix.Client.Windows.Models.Types.MountPointPath mountPointPath);

        bool TryGetInternalPath(MeldaRix.Client.Windows.Models.Types.MountPointPath mountPointPath, out MeldaRix.Client.Windows.Models.Types.InternalPath internalPath);
    }

    /// <summary>Mount points over local directories.</summary>
    public class MountPointService : IMountPointService
    {
        private readonly List<MountPoint> mountPoints = new List<MountPoint>();

        public MountPointService(IEnumerable<string> localDirectories)
        {
            foreach (string directory in localDirectories)
            {
                Directory.CreateDirectory(directory);
                mountPoints.Add(new MountPoint(directory));
            }
        }

        public IEnumerable<MountPoint> GetMountPoints() => mountPoints.AsReadOnly();

        public System.Threading.Tasks.Task PrepareForExit()
        {
            mountPoints.Clear();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public bool TryGetMountPointPath(string localPath, out MeldaRix.Client.Windows.Models.Types.MountPointPath mountPointPath)
        {
            if (!string.IsNullOrEmpty(localPath) && mountPoints.Exists(mp => mp.Contains(localPath)))
            {
                mountPointPath = new MeldaRix.Client.Windows.Models.Types.MountPointPath(localPath);
                return true;
            }

            mountPointPath = default!;
            return false;
        }

        public bool TryGetMountPointPath(MeldaRix.Client.Windows.Models.Types.InternalPath internalPath, out MeldaRix.Client.Windows.Models.Types.MountPointPath mountPointPath)
        {
            foreach (MountPoint mountPoint in mountPoints)
            {
                if (mountPoint.TryGetMountPointPath(internalPath, out mountPointPath))
                {
                    return true;
                }
            }

            mountPointPath = default!;
            return false;
        }

        public bool TryGetInternalPath(MeldaRix.Client.Windows.Models.Types.MountPointPath mountPointPath, out MeldaRix.Client.Windows.Models.Types.InternalPath internalPath)
        {
            foreach (MountPoint mountPoint in mountPoints)
            {
                if (mountPoint.TryGetInternalPath(mountPointPath, out internalPath))
                {
                    return true;
                }
            }

            internalPath = default;
            return false;
        }
    }
}
