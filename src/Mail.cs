/*
 * Holds one mail record: display strings for a list, file path, time and size, header values, a
 * hash string and a byte sort key. The constructor sets every string to a non-null value and every
 * other member to its default, so callers can read any property without null checks.
 */
using System;
using MimeKit;
using Microsoft.VisualBasic;

namespace emlCheckW {
    internal class Mail {
        public string listFrom {            get; set; }
        public string listTo { get; set; }
        public string listSubject { get; set; }
        public string listDate { get; set; }
        public bool listIsAttached { get; set; }
        public string listSize { get; set; }
        public string listFolderName { get; set; }

        public string fullFileName { get; set; }
        public string fullFolderName { get; set; }
        public DateTime fileLastWriteTime { get; set; }
        public Int64 fileSize { get; set; }

        public string headerFrom { get; set; }
        public string headerTo { get; set; }
        public DateTimeOffset headerDate { get; set; }
        public string headerMessageID { get; set; }

        public string md5hash { get; set; }

        /// <summary>
        /// As a byte, this key only ranges from 0 to 255.
        /// </summary>
        public byte subSortKey { get; set; }

        public Mail()
        {
            listFrom = "";
            listTo = "";
            // Defaults to the text "(no subject)", so the subject column is never blank when no
            // subject is assigned.
            listSubject = "（件名なし）";
            listDate = "";
            listIsAttached = false;
            listSize = "";
            listFolderName = "";

            fullFileName = "";
            fullFolderName = "";
            // new DateTime() is DateTime.MinValue, which marks a time that has not been set.
            fileLastWriteTime = new DateTime();
            fileSize = 0;            

            headerFrom = "";
            headerTo = "";
            headerDate = new DateTimeOffset();
            headerMessageID = "";

            md5hash = "";

            subSortKey = 0;
        }
    }
}
