/*
 * Supplies the fixed order of import operation names as a first-in-first-out queue. Each call
 * builds a new queue, so dequeuing from one result leaves later calls unaffected. The first name
 * dequeued is "DisableTriggers". "EnableTriggers" comes near the end, followed only by
 * "UpdateSequences", "RebuildIndexes" and "ComputeStatistics".
 */
using System.Collections.Generic;

namespace QuariVex.DatabaseProviders.Oracle
{
    /// <summary>
    /// Handles operations sequence in export description
    /// </summary>
    public class ImportOperationsDescriptor
    {
        /// <summary>
        /// Returns the names in the order they are listed below; Dequeue yields them from top to
        /// bottom.
        /// </summary>
        public Queue<string> GetOperationsNamesQueue()
        {
            // The queue constructor copies the array in order, so reordering these entries changes
            // the order in which the names come out.
            return new Queue<string>(new[]
            {
                "DisableTriggers",
                "ImportHosts",
                "ImportCards",
                "ImportDictionaryValues",
                "ImportOrganizationStructure",
                "ImportSystemDictionaryValues",
                "ImportAdditionalFields",
                "ImportPersons",
                "ImportAccessLevels",
                "ImportDrivers",
                "ImportPasses",
                "UpdateAccessLevelAlNo",
                "ImportHolidays",
                "ImportTimeZones",
                "ImportAccessLevelStructure",
                "ClearOperators",
                "ClearOperatorsProfiles",
                "ImportMapSets",
                "ImportMapContent",
                "ImportMaps",
                "ImportMapDevices",
                "ImportMapPolygons",
                "ImportOperatorsProfiles",
                "SetOperatorsProfilesPrivileges",
                "ImportOperators",
                "ImportDoorZones",
                "UpdateLastPlaces",
                "ImportDoorZoneDefinition",
                "ImportDoorZoneMessages",
                "ImportBConsts",
                "ImportGlobalParams",
                "ImportOperatorsPrivileges",
                "ImportPhotoIdentification",
                "ImportScripts",
                "ImportScriptTriggers",
                "ImportScriptActions",
                "ImportMigrationChanges",
                "ImportPassReturn",
                "FixLocalHost",
                "ImportMessageProfiles",
                "ImportMessages",
                "SetDevicesPermissions",
                "SetProfilesByPrivilegesPermissions",
                "ImportPassNumerationSettings",
                "EnableTriggers",
                "UpdateSequences",
                "RebuildIndexes",
                "ComputeStatistics"
            });
        }
    }
}
