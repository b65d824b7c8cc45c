using System;
using MFiles.VAF;
using MFiles.VAF.AppTasks;
using MFilesAPI;
using System.Runtime.Serialization;
using MFiles.VAF.Common;

namespace PropertyCalculator
{
    /// <summary>
    /// Task directive for updating an given object in the vault
    /// </summary>
    [DataContract]
    public class UpdateObjectTaskDirective
        : TaskDirective
    {
        /// <summary>
        /// An empty constructor for serialization.
        /// </summary>
        public UpdateObjectTaskDirective()
            : base()
        {
        }

        /// <summary>
        /// Captures only the type and ID, so the task refers to the object in general rather than
        /// to a particular version.
        /// </summary>
        public UpdateObjectTaskDirective(ObjID objID)
            : this()
        {
            if (objID == null)
                throw new ArgumentNullException(nameof(objID));
            this.ObjectID = objID.ID;
            this.ObjectTypeID = objID.Type;
        }

        /// <summary>
        /// Gets or sets the ID of the object to update.
        /// </summary>
        [DataMember]
        public int ObjectID
        { get; set; }

        /// <summary>
        /// Gets or sets the type of the object to update.
        /// </summary>
        [DataMember]
        public int ObjectTypeID
        { get; set; }

        /// <summary>
        /// Returns false for a negative type or a zero ID. A directive created with the empty
        /// constructor has a type of 0 and an ID of 0, so it is rejected.
        /// </summary>
        public bool TryGetObjID(out ObjID objID)
        {
            objID = new MFilesAPI.ObjID();
            if (this.ObjectTypeID < 0)
                return false;
            else if (this.ObjectID == 0)
                return false;
            objID.SetIDs(ObjectTypeID, ObjectID);
            return true;
        }
    }
}
