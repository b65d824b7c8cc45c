/*
 * Keeps two separate lists: ObjVerEx instances that the caller processes right away, and type,ID
 * keys that PushToNVS writes into named value storage with a UTC timestamp for a later run.
 */
using MFiles.VAF.Common;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PropertyCalculator
{
    /// <summary>
    /// Collects related objects either for immediate update or for deferred update through the
    /// update queue in named value storage (MFSystemTypedNVS, Constants.NVS_namespace_objectupdate).
    /// </summary>
    public class ObjectsToUpdate
    {
        private List<string> _listOfObjectsToNVS;
        private List<ObjVerEx> _listOfObjectsToUpdateNow;

        public int ObjectsToNVSCount()
        {
            return _listOfObjectsToNVS.Count();
        }

        public ObjectsToUpdate()
        {
            _listOfObjectsToNVS = new List<string>();
            _listOfObjectsToUpdateNow = new List<ObjVerEx>();   
        }


        /// <summary>
        /// With updateNow the objects are appended unchanged. Otherwise each object becomes a key
        /// such as 0,15 for type 0 and ID 15, and keys that duplicate earlier calls are dropped.
        /// </summary>
        public void AddObjects(List<ObjVerEx> newObjects, bool updateNow = false)
        {
            if(updateNow)
            {
                _listOfObjectsToUpdateNow.AddRange(newObjects);
                return;
            }

            newObjects.ForEach(x => _listOfObjectsToNVS.Add(x.Type + "," + x.ID));
            _listOfObjectsToNVS = _listOfObjectsToNVS.Distinct().ToList();
        }

        public List<ObjVerEx> GetObjectsToUpdateNow()
        {
            _listOfObjectsToUpdateNow = _listOfObjectsToUpdateNow.Distinct().ToList();
            return _listOfObjectsToUpdateNow;
        }

        /// <summary>
        /// Reads the whole namespace, keeps a clone as the baseline and writes only if storage
        /// still equals it. Any exception costs one of five attempts plus a one-second pause, and
        /// keys already queued get a fresh timestamp. An empty list returns true without touching
        /// storage, and false means all five attempts failed.
        /// </summary>
        public bool PushToNVS(Vault vault)
        {
            int maxAttempts = 5;

            if (_listOfObjectsToNVS.Count == 0)
                return true;
            
            while (maxAttempts > 0)
            {
                var currentNVS = vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemTypedNVS, Constants.NVS_namespace_objectupdate);
                var oldNVS = currentNVS.Clone();
                foreach(string object2update in _listOfObjectsToNVS)
                    currentNVS[object2update] = DateTime.UtcNow.ToString(Constants.NVS_timeFormat);
                try
                {
                    vault.NamedValueStorageOperations.SetNamedValuesIfUnmodified(MFNamedValueType.MFSystemTypedNVS, Constants.NVS_namespace_objectupdate, currentNVS, oldNVS);
                    break;
                }
                catch(Exception)
                {
                    maxAttempts--;
                    System.Threading.Thread.Sleep(1000);
                }
            }
            if (maxAttempts == 0)
            {
                return false;
            }

            return true;
        }
    }
}
