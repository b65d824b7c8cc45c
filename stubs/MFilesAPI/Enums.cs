// Stand-in for the M-Files server API (MFilesAPI): the enumerations its callers use, with the
// server's numbers. Not the real API.
namespace MFilesAPI
{
    /// <summary>
    /// These enumerations declare only some of the library's members, so a value the server can
    /// produce may have no name here.
    /// </summary>
    public enum MFDataType
    {
        MFDatatypeUninitialized = 0, MFDatatypeText = 1, MFDatatypeInteger = 2, MFDatatypeFloating = 3,
        MFDatatypeDate = 5, MFDatatypeTime = 6, MFDatatypeTimestamp = 7, MFDatatypeBoolean = 8,
        MFDatatypeLookup = 9, MFDatatypeMultiSelectLookup = 10, MFDatatypeInteger64 = 11, MFDatatypeMultiLineText = 13
    }

    public enum MFBuiltInPropertyDef
    {
        MFBuiltInPropertyDefNameOrTitle = 0, MFBuiltInPropertyDefCreated = 20, MFBuiltInPropertyDefLastModified = 21,
        MFBuiltInPropertyDefSingleFile = 22, MFBuiltInPropertyDefLastModifiedBy = 23, MFBuiltInPropertyDefIsTemplate = 37,
        MFBuiltInPropertyDefWorkflow = 38, MFBuiltInPropertyDefState = 39, MFBuiltInPropertyDefClass = 100
    }

    public enum MFBuiltInValueList { MFBuiltInValueListClasses = 1, MFBuiltInValueListWorkflows = 7, MFBuiltInValueListStates = 8 }

    public enum MFEventHandlerType
    {
        MFEventHandlerBeforeSetProperties = 1, MFEventHandlerAfterSetProperties = 2, MFEventHandlerBeforeCheckInChanges = 4,
        MFEventHandlerBeforeCheckOut = 6, MFEventHandlerAfterCheckOut = 7, MFEventHandlerBeforeDeleteObject = 10,
        MFEventHandlerAfterDeleteObject = 11, MFEventHandlerBeforeDestroyObject = 12, MFEventHandlerAfterDestroyObject = 13,
        MFEventHandlerAfterSetObjectPermissions = 15, MFEventHandlerBeforeCreateNewValueListItem = 20,
        MFEventHandlerBeforeCreateNewObjectFinalize = 28, MFEventHandlerBeforeDestroyObjectVersion = 31,
        MFEventHandlerAfterDestroyObjectVersion = 32, MFEventHandlerAfterCheckInChangesFinalize = 56,
        MFEventHandlerBeforeCheckInChangesFinalize = 67
    }

    public enum MFConditionType
    {
        MFConditionTypeEqual = 1, MFConditionTypeNotEqual = 2, MFConditionTypeGreaterThan = 3, MFConditionTypeLessThan = 4,
        MFConditionTypeGreaterThanOrEqual = 5, MFConditionTypeLessThanOrEqual = 6, MFConditionTypeContains = 7,
        MFConditionTypeNotContains = 8, MFConditionTypeDoesNotContain = 8
    }

    public enum MFExpressionType { MFExpressionTypePropertyValue = 1, MFExpressionTypeStatusValue = 2 }

    public enum MFStatusType { MFStatusTypeObjectTypeID = 6, MFStatusTypeObjectID = 7, MFStatusTypeDeleted = 5, MFStatusTypeCheckedOut = 3 }

    public enum MFParentChildBehavior { MFParentChildBehaviorNone = 0 }

    public enum MFSearchFlags { MFSearchFlagNone = 0, MFSearchFlagReturnLatestVisibleVersion = 8, MFSearchFlagDisableRelevancyRanking = 32 }

    public enum MFNamedValueType { MFSystemWide = 0, MFSystemTypedNVS = 6 }

    public enum MFAutomaticValueType { MFAutomaticValueTypeNone = 0, MFAutomaticValueTypeCalculatedWithVBScript = 3 }

    public enum MFTaskQueueProcessingBehavior { MFProcessingBehaviorConcurrent = 1, MFProcessingBehaviorSequential = 2 }
}
