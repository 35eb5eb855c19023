/*
 * Builds the import data for message profiles by merging the profiles already in the database with
 * those in the export. Exported profiles with a priority above 99 are dropped. The rest are
 * matched to database profiles by priority: a match overwrites the database profile's display
 * fields and is taken out of the export list. Names that clash get a numeric suffix. The result is
 * written back to the MessageProfile entity as a priorityList that holds the profiles to update
 * (every database profile) followed by the profiles to insert (the exported ones left unmatched).
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using QuariVex.Interfaces;
using VersionConverter.Common;
using VersionConverter.Common.Entities;

namespace QuariVex.Preparers.Drivers
{
    public class MessageProfilePreparer : IImportPreparer
    {
        private readonly IImportContext _importContext;


        public MessageProfilePreparer(IImportContext importContext)
        {
            _importContext = importContext;
        }


        /// <summary>
        /// Exposes a single named operation, which the caller runs with its connection, progress
        /// observer and cancellation token.
        /// </summary>
        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("PrepareMessageProfiles", PrepareMessageProfilesAsync);
        }


        private async Task PrepareMessageProfilesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка профилей сообщений");

            // The list is built once, so the same instances that ProcessMessageProfiles edits are
            // the ones later serialized into profilesForUpdate.
            var dbMsgProfiles =
                (await _importContext.DbProvider.GetMessageProfilesAsync(connection, token)).ToList();

            // Reading, merging and writing run on a thread-pool task; the token only keeps the
            // task from starting and is not checked inside it.
            await Task.Run(() =>
            {
                var exportedProfiles = new List<MessageProfile>();

                using (var reader = _importContext.GetEntityReader(ExportEntityType.MessageProfile))
                {
                    while (reader.Read())
                    {
                        if (reader.Name.Equals("priority"))
                        {
                            // ReadSubtree consumes the whole priority element, so the outer Read
                            // loop does not visit its children again.
                            var el = XElement.Load(reader.ReadSubtree());

                            try
                            {
                                if (XmlHelper.GetInt(el, "priority") > 99)
                                {
                                    // учитываются только профили с приоритетом 0-99
                                    continue;
                                }

                                exportedProfiles.Add(MessageProfile.LoadFromXml(el));
                            }
                            catch (Exception ex)
                            {
                                // Any failure while handling the element is rethrown as an
                                // ImportException that carries the element and the reader's
                                // current line and position.
                                var lineInfo = (IXmlLineInfo)reader;

                                throw new ImportException(ex, ExportEntityType.MessageProfile.ToString(), el)
                                {
                                    LineNumber = lineInfo.LineNumber,
                                    LinePosition = lineInfo.LinePosition
                                };
                            }
                        }
                    }
                }

                // This must run before serializing, because it edits the database profiles and
                // removes matched entries from exportedProfiles, leaving only the profiles that
                // need inserting.
                ProcessMessageProfiles(dbMsgProfiles, exportedProfiles);

                var xForUpdate = new XElement("profilesForUpdate");

                foreach (var prof in dbMsgProfiles)
                {
                    xForUpdate.Add(prof.SaveToXml());
                }

                var xForInsert = new XElement("profilesForInsert");

                foreach (var prof in exportedProfiles)
                {
                    xForInsert.Add(prof.SaveToXml());
                }

                // The output order is fixed: all update entries come before all insert entries
                // inside priorityList.
                using (var writer = _importContext.GetEntityWriter(ExportEntityType.MessageProfile))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("priorityList");

                    xForUpdate.WriteTo(writer);
                    xForInsert.WriteTo(writer);

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }, token);
        }


        /// <summary>
        /// Database profiles are handled in sequence, so each name check already sees the renames
        /// made for earlier database profiles.
        /// </summary>
        private static void ProcessMessageProfiles(IReadOnlyCollection<MessageProfile> dbProfiles, ICollection<MessageProfile> exportedProfiles)
        {
            foreach (var dbProfile in dbProfiles)
            {
                // Only the first exported profile with this priority is taken; any other exported
                // profile with the same priority stays in the list and ends up being inserted.
                var exportedProfile = exportedProfiles.FirstOrDefault(x => x.Priority == dbProfile.Priority);

                if (exportedProfile != null)
                {
                    dbProfile.Name = exportedProfile.Name;
                    dbProfile.FontColor = exportedProfile.FontColor;
                    dbProfile.BackColor = exportedProfile.BackColor;
                    dbProfile.SoundRepeat = exportedProfile.SoundRepeat;
                    dbProfile.ExtendedMessage = exportedProfile.ExtendedMessage;
                    dbProfile.UseVars = exportedProfile.UseVars;

                    exportedProfiles.Remove(exportedProfile);
                }

                // A clash means another database profile, or an exported profile still in the
                // list, has the same name. For example, a database profile "Alarm" next to an
                // exported "Alarm" becomes "Alarm 2", or "Alarm 3" if "Alarm 2" is already used in
                // either collection.
                if (dbProfiles.Any(x => x != dbProfile && x.Name == dbProfile.Name) ||
                    !exportedProfiles.All(x => x.Name != dbProfile.Name))
                {
                    // если есть конфликты по имени, то всегда подставляем новое имя
                    var i = 2;
                    string name;

                    do
                    {
                        name = $"{dbProfile.Name} {i}";
                        i += 1;
                    } while (dbProfiles.Any(x => x.Name == name) ||
                             exportedProfiles.Any(x => x.Name == name));

                    dbProfile.Name = name;
                }
            }
        }
    }
}
