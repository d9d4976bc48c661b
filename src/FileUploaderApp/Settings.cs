/*
 * What settings.json holds: watched folders, whether subfolders count, and the chosen service
 * name.
 */
using System.Collections.Generic;

namespace FileUploaderApp
{
    public class Settings
    {
        public List<string> FoldersToWatch { get; set; } = new List<string>();
        public bool IncludeSubfolders { get; set; }
        public string ServiceOption { get; set; }
    }
}
