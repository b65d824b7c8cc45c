using MFilesAPI;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PropertyCalculator
{
    /// <summary>
    /// Task directive for creating objects in the background from a given object: the object as
    /// in UpdateObjectTaskDirective, and the settings.
    /// </summary>
    [DataContract]
    public class CreateObjectTaskDirective
        : UpdateObjectTaskDirective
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
            : base(objID)
        {
            this.Confs = JsonConvert.SerializeObject(confs);
        }

        /// <summary>
        /// Gets or sets the Create Object settings serialized as JSON.
        /// </summary>
        [DataMember]
        public string Confs
        { get; set; }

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
