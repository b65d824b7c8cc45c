/*
 * Constant values shared by the calculator: named-value storage namespaces for the object update
 * queue and log, a log size cap, the queue timestamp format and event handler type names.
 */
namespace PropertyCalculator
{
    public class Constants
    {
        public const string NVS_namespace_objectupdate = "MFiles.PropertyCalculator.ObjectUpdateQueue";
        public const string NVS_namespace_Log = "MFiles.PropertyCalculator.Log";
        public const int NVSLog_MaxSize = 5000;
        /// <summary>
        /// Queue timestamps are read back with ParseExact in this format, so any value written to
        /// the queue must match it exactly.
        /// </summary>
        public const string NVS_timeFormat = "yyyy.MM.dd-HH.mm.ss.ffff";
        public class EventHandlerTypes
        {
            public const string BeforeCheckInChanges = "BeforeCheckInChanges";
            public const string BeforeCheckInChangesFinalize = "BeforeCheckInChangesFinalize";
        }
    }
}
