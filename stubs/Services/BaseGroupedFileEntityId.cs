// Stand-in for the host framework's grouped file entity id (LANNOLOR.Services): "<dir>/<file>[;<objId>]".
using System;

namespace LANNOLOR.Services
{
    public abstract class BaseGroupedFileEntityId
    {
        protected BaseGroupedFileEntityId(string relativeFilePath, string objId)
        {
            if (string.IsNullOrEmpty(relativeFilePath)) throw new ArgumentNullException("relativeFilePath");
            RelativeFilePath = relativeFilePath;
            ObjId = objId;
            var at = relativeFilePath.LastIndexOfAny(new[] { '/', '\\' });
            FileName = relativeFilePath.Substring(at + 1);
            Group = at < 0 ? "" : relativeFilePath.Substring(0, at).Replace('\\', '/');
        }

        /// <summary>The path relative to the repository root, as given (forward slashes, may be URI-escaped).</summary>
        public string RelativeFilePath { get; }

        public string ObjId { get; }

        /// <summary>The last segment of RelativeFilePath.</summary>
        public string FileName { get; }

        /// <summary>The folder part of RelativeFilePath with '/' separators; "" for a file in the root.</summary>
        public string Group { get; }

        public virtual string Name
        {
            get { return string.IsNullOrEmpty(ObjId) ? FileName : FileName + ";" + ObjId; }
        }

        public string FullName
        {
            get { return Group.Length == 0 ? Name : Group + "/" + Name; }
        }

        public override string ToString()
        {
            return FullName;
        }
    }
}
