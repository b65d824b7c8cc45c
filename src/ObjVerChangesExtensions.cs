/*
 * Extension methods that decide whether files differ between the old and new version in an
 * ObjVerChanges. Files are matched across versions by FileGUID, compared case-insensitively, so a
 * file counts as the same file even after its content or name changes. HaveFilesChanged combines
 * the added, removed and content checks but not the rename check. When there is no old version,
 * only the file count of the new version matters: any file counts as added or changed, while the
 * removal, content and rename checks return false.
 */
using MFiles.VAF.Common;
using MFilesAPI;
using System.Collections.Generic;
using System.Linq;

namespace PropertyCalculator
{
    public static class ObjVerChangesExtensions
    {
        public static bool HaveFilesChanged(this ObjVerChanges changes)
        {
            // A first version has nothing to compare with, so having at least one file counts as a
            // change.
            if (changes.OldVersion == null)
            {
                if (changes.NewVersion.Info.FilesCount < 1)
                {
                    return false;
                }
                else
                {
                    return true;
                };
            };

            return changes.HaveFilesBeenAdded() || changes.HaveFilesBeenRemoved() || changes.HaveExistingFilesChanged();
        }

        public static bool HaveFilesBeenAdded(this ObjVerChanges changes)
        {
            if (changes.OldVersion == null)
            {
                if (changes.NewVersion.Info.FilesCount < 1)
                {
                    return false;
                }
                else
                {
                    return true;
                };
            };


            List<ObjectFile> oldVersionFiles = changes.OldVersion.Info.Files.Cast<ObjectFile>().ToList();
            List<ObjectFile> newVersionFiles = changes.NewVersion.Info.Files.Cast<ObjectFile>().ToList();

            // True when some new file has no GUID match among the old files. For old {A} and new
            // {A, B}, B is unmatched, so files were added.
            return !newVersionFiles
                        .All(newFile => oldVersionFiles.Any(oldFile => oldFile.FileGUID.Equals(newFile.FileGUID, System.StringComparison.OrdinalIgnoreCase)));
        }

        public static bool HaveFilesBeenRemoved(this ObjVerChanges changes)
        {
            if (changes.OldVersion == null)
            {
                return false;
            };


            List<ObjectFile> oldVersionFiles = changes.OldVersion.Info.Files.Cast<ObjectFile>().ToList();
            List<ObjectFile> newVersionFiles = changes.NewVersion.Info.Files.Cast<ObjectFile>().ToList();

            // Mirror of the added check: true when an old file's GUID is missing from the new
            // version.
            return !oldVersionFiles
                     .All(oldFile => newVersionFiles.Any(newFile => newFile.FileGUID.Equals(oldFile.FileGUID, System.StringComparison.OrdinalIgnoreCase)));
        }

        public static bool HaveExistingFilesChanged(this ObjVerChanges changes)
        {
            if (changes.OldVersion == null)
            {
                return false;
            };

            List<ObjectFile> oldVersionFiles = changes.OldVersion.Info.Files.Cast<ObjectFile>().ToList();
            List<ObjectFile> newVersionFiles = changes.NewVersion.Info.Files.Cast<ObjectFile>().ToList();
        

            // Only files present in both versions are compared, so a newly added file returns
            // false here. A matched file counts as changed when its ChangeTimeUtc differs.
            return newVersionFiles.Any(delegate (ObjectFile newFile)
            {
                ObjectFile oldFile = oldVersionFiles
                                        .Find(old => old.FileGUID.Equals(newFile.FileGUID, System.StringComparison.OrdinalIgnoreCase));
                if (oldFile == null)
                {
                    return false;
                };

                return oldFile.ChangeTimeUtc != newFile.ChangeTimeUtc;
            });
        }

        public static bool HaveFilesBeenRenamed(this ObjVerChanges changes)
        {
            if (changes.OldVersion == null)
            {
                return false;
            };

            List<ObjectFile> oldVersionFiles = changes.OldVersion.Info.Files.Cast<ObjectFile>().ToList();
            List<ObjectFile> newVersionFiles = changes.NewVersion.Info.Files.Cast<ObjectFile>().ToList();

            // Title is compared case-sensitively but Extension case-insensitively, so Report to
            // report counts as a rename while PDF to pdf does not.
            return newVersionFiles.Any(delegate (ObjectFile newFile)
            {
                ObjectFile oldFile = oldVersionFiles
                                       .Find(old => old.FileGUID.Equals(newFile.FileGUID, System.StringComparison.OrdinalIgnoreCase));
                if (oldFile == null)
                {
                    return false;
                };

                //different extension or name → rename
                return (!oldFile.Title.Equals(newFile.Title) || (!oldFile.Extension.Equals(newFile.Extension, System.StringComparison.OrdinalIgnoreCase)));
            });
        }
    }
}
