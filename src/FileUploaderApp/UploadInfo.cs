/*
 * One logged upload: file name, upload time and download URL.
 */
using System;

namespace FileUploaderApp
{
    public class UploadInfo
    {
        public string FileName { get; set; }
        public DateTime UploadDate { get; set; }
        public string Url { get; set; }
    }
}
