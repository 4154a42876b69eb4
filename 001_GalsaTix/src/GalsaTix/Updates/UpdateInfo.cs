/*
 * Defines the data types for an update. UpdateInfo and UpdateFileInfo are plain mutable models.
 * SoftwareUpdateInfo wraps an UpdateInfo and exposes it read-only, forwarding each scalar property
 * live and converting the file list to UpdateFile once, when it is built. DownloadedUpdateInfo
 * carries a list of file strings that only this assembly can set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaTix.Updates
{
    public class DownloadedUpdateInfo
    {
        public IEnumerable<string> Files { get; internal set; }
    }

    public class UpdateFile
    {
        public string Checksum { get; internal set; }

        public string Filename { get; internal set; }

        public long Filesize { get; internal set; }
    }

    public class SoftwareUpdateInfo
    {
        internal SoftwareUpdateInfo(UpdateInfo model)
        {
            Model = model;
            // A model without files leaves Files null; an empty array stays empty.
            if (model.Files != null)
            {
                // This is a snapshot: later changes to model.Files are not seen here, while the
                // other properties read Model on each access.
                Files = model.Files.Select(Convert).ToArray();
            }
        }

        internal UpdateInfo Model { get; private set; }

        public UpdateFile[] Files { get; private set; }

        public string Title
        {
            get
            {
                return Model.Title;
            }
        }

        public Version MinVersion
        {
            get
            {
                return Model.MinVersion;
            }
        }

        public string Bugs
        {
            get
            {
                return Model.Bugs;
            }
        }

        public Version Version
        {
            get
            {
                return Model.Version;
            }
        }
        
        public DateTime Date { get { return Model.Date; } }

        public string Description { get { return Model.Description; } }

        public string Features { get { return Model.Features; } }


        /// <summary>
        /// Crc becomes Checksum; FileId is not copied.
        /// </summary>
        private UpdateFile Convert(UpdateFileInfo model)
        {
            return new UpdateFile
            {
                Checksum = model.Crc,
                Filename = model.FileName,
                Filesize = model.FileSize
            };
        }
    }

    public class UpdateFileInfo
    {
        public string Crc { get; set; }

        public int FileId { get; set; }

        public string FileName { get; set; }

        public long FileSize { get; set; }
    }

    public class UpdateInfo
    {
        public string Bugs { get; set; }

        public DateTime Date { get; set; }

        public string Description { get; set; }

        public string Features { get; set; }

        public UpdateFileInfo[] Files { get; set; }

        public Version MinVersion { get; set; }

        public string Title { get; set; }

        public int UpdateId { get; set; }

        public Version Version { get; set; }
    }
}
