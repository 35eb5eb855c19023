/*
 * Imports message profiles from the exported MessageProfiles XML into driver.message_profiles,
 * then applies fixed flags to certain profile ids. The XML is read with a forward-only reader.
 * Each profilesForUpdate or profilesForInsert block is loaded as an XElement, and every
 * messageProfile child becomes one UPDATE keyed by id or one INSERT with no id. The synchronous
 * reading and writing runs inside Task.Run on the caller's connection. Only after that finishes
 * does a single three-statement batch set is_system and message_kind for a hard-coded list of
 * message_profile_id values, so it also covers rows the import just inserted.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Npgsql;
using NpgsqlTypes;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Drivers
{
    public class MessageProfilePart : IImportPart
    {
        /// <summary>
        /// Written into message_kind for every inserted profile. The closing batch in
        /// ImportMessageProfilesAsync later overwrites it with 2 or 3 for some ids.
        /// </summary>
        private const int DefaultMessageKind = 1;
        private readonly IImportContext _importContext;

        public MessageProfilePart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            // The operation name is paired with its handler so the caller can run it by name; this
            // part exposes only one operation.
            yield return ("ImportMessageProfiles", ImportMessageProfilesAsync);
        }

        private async Task ImportMessageProfilesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт профилей сообщений");

            // The token is passed only to Task.Run, so it can stop the work before it starts; the
            // read loop inside does not check it.
            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.MessageProfiles))
                {
                    while (reader.Read())
                    {
                        // The outer loop reacts only to these two element names. Loading a block
                        // through ReadSubtree reads past its messageProfile children, so the outer
                        // loop never visits them separately.
                        if (reader.Name == "profilesForUpdate" || reader.Name == "profilesForInsert")
                        {
                            var root = XElement.Load(reader.ReadSubtree());
                            switch (reader.Name)
                            {
                                case "profilesForUpdate":
                                {
                                    // One command per block, reused for every messageProfile
                                    // element in it. The profile's id only selects the row and is
                                    // never changed.
                                    using (var cmd = new NpgsqlCommand(@"update driver.message_profiles
   set name            = :pName,
       font_color       = :pFontColor,
       back_color       = :pBackColor,
       sound_repeat     = :pSoundRepeat,
       priority         = :pPriority
 where message_profile_id = :pId", (NpgsqlConnection)connection))
                                    {
                                        // Parameters are created once, and only their Value is
                                        // reassigned for each element before ExecuteNonQuery.
                                        var paramName = cmd.Parameters.Add("pName", NpgsqlDbType.Varchar);
                                        var paramFontColor = cmd.Parameters.Add("pFontColor", NpgsqlDbType.Integer);
                                        var paramBackColor = cmd.Parameters.Add("pBackColor", NpgsqlDbType.Integer);
                                        var paramSoundRepeat = cmd.Parameters.Add("pSoundRepeat", NpgsqlDbType.Integer);
                                        var paramPriority = cmd.Parameters.Add("pPriority", NpgsqlDbType.Integer);
                                        var paramId = cmd.Parameters.Add("pId", NpgsqlDbType.Integer);

                                        foreach (var element in root.Elements("messageProfile"))
                                        {
                                            try
                                            {
                                                // A missing name becomes SQL NULL. The integer
                                                // fields go through GetInt, and any failure there
                                                // lands in the catch below.
                                                paramName.Value = XmlHelper.TryGetString(element, "name", out var name) ? name : (object)DBNull.Value;
                                                paramFontColor.Value = XmlHelper.GetInt(element, "fontColor");
                                                paramBackColor.Value = XmlHelper.GetInt(element, "backColor");
                                                paramSoundRepeat.Value = XmlHelper.GetInt(element, "soundRepeat");
                                                paramPriority.Value = XmlHelper.GetInt(element, "priority");
                                                // If no row has this id, the UPDATE affects zero
                                                // rows and raises no error, so the profile is
                                                // silently not imported.
                                                paramId.Value = XmlHelper.GetInt(element, "id");
                                                cmd.ExecuteNonQuery();
                                            }
                                            catch (Exception ex)
                                            {
                                                // The line info comes from the outer reader, which
                                                // has already read through the loaded block. The
                                                // failing element is passed along separately so the
                                                // error can point at its content.
                                                var xmlInfo = (IXmlLineInfo)reader;
                                                throw new ImportException(ex, ExportEntityType.MessageProfiles.ToString(), element)
                                                {
                                                    LineNumber = xmlInfo.LineNumber,
                                                    LinePosition = xmlInfo.LinePosition
                                                };
                                            }
                                        }

                                        break;
                                    }
                                }
                                case "profilesForInsert":
                                {
                                    // The id column is left out, so the exported id is not carried
                                    // over. message_kind is set from the constant instead of the
                                    // XML.
                                    using (var cmd = new NpgsqlCommand(@"insert into driver.message_profiles
  (priority,
   name,
   font_color,
   back_color,
   sound_repeat, 
   message_kind)
values
  (:pPriority,
   :pName,
   :pFontColor,
   :pBackColor,
   :pSoundRepeat,
   :pMessageKind)", (NpgsqlConnection)connection))
                                    {
                                        var paramName = cmd.Parameters.Add("pName", NpgsqlDbType.Varchar);
                                        var paramFontColor = cmd.Parameters.Add("pFontColor", NpgsqlDbType.Integer);
                                        var paramBackColor = cmd.Parameters.Add("pBackColor", NpgsqlDbType.Integer);
                                        var paramSoundRepeat = cmd.Parameters.Add("pSoundRepeat", NpgsqlDbType.Integer);
                                        var paramPriority = cmd.Parameters.Add("pPriority", NpgsqlDbType.Integer);
                                        // The value is fixed once for the command's lifetime,
                                        // unlike the other parameters, which are refilled per
                                        // element.
                                        cmd.Parameters.AddWithValue("pMessageKind", NpgsqlDbType.Integer, DefaultMessageKind);

                                        foreach (var element in root.Elements("messageProfile"))
                                        {
                                            try
                                            {
                                                paramName.Value = XmlHelper.TryGetString(element, "name", out var name) ? name : (object)DBNull.Value;
                                                paramFontColor.Value = XmlHelper.GetInt(element, "fontColor");
                                                paramBackColor.Value = XmlHelper.GetInt(element, "backColor");
                                                paramSoundRepeat.Value = XmlHelper.GetInt(element, "soundRepeat");
                                                paramPriority.Value = XmlHelper.GetInt(element, "priority");
                                                cmd.ExecuteNonQuery();
                                            }
                                            catch (Exception ex)
                                            {
                                                var xmlInfo = (IXmlLineInfo)reader;
                                                throw new ImportException(ex, ExportEntityType.MessageProfiles.ToString(), element)
                                                {
                                                    LineNumber = xmlInfo.LineNumber,
                                                    LinePosition = xmlInfo.LinePosition
                                                };
                                            }
                                        }

                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }, token);

            // Runs after the whole XML import, on the same connection. Its three UPDATEs execute
            // in order, so an id in both lists (for example 3, which is also in the is_system
            // list) gets is_system = true and message_kind = 2.
            using (var cmd = new NpgsqlCommand(
                @"UPDATE driver.message_profiles
  SET is_system = true
WHERE message_profile_id IN (1, 3, 4, 5, 7, 10, 20, 25, 30, 33, 35, 40, 45, 50);

UPDATE driver.message_profiles
  SET message_kind = 2
WHERE message_profile_id IN (3, 20, 33, 45, 50);

UPDATE driver.message_profiles
  SET message_kind = 3
WHERE message_profile_id IN (35, 40);", (NpgsqlConnection)connection))
            {
                // This is the only step that observes the token during execution.
                await cmd.ExecuteNonQueryAsync(token);
            }
        }
    }
}
