/*
 * Builds login privilege entries for operator profiles, one per distinct pair of profile and
 * operator level. Where one profile is shared by operators of different levels, it clones the
 * profile. It walks the operators from the operator context, whose profileId attributes already
 * hold renumbered ids, and looks profiles up in the profile context, so both earlier steps must
 * have run. Clones take ids from the shared MaxProfileId and are written to the profile privileges
 * output, and each operator is pointed at its entry's profile. A second pass gives default
 * privileges to exported profiles no operator uses, and every entry is then written to the insert
 * output.
 */
using QuariVex.Interfaces;
using QuariVex.Interfaces.Contexts;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using VersionConverter.Common;

namespace QuariVex.Preparers.Operators
{
    public class OperatorProfilePrivilegesPreparer : IImportPreparer
    {
        private readonly IImportContext _importContext;
        private readonly IOperatorProfileContext _operProfileContext;
        private readonly IOperatorContext _operatorContext;

        public OperatorProfilePrivilegesPreparer(IImportContext importContext, IOperatorProfileContext operProfileContext,
            IOperatorContext operatorContext)
        {
            _importContext = importContext;
            _operProfileContext = operProfileContext;
            _operatorContext = operatorContext;
        }

        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("PrepareOperatorProfilePrivileges", PrepareOperatorProfilePrivilegesAsync);
        }

        private async Task PrepareOperatorProfilePrivilegesAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            progress.NotifyProgress("Подготовка полномочий для профилей операторов");
            // The token is passed only to Task.Run, so cancellation takes effect only if it is
            // requested before the work starts.
            await Task.Run(() =>
            {
                // Keyed by profile id, then by operator level, with one privilege element per
                // pair. Profile 7 is seeded with a level-99 entry that allows all logins, so
                // operators with profile 7 and level 99 reuse it and never cause a clone.
                var privilegesByProfile = new Dictionary<int, Dictionary<int, XElement>>
                {
                    // DefaultAdminAlarmProfile
                    {7, new Dictionary<int, XElement>
                    {
                        {99, new XElement("profilePrivileges",
                            new XAttribute("profileId", 7),
                            new XAttribute("priority", 99),
                            new XAttribute("hasWebLogin", true),
                            new XAttribute("hasLocalLogin", true),
                            new XAttribute("hasAtdProLogin", true),
                            new XAttribute("hasBPersLogin", true),
                            new XAttribute("hasIksLogin", true),
                            new XAttribute("hasReplB2Login", true))}
                    }}
                };

                // This first output holds only the cloned profiles under operatorProfiles; the
                // privilege entries go to a separate output written at the end.
                using (var operProfPrivsWriter = _importContext.GetEntityWriter(ExportEntityType.Operators_ProfilePrivileges))
                {
                    // Отсроченный обход операторов и создание невидимых прав. Создание сразу привело бы к необходимости обратного перемаппинга профиилей операторов,
                    // которые подготавливаются позже чем оператооры
                    operProfPrivsWriter.WriteStartDocument();
                    operProfPrivsWriter.WriteStartElement("operatorProfiles");

                    // Создание скопированных профилей операторов с полными правами доступа
                    var operProfList = new List<XElement>(_operProfileContext.ExportedProfilesMap.Values);
                    foreach (var oper in _operatorContext.Operators)
                    {
                        var profileId = oper.GetInt("profileId");
                        var operatorLevel = oper.GetInt("level");
                        // The first operator seen for a profile fixes that profile's own entry at
                        // the operator's level; the operator's profileId already points there, so
                        // the loop can continue.
                        if (!privilegesByProfile.TryGetValue(profileId, out var privilegesByLevel))
                        {
                            privilegesByProfile[profileId] = privilegesByLevel = new Dictionary<int, XElement>();
                            // hasAtdProLogin is copied from the operator when it reads as a
                            // boolean and is false otherwise; OperatorPreparer sets it to true on
                            // the id-1 entry with level 99.
                            privilegesByLevel[operatorLevel] = new XElement("profilePrivileges",
                                new XAttribute("profileId", profileId),
                                new XAttribute("priority", operatorLevel),
                                new XAttribute("hasWebLogin", true),
                                new XAttribute("hasLocalLogin", true),
                                new XAttribute("hasAtdProLogin", oper.TryGetBool("hasAtdProLogin", out var val) ? val : false),
                                new XAttribute("hasBPersLogin", true),
                                new XAttribute("hasIksLogin", true),
                                new XAttribute("hasReplB2Login", false));
                            continue;
                        }

                        // A later operator with a known profile but a new level gets a clone; a
                        // pair already seen reuses its entry. Example: operators of profile 103
                        // with levels 10, 20 and 20 give a level-10 entry on 103 and a clone for
                        // level 20, which the third operator reuses.
                        if (!privilegesByLevel.TryGetValue(operatorLevel, out var operPriorityPermission))
                        {
                            var rootProfile = _operProfileContext.ExportedProfilesMap[profileId];
                            // P6243: операторы разных профилей должны иметь отличные друг от друга полномочия
                            //     - создаем профиль
                            // P6243: для операторов одного профиля и разными приоритетами должны быть свои полномочия
                            //     - создаем полномочия (21)
                            string profileName;
                            // The name search ignores case and skips the root profile itself.
                            // Example: for root "Op", with "Op 2" already present, the clone is
                            // named "Op 3".
                            int suffix = 2;
                            while (true)
                            {
                                profileName = $"{rootProfile.GetString("PROFILENAME")} {suffix}";
                                if (!operProfList.Any(x => x != rootProfile && string.Equals(x.GetString("PROFILENAME"), profileName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    break;
                                }

                                suffix++;
                            }

                            // The XElement copy constructor makes a separate element, so renaming
                            // and renumbering leave the exported profile untouched.
                            var operProfile = new XElement(rootProfile);
                            operProfList.Add(operProfile);

                            operProfile.SetAttributeValue("PROFILENAME", profileName);
                            // Incrementing the shared MaxProfileId keeps clone ids above imported
                            // and earlier cloned ids; for example, with MaxProfileId at 110 the
                            // clone gets 111.
                            int newProfileId = ++_operProfileContext.MaxProfileId;
                            operProfile.SetAttributeValue("PROFILEID", newProfileId);
                            // EXISTEDPROFILEID records which profile the clone was copied from.
                            operProfile.SetAttributeValue("EXISTEDPROFILEID", profileId);
                            // Each clone is written at once; exported profiles themselves are not
                            // written to this output.
                            operProfile.WriteTo(operProfPrivsWriter);

                            privilegesByLevel[operatorLevel] = operPriorityPermission =
                                new XElement("profilePrivileges",
                                    new XAttribute("profileId", newProfileId),
                                    new XAttribute("priority", operatorLevel),
                                    new XAttribute("hasWebLogin", true),
                                    new XAttribute("hasLocalLogin", true),
                                    new XAttribute("hasAtdProLogin", oper.TryGetBool("hasAtdProLogin", out var val) ? val : false),
                                    new XAttribute("hasBPersLogin", true),
                                    new XAttribute("hasIksLogin", true),
                                    new XAttribute("hasReplB2Login", false));
                        }

                        // Обновление mode id оператора новым идентификатором профиля с другим набором прав можно обновить только после импорта операторов
                        oper.SetAttributeValue("profileId", operPriorityPermission.GetInt("profileId"));
                    }

                    operProfPrivsWriter.WriteEndElement();
                    operProfPrivsWriter.WriteEndDocument();
                    operProfPrivsWriter.Close();
                }

                // Профили с приоритетом, которые не встречаются у операторов
                foreach (var operProfile in _operProfileContext.ExportedProfilesMap.Values)
                {
                    // Only exported profiles are scanned here; clones already received entries in
                    // the loop above.
                    var profileId = operProfile.GetInt("PROFILEID");
                    // A profile with any entry, including the seeded profile 7, is left alone; an
                    // unused profile gets a single level-0 entry.
                    if (!privilegesByProfile.TryGetValue(profileId, out var privilegesByLevel))
                    {
                        var defaultPrivileges = new XElement("profilePrivileges",
                            new XAttribute("profileId", profileId),
                            new XAttribute("priority", 0));
                        privilegesByProfile[profileId] = new Dictionary<int, XElement> { { 0, defaultPrivileges } };
                        // A profile with this name, ignoring case, gets only hasAtdProLogin. Every
                        // other unused profile gets web, hasAtdProLogin, hasBPersLogin and
                        // hasIksLogin, but not local login or hasReplB2Login.
                        if (string.Equals(operProfile.GetString("PROFILENAME"), "ATDPRO", StringComparison.OrdinalIgnoreCase))
                        {
                            defaultPrivileges.SetAttributeValue("hasWebLogin", false);
                            defaultPrivileges.SetAttributeValue("hasLocalLogin", false);
                            defaultPrivileges.SetAttributeValue("hasAtdProLogin", true);
                            defaultPrivileges.SetAttributeValue("hasBPersLogin", false);
                            defaultPrivileges.SetAttributeValue("hasIksLogin", false);
                            defaultPrivileges.SetAttributeValue("hasReplB2Login", false);
                        }
                        else
                        {
                            defaultPrivileges.SetAttributeValue("hasWebLogin", true);
                            defaultPrivileges.SetAttributeValue("hasLocalLogin", false);
                            defaultPrivileges.SetAttributeValue("hasAtdProLogin", true);
                            defaultPrivileges.SetAttributeValue("hasBPersLogin", true);
                            defaultPrivileges.SetAttributeValue("hasIksLogin", true);
                            defaultPrivileges.SetAttributeValue("hasReplB2Login", false);
                        }
                    }
                }

                using (var operProfPrivsWriter = _importContext.GetEntityWriter(ExportEntityType.Operators_ProfilePrivileges_Insert))
                {
                    operProfPrivsWriter.WriteStartDocument();
                    operProfPrivsWriter.WriteStartElement("operatorProfilesPrivileges");
                    // Flattens the entries for all profiles and levels, the seeded one included,
                    // and writes them in dictionary enumeration order.
                    foreach (var profilePrivileges in privilegesByProfile.Values.SelectMany(x => x.Values))
                    {
                        profilePrivileges.WriteTo(operProfPrivsWriter);
                    }

                    operProfPrivsWriter.WriteEndElement();
                    operProfPrivsWriter.WriteEndDocument();
                    operProfPrivsWriter.Close();
                }
            }, token);
        }
    }
}
