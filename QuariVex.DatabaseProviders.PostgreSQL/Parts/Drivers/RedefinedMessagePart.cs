/*
 * Imports redefined message types from the RedefinedMessages XML into
 * driver.redefined_message_types. Each message element is loaded on its own and turned into a
 * single INSERT ... SELECT, whose shape depends on whether the element carries non-blank text.
 * Blank text copies the default text from driver.message_types and uses profile 1. Any other text
 * is stored as given and linked to the profile or profiles whose priority matches. All work runs
 * synchronously inside Task.Run, and the first failure stops the import as an ImportException.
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
    public class RedefinedMessagePart : IImportPart
    {
        private readonly IImportContext _importContext;

        public RedefinedMessagePart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        public IEnumerable<(string, Func<DbConnection, IProgressObserver, CancellationToken, Task>)> GetOperationsHandlers()
        {
            yield return ("ImportMessages", ImportRedefinedMessagesAsync);
        }

        /// <summary>
        /// Each message element gets its own freshly built command, so there is no parameter reuse
        /// across elements, unlike the message profile import.
        /// </summary>
        public async Task ImportRedefinedMessagesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Импорт переопределённых событий");

            await Task.Run(() =>
            {
                using (var reader = _importContext.GetEntityReader(ExportEntityType.RedefinedMessages))
                {
                    while (reader.Read())
                    {
                        // Elements with other names, including the root, are skipped. Loading a
                        // message consumes its children, so they never reach this check.
                        if (!reader.Name.Equals("message"))
                            continue;

                        var root = XElement.Load(reader.ReadSubtree());
                        try
                        {
                            var messageText = XmlHelper.GetString(root, "text");
                            // Both null and whitespace-only text take the copy-from-catalogue
                            // branch. For example, " " is treated like a missing text.
                            if (string.IsNullOrWhiteSpace(messageText))
                            {
                                // The row is built from driver.message_types matching driver type,
                                // device type and code. If no catalogue row matches, zero rows are
                                // inserted without error. The profile id is fixed at 1 here, and
                                // any priority in the XML is not used.
                                using (var cmd = new NpgsqlCommand(
                                    @"insert into driver.redefined_message_types
  (message_type_code, message_profile_id, text, sound, device_id)
  select :pMsgCode, 1, m.text, :pSound, :pSdn
    from driver.message_types m
   where m.driver_type_id = :pDriverType
     and m.device_type_id = :pDeviceType
     and m.code = :pMsgCode", (NpgsqlConnection)connection))
                                {
                                    cmd.Parameters.AddWithValue("pDriverType", NpgsqlDbType.Integer, XmlHelper.GetInt(root, "driverType"));
                                    cmd.Parameters.AddWithValue("pDeviceType", NpgsqlDbType.Integer, XmlHelper.GetInt(root, "devType"));
                                    cmd.Parameters.AddWithValue("pMsgCode", NpgsqlDbType.Integer, XmlHelper.GetInt(root, "msgCode"));
                                    cmd.Parameters.AddWithValue("pSound", NpgsqlDbType.Varchar, XmlHelper.GetString(root, "sound"));
                                    cmd.Parameters.AddWithValue("pSdn", NpgsqlDbType.Integer, XmlHelper.GetInt(root, "sdn"));
                                    cmd.ExecuteNonQuery();
                                }
                                // Skips the custom-text INSERT below, so each message produces at
                                // most one of the two statements.
                                continue;
                            }
                            // Inserts one row for every profile with the given priority. If two
                            // profiles share priority 5, a message with priority 5 yields two
                            // rows; if none has it, nothing is inserted.
                            using (var cmd = new NpgsqlCommand(
                                @"insert into driver.redefined_message_types
  (message_type_code, message_profile_id, text, sound, device_id)
  select :pMsgCode, p.message_profile_id, :pText, :pSound, :pSdn
    from driver.message_profiles p
   where p.priority = :pPriority", (NpgsqlConnection)connection))
                            {
                                cmd.Parameters.AddWithValue("pMsgCode", NpgsqlDbType.Integer, XmlHelper.GetInt(root, "msgCode"));
                                cmd.Parameters.AddWithValue("pPriority", NpgsqlDbType.Integer, XmlHelper.GetInt(root, "priority"));
                                cmd.Parameters.AddWithValue("pText", NpgsqlDbType.Varchar, messageText);
                                cmd.Parameters.AddWithValue("pSound", NpgsqlDbType.Varchar, XmlHelper.GetString(root, "sound"));
                                cmd.Parameters.AddWithValue("pSdn", NpgsqlDbType.Integer, XmlHelper.GetInt(root, "sdn"));
                                cmd.ExecuteNonQuery();
                            }
                        }
                        catch (Exception ex)
                        {
                            // The reported line and position are those of the outer reader after
                            // the message was loaded. The loaded element is attached for context.
                            var xmlInfo = (IXmlLineInfo)reader;
                            throw new ImportException(ex, ExportEntityType.RedefinedMessages.ToString(), root)
                            {
                                LineNumber = xmlInfo.LineNumber,
                                LinePosition = xmlInfo.LinePosition
                            };
                        }
                    }
                }
            }, token);
        }
    }
}
