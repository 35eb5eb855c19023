/*
 * Reads exported operator profiles, gives each a new id and writes them straight back to the
 * profile entity output. It also records the old-to-new mapping and the renumbered elements for
 * later steps. Other preparers read the results through GetNewProfileId, ExportedProfilesMap,
 * ProfilesOldIds and MaxProfileId; callers that create extra profiles also raise MaxProfileId.
 * ResetContext empties all of this state and sets MaxProfileId to zero.
 */
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.Preparers.Operators
{
    public class OperatorProfilePreparer : IImportPreparer, IOperatorProfileContext, IEntityContext
    {
        /// <summary>
        /// The one profile id that keeps its value during renumbering; every other id is shifted by
        /// 100.
        /// </summary>
        private const int AdminProfileId = 7; // p5618
        private readonly IImportContext _importContext;
        /// <summary>
        /// Keyed by the id in the source export; GetNewProfileId throws KeyNotFoundException for
        /// any id that was not read.
        /// </summary>
        private readonly Dictionary<int, int> _profileOldIdNewIdMap = new Dictionary<int, int>();
        private readonly List<int> _profilesOldIds = new List<int>();
        /// <summary>
        /// Keyed by the new id and holding the same element instances that were written out.
        /// </summary>
        private readonly Dictionary<int, XElement> _exportedProfileMap = new Dictionary<int, XElement>();

        public OperatorProfilePreparer(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<int> ProfilesOldIds => _profilesOldIds;

        public int GetNewProfileId(int oldProfileId) => _profileOldIdNewIdMap[oldProfileId];

        public IReadOnlyDictionary<int, XElement> ExportedProfilesMap => _exportedProfileMap;

        /// <summary>
        /// Settable so later steps can reserve ids above every imported one by incrementing it.
        /// </summary>
        public int MaxProfileId { get; set; }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("PrepareOperatorsProfiles", PrepareOperatorsProfilesAsync);
        }

        private async Task PrepareOperatorsProfilesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка профилей операторов");
            await Task.Run(() =>
            {
                using (var writer = _importContext.GetEntityWriter(ExportEntityType.Operators_Profiles))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("operProfileList");
                    using (var reader = _importContext.GetEntityReader(ExportEntityType.Operators_Profiles))
                    {
                        while (reader.Read())
                        {
                            if (!reader.Name.Equals("operProfile")) continue;

                            var profile = XElement.Load(reader.ReadSubtree());
                            try
                            {
                                var profileId = profile.GetInt("PROFILEID");
                                // Example: profile 7 stays 7, and profile 3 becomes 103.
                                int newId = profileId == AdminProfileId ? profileId : profileId + 100; // inc for link by new mode id
                                profile.SetAttributeValue("PROFILEID", newId);
                                // чтобы не терялся реквизит в объектах запросов
                                profile.SetAttributeValue("bp_can_show_personal_data_in_search", true);
                                // A duplicate new id overwrites the earlier entry here and in the
                                // old-to-new map, while ProfilesOldIds keeps both old ids.
                                _exportedProfileMap[newId] = profile;

                                // Grows from whatever value the property already held, which is 0
                                // after ResetContext.
                                MaxProfileId = Math.Max(MaxProfileId, newId);

                                profile.WriteTo(writer);

                                // Recorded only after the write succeeds, so a profile that fails
                                // is absent from both lookups.
                                _profilesOldIds.Add(profileId);
                                _profileOldIdNewIdMap[profileId] = newId;
                            }
                            catch (Exception ex)
                            {
                                var lineInfo = (IXmlLineInfo) reader;
                                throw new ImportException(ex, ExportEntityType.Operators_Profiles.ToString(), profile)
                                {
                                    LineNumber = lineInfo.LineNumber,
                                    LinePosition = lineInfo.LinePosition
                                };
                            }
                        }
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Close();
                }
            }, token);
        }

        /// <summary>
        /// Сброс контекста
        /// </summary>
        public void ResetContext()
        {
            _profileOldIdNewIdMap.Clear();
            _profilesOldIds.Clear();
            _exportedProfileMap.Clear();
            MaxProfileId = 0;
        }
    }
}
