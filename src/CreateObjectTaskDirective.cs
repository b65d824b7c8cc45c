using System;
using MFiles.VAF;
using MFiles.VAF.AppTasks;
using MFilesAPI;
using System.Runtime.Serialization;
using MFiles.VAF.Common;
using Newtonsoft.Json;

namespace PropertyCalculator
{
    /// <summary>
    /// Task directive for creating objects in the background from a given object
    /// </summary>
    [DataContract]
    public class CreateObjectTaskDirective
        : TaskDirective
    {
        /// <summary>
        /// An empty constructor for serialization.
        /// </summary>
        public CreateObjectTaskDirective()
            : base()
        {
        }

        /// <summary>
        /// Captures the object's type and ID and the settings as JSON, so the task can rebuild
        /// them when it runs.
        /// </summary>
        public CreateObjectTaskDirective(ObjID objID, CreateObjectsCalculationConfig confs)
            : this()
        {
            if (objID == null)
                throw new ArgumentNullException(nameof(objID));
            this.ObjectID = objID.ID;
            this.ObjectTypeID = objID.Type;
            this.Confs = JsonConvert.SerializeObject(confs);
        }

        /// <summary>
        /// Gets or sets the ID of the object the objects are created from.
        /// </summary>
        [DataMember]
        public int ObjectID
        { get; set; }

        /// <summary>
        /// Gets or sets the type of the object the objects are created from.
        /// </summary>
        [DataMember]
        public int ObjectTypeID
        { get; set; }

        /// <summary>
        /// Gets or sets the Create Object settings serialized as JSON.
        /// </summary>
        [DataMember]
        public string Confs
        { get; set; }

        /// <summary>
        /// Returns false for a negative type or a zero ID, as UpdateObjectTaskDirective does.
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

        /// <summary>
        /// Deserializes the settings; null when none were stored.
        /// </summary>
        public CreateObjectsCalculationConfig GetConfs()
        {
            if (string.IsNullOrEmpty(this.Confs))
                return null;
            return JsonConvert.DeserializeObject<CreateObjectsCalculationConfig>(this.Confs);
        }
    }
}
