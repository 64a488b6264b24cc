/*
 * A plain data holder pairing a file path with a bookmark title and a list of per-page bookmark
 * titles; it has no behavior.
 */
using Sofa.Core.Util;
using System.Collections.Generic;
using System.IO;

namespace LorriTix.Modules.AutoPublish
{
    public sealed class ApMergeItem
    {
        public string Path { get; set; }
        public string Bookmark { get; set; }
        public List<string> PageBookmarks { get; set; }
    }
}
