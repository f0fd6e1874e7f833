// Stand-in for the client's own path assembly (IBardCommon.Paths): local and remote paths.
using System;
using System.IO;
using System.Linq;

namespace IBardCommon.Paths
{
    public interface IBardPath
    {
        string FullPath { get; }

        string GetFileName();

        /// <summary>The segments after the root.</summary>
        string[] Split();
    }

    /// <summary>
    /// A local path; equal paths compare equal, and a root's parent is null.
    /// </summary>
    [Serializable]
    public class IBardLocalPath : IBardPath
    {
        private readonly string fullPath;

        protected IBardLocalPath(string fullPath)
        {
            string root = Path.GetPathRoot(fullPath) ?? string.Empty;
            this.fullPath = fullPath.Length > root.Length ? fullPath.TrimEnd(Path.DirectorySeparatorChar) : fullPath;
        }

        public static IBardLocalPath Wrap(string fullPath)
        {
            return new IBardLocalPath(fullPath);
        }

        public string FullPath
        {
            get { return fullPath; }
        }

        public string[] PathElements
        {
            get { return Split(); }
        }

        public string[] Split()
        {
            string root = Path.GetPathRoot(fullPath) ?? string.Empty;
            return fullPath.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string GetFileName()
        {
            return Path.GetFileName(fullPath);
        }

        /// <summary>The root without its trailing separator ("C:" on Windows, "" on Unix).</summary>
        public IBardLocalPath GetRoot()
        {
            return Wrap((Path.GetPathRoot(fullPath) ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar));
        }

        public IBardLocalPath GetParent()
        {
            string parent = Path.GetDirectoryName(fullPath);
            return string.IsNullOrEmpty(parent) ? null : Wrap(parent);
        }

        public IBardLocalPath Combine(string name)
        {
            return Wrap(Path.Combine(fullPath, name));
        }

        public bool IsAncestorOf(IBardLocalPath other)
        {
            string prefix = fullPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? fullPath : fullPath + Path.DirectorySeparatorChar;
            return other != null && other.fullPath.Length > prefix.Length && other.fullPath.StartsWith(prefix, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            IBardLocalPath other = obj as IBardLocalPath;
            return other != null && string.Equals(fullPath, other.fullPath, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(fullPath);
        }

        public static bool operator ==(IBardLocalPath a, IBardLocalPath b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(IBardLocalPath a, IBardLocalPath b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return fullPath;
        }
    }

    /// <summary>
    /// A path in the archive, such as "/backup/docs/a.txt".
    /// </summary>
    [Serializable]
    public sealed class IBardVisualRemotePath : IBardPath
    {
        private readonly string fullPath;

        private IBardVisualRemotePath(string fullPath)
        {
            this.fullPath = "/" + fullPath.Trim('/');
        }

        public static IBardVisualRemotePath Wrap(string fullPath)
        {
            return new IBardVisualRemotePath(fullPath);
        }

        public string FullPath
        {
            get { return fullPath; }
        }

        public string[] Split()
        {
            return fullPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string GetFileName()
        {
            return Split().LastOrDefault() ?? string.Empty;
        }

        public IBardVisualRemotePath Combine(string name)
        {
            return Wrap(fullPath + "/" + name);
        }

        public override bool Equals(object obj)
        {
            IBardVisualRemotePath other = obj as IBardVisualRemotePath;
            return other != null && other.fullPath == fullPath;
        }

        public override int GetHashCode()
        {
            return fullPath.GetHashCode();
        }

        public override string ToString()
        {
            return fullPath;
        }
    }

    public static class PathUtils
    {
        /// <summary>
        /// The path in the archive of a local path below a root: remoteRoot + the segments of
        /// descendant below localRoot.
        /// </summary>
        public static IBardVisualRemotePath TransformDescendants(IBardVisualRemotePath remoteRoot, IBardLocalPath localRoot, IBardLocalPath descendant)
        {
            IBardVisualRemotePath result = remoteRoot;
            foreach (string segment in descendant.Split().Skip(localRoot.Split().Length))
                result = result.Combine(segment);
            return result;
        }

        /// <summary>
        /// The local path of an archive path below a root.
        /// </summary>
        public static IBardLocalPath TransformDescendants(IBardLocalPath localRoot, IBardVisualRemotePath remoteRoot, IBardVisualRemotePath descendant)
        {
            IBardLocalPath result = localRoot;
            foreach (string segment in descendant.Split().Skip(remoteRoot.Split().Length))
                result = result.Combine(segment);
            return result;
        }
    }
}

namespace IBardCommon.Paths.LocalPaths
{
    /// <summary>A local path on a mounted volume.</summary>
    [Serializable]
    public sealed class MountedLocalPath : IBardLocalPath
    {
        public MountedLocalPath(string fullPath) : base(fullPath)
        {
        }
    }
}
