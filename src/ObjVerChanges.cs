using MFiles.VAF.Common;

namespace PropertyCalculator
{
    /// <summary>
    /// The version being saved and the one before it. OldVersion is null for a first version.
    /// </summary>
    public class ObjVerChanges
    {
        public ObjVerChanges(ObjVerEx newVersion)
        {
            NewVersion = newVersion;
            OldVersion = newVersion?.PreviousVersion;
        }

        public ObjVerEx OldVersion { get; }

        public ObjVerEx NewVersion { get; }
    }
}
