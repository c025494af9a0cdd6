// Stand-in for the product's shared Windows model types (MeldaRix.Client.Windows.Models.Types), which are not in this repo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldaRix.Client.Windows.Models.Enums;

namespace MeldaRix.Client.Windows.Models.Types
{
    /// <summary>
    /// The name of one file or folder (one path segment).
    /// </summary>
    public readonly struct FileName : IEquatable<FileName>
    {
        private readonly string value;

        public FileName(string value)
        {
            this.value = value ?? string.Empty;
        }

        public string Value => this.value ?? string.Empty;

        public static implicit operator FileName(string value)
        {
            return new FileName(value);
        }

        public bool Equals(FileName other)
        {
            return string.Equals(this.Value, other.Value, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is FileName other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Value);
        }

        public override string ToString()
        {
            return this.Value;
        }

        public static bool operator ==(FileName left, FileName right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(FileName left, FileName right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// A path inside the drive, relative to its root, with '\' between segments. The default
    /// value is the root. Its string form starts with the system's directory separator
    /// ("\a\b" on Windows), and is empty for the root.
    /// </summary>
    public readonly struct InternalPath : IEquatable<InternalPath>
    {
        private const char Separator = '\\';
        private readonly string value;

        public InternalPath(string value)
        {
            this.value = Normalize(value);
        }

        public static InternalPath Root => default;

        public string Value => this.value ?? string.Empty;

        public bool IsRoot => this.Value.Length == 0;

        public IReadOnlyList<FileName> Segments =>
            this.Value.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries).Select(s => new FileName(s)).ToList();

        public FileName GetFileName()
        {
            var index = this.Value.LastIndexOf(Separator);
            return new FileName(index < 0 ? this.Value : this.Value.Substring(index + 1));
        }

        public InternalPath GetParentPath()
        {
            var index = this.Value.LastIndexOf(Separator);
            return index < 0 ? Root : new InternalPath(this.Value.Substring(0, index));
        }

        public InternalPath GetChildPath(FileName name)
        {
            return this.IsRoot ? new InternalPath(name.Value) : new InternalPath(this.Value + Separator + name.Value);
        }

        /// <summary>
        /// True when this path lies strictly below <paramref name="ancestor"/>.
        /// </summary>
        public bool IsDescendantOfExclusive(InternalPath ancestor)
        {
            if (this.Equals(ancestor))
            {
                return false;
            }

            return ancestor.IsRoot
                ? !this.IsRoot
                : this.Value.StartsWith(ancestor.Value + Separator, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when <paramref name="descendant"/> lies strictly below this path.
        /// </summary>
        public bool IsAncestorOfExclusive(InternalPath descendant)
        {
            return descendant.IsDescendantOfExclusive(this);
        }

        public bool Equals(InternalPath other)
        {
            return string.Equals(this.Value, other.Value, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is InternalPath other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Value);
        }

        public override string ToString()
        {
            return this.IsRoot ? string.Empty : Path.DirectorySeparatorChar + this.Value;
        }

        public static bool operator ==(InternalPath left, InternalPath right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(InternalPath left, InternalPath right)
        {
            return !left.Equals(right);
        }

        private static string Normalize(string path)
        {
            return (path ?? string.Empty).Replace('/', Separator).Trim(Separator);
        }
    }

    /// <summary>
    /// A full local path under a mount point of the drive (for example "M:\Folder\File.txt").
    /// The default value holds no path.
    /// </summary>
    public readonly struct MountPointPath : IEquatable<MountPointPath>
    {
        private readonly string value;

        public MountPointPath(string value)
        {
            if (!IsValidMountPointPath(value))
            {
                throw new ArgumentException($"'{value}' is not a full local path.", nameof(value));
            }

            var trimmed = value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            this.value = trimmed.EndsWith(":", StringComparison.Ordinal) ? trimmed + Path.DirectorySeparatorChar : trimmed;
        }

        public string Value => this.value ?? string.Empty;

        /// <summary>
        /// A mount point path is a rooted path with no invalid characters.
        /// </summary>
        public static bool IsValidMountPointPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return false;
            }

            return Path.IsPathRooted(path);
        }

        public FileName GetFileName()
        {
            return new FileName(Path.GetFileName(this.Value.TrimEnd(Path.DirectorySeparatorChar)));
        }

        /// <summary>
        /// The containing folder; a mount point root has none and gives null.
        /// </summary>
        public MountPointPath? GetParentPath()
        {
            var parent = this.Value.Length == 0 ? null : Path.GetDirectoryName(this.Value);
            return parent == null ? (MountPointPath?)null : new MountPointPath(parent);
        }

        public bool Equals(MountPointPath other)
        {
            return string.Equals(this.Value, other.Value, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is MountPointPath other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.Value);
        }

        public override string ToString()
        {
            return this.Value;
        }

        public static bool operator ==(MountPointPath left, MountPointPath right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(MountPointPath left, MountPointPath right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// The drive's local number for an item.
    /// </summary>
    public readonly struct LocalId : IEquatable<LocalId>
    {
        public LocalId(uint value)
        {
            this.Value = value;
        }

        public uint Value { get; }

        public bool Equals(LocalId other)
        {
            return this.Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is LocalId other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            return this.Value.GetHashCode();
        }

        public override string ToString()
        {
            return this.Value.ToString();
        }

        public static bool operator ==(LocalId left, LocalId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(LocalId left, LocalId right)
        {
            return !left.Equals(right);
        }
    }

    /// <summary>
    /// The sync rule that applies to a local path, and why it applies.
    /// </summary>
    public sealed class PathSyncRule
    {
        public PathSyncRule(InternalPath path, SyncReason reason)
        {
            this.Path = path;
            this.Reason = reason;
        }

        public InternalPath Path { get; }

        public SyncReason Reason { get; }
    }
}

namespace MeldaRix.Client.Windows.Models.Types
{
    /// <summary>A server item id.</summary>
    public sealed class MeldaRixId
    {
        public MeldaRixId(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator MeldaRixId(string value) => new MeldaRixId(value);

        public override string ToString() => Value;
    }
}
