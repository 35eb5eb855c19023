/*
 * Rewrites each imported driver's saved XML (drivers, device groups, ops groups, profiles) so that
 * it carries newly allocated identifiers, and builds in-memory tables that map old identifiers and
 * codes to new ones for the public getters. PrepareDriversAsync is the single registered
 * operation. It seeds the id counters from the database, then runs the same sequence of passes for
 * each driver. PrepareDriver comes first because it fills the din, sdn and tempId maps that the
 * group, ops-group and profile passes resolve references through. The din and tempId maps are
 * cleared after every driver. The old-sdn map, code tables, links, pass info and video maps
 * persist across drivers until ResetContext.
 */
namespace QuariVex.Preparers.Drivers
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    using Autofac;

    using Interfaces;
    using Interfaces.Contexts;

    using VersionConverter.Common;
    using VersionConverter.Common.Entities;

    /// <summary>
    /// One instance holds all mapping state. The "PrepareDrivers" handler must have run before the
    /// Get methods are useful; before that, they return -1, return the old code unchanged, or
    /// throw.
    /// </summary>
    public class DriverPreparer : IImportPreparer, IDriverContext, IEntityContext
    {
        /// <summary>
        /// The integer values (Hardware 0, Software 1) are written into the "type" attribute of ops
        /// group nodes, so reordering the members changes the exported data.
        /// </summary>
        private enum OpsGroupType
        {
            Hardware,
            Software
        }

        /// <summary>
        /// Value stored per old sdn: the DriverId of the driver whose tree held the device, which
        /// serves as the driver-type key for code lookups, and the newly allocated sdn.
        /// </summary>
        private class DeviceInfo
        {
            public DeviceInfo(int driverType, int sdn)
            {
                DriverType = driverType;
                Sdn = sdn;
            }

            public int DriverType { get; }
            public int Sdn { get; }
        }

        /// <summary>
        /// Compared against DriverInfo.DriverId. UtvDriverId turns on specific-params sdn
        /// conversion and video context filling; ElsysDriverId turns on the profile type lookup.
        /// </summary>
        private const int UtvDriverId = 0x70000000;
        private const int ElsysDriverId = 0x100;

        private readonly IImportContext _importContext;
        /// <summary>
        /// Not set in the constructor; the HostContext property resolves and caches it on first
        /// use, which happens in PrepareDriver when sockets are remapped.
        /// </summary>
        private IHostContext _hostContext;
        private readonly IComponentContext _componentContext;

        /// <summary>
        /// Seeded from the database by LoadNextIdentifiersAsync and post-incremented by the Get
        /// methods, so the first id handed out equals the value read; ResetContext puts them back
        /// to zero.
        /// </summary>
        private int _nextDeviceId;
        private int _nextDriverInstanceId;
        private int _nextOpsGroupId;

        // соответствие идентификаторов драйвера (Id) его экземпляра (DIN)
        private readonly Dictionary<int, int> _driverIdDriverDin = new Dictionary<int, int>();

        // соответствие старых sdn устройства и новых (DriverType, Sdn)
        private readonly Dictionary<int, DeviceInfo> _oldSdnToDriverTypeSdnDictionary = 
            new Dictionary<int, DeviceInfo>();

        // соответствие tempId устройства и его sdn в новом сервере
        private readonly Dictionary<int, int> _tempIdSdnDictionary = new Dictionary<int, int>();

        // соответствие id группы id гуо
        private readonly Dictionary<int, int> _groupIdOpsGroupId = new Dictionary<int, int>();

        // соответствие driverType, devType, oldMessageCode новым
        private readonly Dictionary<(int, int, int), int> _driverTypeDevTypeMessages = 
            new Dictionary<(int, int, int), int>();

        // соответствие driverType, devType, oldActionCode новым
        private readonly Dictionary<(int, int, int), int> _driverTypeDevTypeActions = 
            new Dictionary<(int, int, int), int>();

        // специальное соответствие sdn/код действия новым
        private readonly Dictionary<(int, int), (int, int)> _oldSdnActionsLink = 
            new Dictionary<(int, int), (int, int)>();

        // специальное соответствие sdn/код сообщения новым
        private readonly Dictionary<(int, int), (int, int)> _oldSdnMessagesLink = 
            new Dictionary<(int, int), (int, int)>();

        /// <summary>
        /// Keyed by passId. A second record for the same pass is merged into the stored object
        /// field by field (see AddPassInfo) rather than replacing it.
        /// </summary>
        private readonly Dictionary<int, PassInfo> _passInfoMap = new Dictionary<int, PassInfo>();

        /// <summary>
        /// Filled only for the UtvDriverId driver when MigrateVideoDriver is set, keyed by driver
        /// id.
        /// </summary>
        private readonly Dictionary<int, List<DriverInstance>> _videoDriversMap = 
            new Dictionary<int, List<DriverInstance>>();

        /// <summary>
        /// Logical device built for each video driver instance, keyed by din.
        /// </summary>
        private readonly Dictionary<int, Device> _videoDriverLogicDevicesMap = new Dictionary<int, Device>();

        /// <summary>
        /// Video devices from the driver's device tree, keyed by their new sdn.
        /// </summary>
        private readonly Dictionary<int, Device> _videoDriverDevicesMap = new Dictionary<int, Device>();

        public DriverPreparer(IImportContext importContext, IComponentContext componentContext)
        {
            _importContext = importContext;
            _componentContext = componentContext;
        }

        public IReadOnlyDictionary<int, PassInfo> PassInfoMap => _passInfoMap;

        /// <summary>
        /// The null-coalescing assignment caches the resolved IHostContext, so Resolve runs once
        /// per instance unless it yields null.
        /// </summary>
        public IHostContext HostContext => _hostContext ?? (_hostContext = _componentContext.Resolve<IHostContext>());

        /// <summary>
        /// The import pipeline receives exactly one named handler, which receives the open
        /// connection, the progress observer and the cancellation token.
        /// </summary>
        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> 
            GetOperationsHandlers()
        {
            yield return ("PrepareDrivers", PrepareDriversAsync);
        }

        /// <summary>
        /// Returns the current value, then increments it. For example, seeded at 500, successive
        /// calls return 500, 501, 502. Driver nodes and devices both draw sdns from this one
        /// counter.
        /// </summary>
        public int GetNextDeviceId()
        {
            return _nextDeviceId++;
        }

        public int GetNextDriverInstanceId()
        {
            return _nextDriverInstanceId++;
        }

        private int GetNextOpsGroupId()
        {
            return _nextOpsGroupId++;
        }

        /// <summary>
        /// Maps the driver node's exported id to its new din for GetDriverDin. A node without an id
        /// is skipped. A non-integer id throws VersionConverterException with code -1. A repeated
        /// id overwrites the earlier din.
        /// </summary>
        private void AddDriverIdConformity(XElement description, int din)
        {
            var idAttribute = description.Attribute("id");
            if (idAttribute == null) return;

            if (!int.TryParse(idAttribute.Value, out var driverId))
            {
                throw new VersionConverterException(-1,
                    ErrorMessageHelper.WrongAttributeValueMessage(idAttribute, description));
            }

            _driverIdDriverDin[driverId] = din;
        }

        /// <summary>
        /// -1 marks an unknown driver id; PrepareHardwareOpsGroup and PrepareSoftwareOpsGroup write
        /// this value as-is into the group's din attribute.
        /// </summary>
        private int GetDriverDin(int driverId)
        {
            return _driverIdDriverDin.TryGetValue(driverId, out var din) ? din : -1;
        }

        /// <summary>
        /// Registers the node's oldSdn and tempId against its new sdn. Dictionary.Add throws
        /// ArgumentException on a repeated oldSdn, even one from an earlier driver, because that
        /// map is not cleared between drivers. A repeated tempId within one driver also throws.
        /// </summary>
        private void AddSdnConformity(XElement description, int newSdn, int driverType)
        {
            // Проверяем наличие параметра oldSdn в описании устройства
            var oldSdn = -1;
            if (XmlHelper.OptionalGetInt(description, "oldSdn", ref oldSdn))
            {
                // An explicit oldSdn of -1 ends the method here, so a tempId on the same node is
                // not registered either.
                if (oldSdn == -1) return;

                _oldSdnToDriverTypeSdnDictionary.Add(oldSdn, new DeviceInfo(driverType, newSdn));
            }

            // Проверяем наличие параметра tempId в описании устройства
            var tempId = -1;
            // The tempId map is cleared after each driver, so tempId lookups resolve only within
            // the driver being prepared.
            if (!XmlHelper.OptionalGetInt(description, "tempId", ref tempId)) return;

            if (tempId == -1) return;
            _tempIdSdnDictionary.Add(tempId, newSdn);
        }

        /// <summary>
        /// An old sdn of 0 passes through as 0 without a lookup; any other sdn that is not
        /// registered gives -1.
        /// </summary>
        public int GetNewSdnByOldSdn(int oldSdn)
        {
            // Если старый sdn 0, то вернем 0
            if (oldSdn == 0) return 0;

            return _oldSdnToDriverTypeSdnDictionary.TryGetValue(oldSdn, out var deviceInfo) ? deviceInfo.Sdn : -1;
        }

        private int GetNewSdnByTempId(int tempId)
        {
            return _tempIdSdnDictionary.TryGetValue(tempId, out var newSdn) ? newSdn : -1;
        }

        /// <summary>
        /// Only the first attribute present is consulted, in the order oldSdn, tempId, ownerOldSdn.
        /// For example, a node with oldSdn="12" and tempId="3", where 12 is unknown, returns -1
        /// even if tempId 3 is known. int.Parse throws FormatException on non-integer text.
        /// </summary>
        private int GetNewSdn(XElement description)
        {
            // Проверяем наличие параметра oldSdn в описании устройства
            var oldSdnAttribute = description.Attribute("oldSdn");
            if (oldSdnAttribute != null)
            {
                return GetNewSdnByOldSdn(int.Parse(oldSdnAttribute.Value));
            }

            // Проверяем наличие параметра tempId в описании устройства
            var tempIdAttribute = description.Attribute("tempId");
            if (tempIdAttribute != null)
            {
                return GetNewSdnByTempId(int.Parse(tempIdAttribute.Value));
            }

            // Проверяем наличие параметра ownerOldSdn в описании устройства
            var ownerOldSdnAttribute = description.Attribute("ownerOldSdn");
            if (ownerOldSdnAttribute != null)
            {
                return GetNewSdnByOldSdn(int.Parse(ownerOldSdnAttribute.Value));
            }

            return -1;
        }

        /// <summary>
        /// Walks the tree pre-order: a node gets its din and sdn before its child "device" elements
        /// are visited, so each child can read the parent's sdn as ParentId.
        /// </summary>
        private void PrepareDeviceWithDescendants(XElement description, int driverType,
            bool needToFillVideoContext)
        {
            // A detached node is skipped together with its whole subtree, since its din comes from
            // the parent.
            if (description.Parent == null) return;

            // The parent must already carry din. PrepareDriver sets it on the driver node before
            // visiting children, and each device sets its own before recursing, so every level
            // inherits the driver's din.
            var driverNo = XmlHelper.GetInt(description.Parent, "din");
            description.SetAttributeValue("din", driverNo);

            // The sdn attribute is overwritten with a fresh id, and any oldSdn or tempId on the
            // node is linked to it.
            var newSdn = GetNextDeviceId();
            description.SetAttributeValue("sdn", newSdn);

            AddSdnConformity(description, newSdn, driverType);

            // Если нужно заполнить видео контекст
            if (needToFillVideoContext)
            {
                // Defaults used when the optional attributes are absent: address becomes 0 and
                // isActive becomes true.
                var addressAttributeValue = 0;
                var isActiveAttributeValue = true;

                // IsActive is false only when isActive is present and false: if it is absent,
                // OptionalGetBool returns false, so false == false is true. ParentId comes from
                // the parent's already rewritten sdn.
                var device = new Device
                {
                    Sdn = newSdn,
                    Address =
                        XmlHelper.OptionalGetInt(description, "address", ref addressAttributeValue)
                            ? addressAttributeValue
                            : 0,
                    DeviceNo = driverNo,
                    DeviceType = XmlHelper.GetInt(description, "devType"),
                    IsActive =
                        XmlHelper.OptionalGetBool(description, "isActive", ref isActiveAttributeValue) == false ||
                        isActiveAttributeValue,
                    Visible = XmlHelper.GetBool(description, "visible"),
                    Name = XmlHelper.GetString(description, "name"),
                    ParentId = XmlHelper.GetInt(description.Parent, "sdn")
                };

                // Indexed by the new sdn, which GetVideoDriverDevice later looks up.
                _videoDriverDevicesMap[newSdn] = device;

                // Only a doubly nested SpecificParams/SpecificParams element is used; its
                // serialized XML text is passed to Device.SpecificParams.Load.
                var specificParamsNode = description.Element("SpecificParams")?.Element("SpecificParams");
                if (specificParamsNode != null)
                {
                    device.SpecificParams.Load(specificParamsNode.ToString());
                }
            }

            foreach (var descendant in description.Elements("device"))
            {
                PrepareDeviceWithDescendants(descendant, driverType, needToFillVideoContext);
            }
        }

        private async Task LoadNextIdentifiersAsync(DbConnection connection, CancellationToken token)
        {
            // The three counters are read one after another on the same connection and overwrite
            // whatever values were left from an earlier run.
            _nextDriverInstanceId = await _importContext.DbProvider.GetNextDriverInstanceIdAsync(connection, token);
            _nextDeviceId = await _importContext.DbProvider.GetNextDeviceIdAsync(connection, token);
            _nextOpsGroupId = await _importContext.DbProvider.GetNextOpsGroupIdAsync(connection, token);
        }

        private async Task PrepareDriversAsync(DbConnection connection, IProgressObserver progress, 
            CancellationToken token)
        {
            // Progress budget: 0.1 for loading ids, 0.1 for finding drivers, then 0.8 split evenly
            // across drivers. With 4 drivers each gets 0.2, and the driver messages report 0.2,
            // 0.4, 0.6 and 0.8.
            var progressValue = 0.0;
            progress.NotifyProgress(progressValue, "Начало процесса подготовки экспортированных данных драйверов к импорту");

            progress.NotifyProgress("Загрузка значений для идентификаторов экземпляров драйверов, устройств и ГУО");
            await LoadNextIdentifiersAsync(connection, token);

            progressValue += 0.1;
            progress.NotifyProgress(progressValue, "Поиск информации об импортируемых драйверах");
            var driversInfo = _importContext.GetDriversInfo(progress).ToList();

            progressValue += 0.1;
            var driverProgressRatio = 0.8 / driversInfo.Count;

            foreach (var driverInfo in driversInfo)
            {
                progress.NotifyProgress(progressValue, "Подготовка драйверов \"" + driverInfo.DriverName + "\"");

                // The order matters. PrepareDriver registers the din, sdn and tempId mappings, and
                // the group, ops-group and profile passes then resolve their references through
                // those maps. Code tables, links and pass info only add to maps used by later
                // callers.
                PrepareDriver(driverInfo);
                PrepareDeviceGroupList(driverInfo);
                PrepareOpsGroupList(driverInfo);
                LoadDevTypeList(driverInfo);
                LoadDeviceLinkList(driverInfo);
                await PrepareProfileListAsync(driverInfo, connection, token);
                LoadPassInfo(driverInfo);

                // The din and tempId maps only apply within one driver. The old-sdn map stays
                // filled so later drivers and later import steps can resolve old sdns from any
                // driver.
                _driverIdDriverDin.Clear();
                _tempIdSdnDictionary.Clear();
                progressValue += driverProgressRatio;
            }
        }

        /// <summary>
        /// Sentinel values (-1 card, -1 ids, Undefined, empty pin) never overwrite stored data. For
        /// example, a first record with card 100 and an empty pin, merged with a second record with
        /// card -1 and pin "1234", gives card 100 and pin "1234". The first PassInfo instance is
        /// kept and mutated in place.
        /// </summary>
        private void AddPassInfo(PassInfo passInfo)
        {
            if (_passInfoMap.TryGetValue(passInfo.PassId, out var existPassInfo))
            {
                if (passInfo.CardNumber != -1L)
                {
                    existPassInfo.CardNumber = passInfo.CardNumber;
                }
                
                if (passInfo.OpsGroupId != -1)
                {
                    existPassInfo.OpsGroupId = passInfo.OpsGroupId;
                }

                if (passInfo.ProfileId != -1)
                {
                    existPassInfo.ProfileId = passInfo.ProfileId;
                }

                if (passInfo.IdentificationType != IdentificationType.Undefined)
                {
                    existPassInfo.IdentificationType = passInfo.IdentificationType;
                }
                
                if (passInfo.Pin != "")
                {
                    existPassInfo.Pin = passInfo.Pin;
                }
            }
            else
            {
                _passInfoMap.Add(passInfo.PassId, passInfo);
            }
        }

        public PassInfo GetPassInfo(int passId)
        {
            // Returns null for an unknown pass id rather than throwing.
            return _passInfoMap.TryGetValue(passId, out var passInfo) ? passInfo : null;
        }

        private void LoadPassInfo(DriverInfo driverInfo)
        {
            // A null reader means there is no saved pass info for this driver, and the step is
            // skipped.
            var reader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName, EntityType.PassInfo);
            if (reader == null)
            {
                return;
            }

            using (reader)
            {
                while (reader.Read())
                {
                    if (!reader.Name.Equals("passInfo")) continue;
                    
                    // ReadSubtree loads the whole element, so its nested content is consumed and
                    // not revisited by the outer loop.
                    var passInfoNode = XElement.Load(reader.ReadSubtree());

                    var passId = XmlHelper.GetInt(passInfoNode, "passId");
                    
                    // Optional attributes start from the sentinels that AddPassInfo treats as "not
                    // provided".
                    var cardNumber = -1L;
                    XmlHelper.OptionalGetLong(passInfoNode, "card", ref cardNumber);

                    var pin = string.Empty;
                    XmlHelper.OptionalGetString(passInfoNode, "pin", ref pin);
                    
                    var profileId = -1;
                    XmlHelper.OptionalGetInt(passInfoNode, "profileId", ref profileId);
                    
                    var opsGroupId = -1;
                    XmlHelper.OptionalGetInt(passInfoNode, "opsGroupId", ref opsGroupId);
                    
                    var identificationTypeStr = string.Empty;
                    XmlHelper.OptionalGetString(passInfoNode, "identificationType", ref identificationTypeStr);
                    // An empty string maps to Undefined. Any other text is parsed
                    // case-insensitively by Enum.Parse, which throws ArgumentException for a name
                    // that is not a member of IdentificationType.
                    var identificationType = identificationTypeStr == "" 
                                                ? IdentificationType.Undefined 
                                                : (IdentificationType)System.Enum.Parse(
                                                    typeof(IdentificationType), identificationTypeStr, true);

                    AddPassInfo(new PassInfo(passId, profileId, identificationType,
                        opsGroupId, cardNumber, pin));
                }
            }
        }

        private async Task PrepareProfileListAsync(DriverInfo driverInfo, DbConnection connection,
            CancellationToken token)
        {
            var profilesReader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName,
                EntityType.Profile);
            // When there is no saved profile data, the method returns before opening a writer, so
            // the profile output is not rewritten.
            if (profilesReader == null) return;

            var profileTypeId = 0;
            // The profile type is fetched once per driver, before the loop, and only for the
            // ElsysDriverId driver.
            if (driverInfo.DriverId == ElsysDriverId)
            {
                profileTypeId = await _importContext.DbProvider.GetDriverProfileTypeAsync(connection, ElsysDriverId, token);
            }

            using (var profilesWriter = _importContext.GetDriverSavedInfoWriter(driverInfo.DriverName, EntityType.Profile))
            {
                profilesWriter.WriteStartDocument();
                profilesWriter.WriteStartElement("profileList");

                //Reader
                using (profilesReader)
                {
                    while (profilesReader.Read())
                    {
                        if (!profilesReader.Name.Equals("profile"))
                            continue;

                        var profileNode = XElement.Load(profilesReader.ReadSubtree());


                        // Profiles with id below 4 are flagged as predefined: id 3 gives true, id
                        // 4 gives false.
                        profileNode.SetAttributeValue("isPredefined", XmlHelper.GetInt(profileNode, "id") < 4);
                        if (driverInfo.DriverId == ElsysDriverId)
                            profileNode.SetAttributeValue("profileTypeId", profileTypeId);

                        // Each device reference gets its new sdn (-1 if it cannot be resolved) and
                        // type 1 if it has a SpecificParams child, otherwise 0.
                        foreach (var deviceNode in profileNode.Elements("device"))
                        {
                            deviceNode.SetAttributeValue("newSdn", GetNewSdn(deviceNode));
                            deviceNode.SetAttributeValue("type",
                                deviceNode.Element("SpecificParams") == null ? 0 : 1);
                        }

                        profileNode.WriteTo(profilesWriter);
                    }
                }

                profilesWriter.WriteEndElement();
                profilesWriter.WriteEndDocument();
                profilesWriter.Close();
            }
        }

        private void AddMessageLink(int oldSdn, int oldMessageCode, int newSdn, int newMessageCode)
        {
            // Keys are the donor's old sdn and old code; values are the recipient's old sdn and
            // the new code. Add throws ArgumentException on a repeated donor/code pair, even
            // across drivers.
            _oldSdnMessagesLink.Add((oldSdn, oldMessageCode), (newSdn, newMessageCode));
        }

        private void AddActionLink(int oldSdn, int oldActionCode, int newSdn, int newActionCode)
        {
            _oldSdnActionsLink.Add((oldSdn, oldActionCode), (newSdn, newActionCode));
        }

        private void LoadDeviceLinkList(DriverInfo driverInfo)
        {
            var reader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName, EntityType.Link);
            if (reader == null) return;
            
            using (reader)
            {
                while (reader.Read())
                {
                    // Each "device" element describes one donor and recipient pair; its message
                    // and action lists share those two sdns.
                    if (!reader.Name.Equals("device")) continue;
                    
                    var deviceNode = XElement.Load(reader.ReadSubtree());

                    var donorOldSdn = XmlHelper.GetInt(deviceNode, "donorOldSdn");
                    var recipientOldSdn = XmlHelper.GetInt(deviceNode, "recipientOldSdn");

                    var messageList = deviceNode.Element("messageList");
                    if (messageList != null)
                    {
                        foreach (var message in messageList.Elements())
                        {
                            AddMessageLink(donorOldSdn, 
                                XmlHelper.GetInt(message, "oldCode"),
                                recipientOldSdn,
                                XmlHelper.GetInt(message, "newCode"));
                        }
                    }

                    var actionList = deviceNode.Element("actionList");
                    if (actionList != null)
                    {
                        foreach (var action in actionList.Elements())
                        {
                            AddActionLink(donorOldSdn,
                                XmlHelper.GetInt(action, "oldCode"),
                                recipientOldSdn,
                                XmlHelper.GetInt(action, "newCode"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A special link wins first: on a hit, oldSdn is replaced by the recipient's old sdn from
        /// the link and the new code is returned without consulting the driver-type table.
        /// </summary>
        public int GetActionCode(int devType, ref int oldSdn, int oldActionCode)
        {
            // Проверяем, существует ли особое соответствие для действия
            if (_oldSdnActionsLink.TryGetValue((oldSdn, oldActionCode), out var link))
            {
                oldSdn = link.Item1;
                return link.Item2;
            }

            // An old sdn that was never registered gives -1 as the result code. An sdn of 0 maps
            // to driver type 0 and is then looked up like any other.
            var driverType = GetDriverTypeByOldSdn(oldSdn);
            if (driverType == -1)
                return -1;

            // When there is no conformity entry, the old action code is returned unchanged.
            if (!_driverTypeDevTypeActions.TryGetValue((driverType, devType, oldActionCode), out var newActionCode))
                return oldActionCode;

            return newActionCode;
        }

        private void AddActionCodeConformity(int driverType, int devType, int oldActionCode, int newActionCode)
        {
            // Dictionary.Add throws ArgumentException if the same driver id, devType and old code
            // triple is loaded twice.
            _driverTypeDevTypeActions.Add((driverType, devType, oldActionCode), newActionCode);
        }

        public int GetDriverTypeByOldSdn(int oldSdn)
        {
            // Old sdn 0 yields driver type 0; an unregistered sdn yields -1.
            if (oldSdn == 0)
                return 0;

            return _oldSdnToDriverTypeSdnDictionary.TryGetValue(oldSdn, out var deviceInfo) ? deviceInfo.DriverType : -1;
        }

        /// <summary>
        /// Unlike the sdn-based overload, this one has no -1 result: a missing triple returns the
        /// old code.
        /// </summary>
        public int GetMessageCode(int driverType, int devType, int oldMessageCode)
        {
            return _driverTypeDevTypeMessages.TryGetValue((driverType, devType, oldMessageCode),
                out var newMessageCode)
                ? newMessageCode
                : oldMessageCode;
        }

        /// <summary>
        /// Same resolution order as GetActionCode, but over the message tables; on a link hit,
        /// oldSdn is replaced by the recipient's old sdn.
        /// </summary>
        public int GetMessageCode(int devType, ref int oldSdn, int oldMessageCode)
        {
            // Проверяем, существует ли особое соответствие для сообщения
            if (_oldSdnMessagesLink.TryGetValue((oldSdn, oldMessageCode), out var link))
            {
                oldSdn = link.Item1;
                return link.Item2;
            }

            var driverType = GetDriverTypeByOldSdn(oldSdn);
            if (driverType == -1)
                return -1;

            if (!_driverTypeDevTypeMessages.TryGetValue((driverType, devType, oldMessageCode), out var newMessageCode))
                return oldMessageCode;

            return newMessageCode;
        }

        private void AddMessageCodeConformity(int driverType, int devType, int oldMessageCode,
            int newMessageCode)
        {
            _driverTypeDevTypeMessages.Add((driverType, devType, oldMessageCode), newMessageCode);
        }

        /// <summary>
        /// Keys use driverInfo.DriverId as the driver type, the same value AddSdnConformity stores,
        /// so GetDriverTypeByOldSdn produces a matching key.
        /// </summary>
        private void LoadDevTypeList(DriverInfo driverInfo)
        {
            var reader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName, EntityType.DeviceType);
            if (reader == null) return;

            using (reader)
            {
                while (reader.Read())
                {
                    if (!reader.Name.Equals("devType"))
                        continue;

                    var devTypeNode = XElement.Load(reader.ReadSubtree());

                    var devTypeId = XmlHelper.GetInt(devTypeNode, "id");
                    var messageList = devTypeNode.Element("messageList");
                    if (messageList != null)
                    {
                        foreach (var message in messageList.Elements())
                        {
                            AddMessageCodeConformity(driverInfo.DriverId, devTypeId,
                                XmlHelper.GetInt(message, "oldCode"), XmlHelper.GetInt(message, "newCode"));
                        }
                    }

                    var actionList = devTypeNode.Element("actionList");
                    if (actionList != null)
                    {
                        foreach (var action in actionList.Elements())
                        {
                            AddActionCodeConformity(driverInfo.DriverId, devTypeId,
                                XmlHelper.GetInt(action, "oldCode"), XmlHelper.GetInt(action, "newCode"));
                        }
                    }
                }
            }
        }

        private void AddOpsGroupIdConformity(XElement description, int opsGroupId)
        {
            // A group without an id gets no mapping. Hardware and software groups share this one
            // key space, so a repeated old id throws ArgumentException.
            var oldId = 0;
            if (XmlHelper.OptionalGetInt(description, "id", ref oldId))
            {
                _groupIdOpsGroupId.Add(oldId, opsGroupId);
            }
        }

        public int GetOpsGroupId(int id)
        {
            // -1 marks an unknown old group id.
            return _groupIdOpsGroupId.TryGetValue(id, out var opsGroupId) ? opsGroupId : -1;
        }

        private void PrepareOpsGroupList(DriverInfo driverInfo)
        {
            // With no saved ops groups the step is skipped and no output is written.
            var groupsReader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName, EntityType.OpsGroup);
            if (groupsReader == null) return;

            using (var groupsWriter = _importContext.GetDriverSavedInfoWriter(driverInfo.DriverName, EntityType.OpsGroup))
            {
                groupsWriter.WriteStartDocument();
                groupsWriter.WriteStartElement("deviceGroupList");

                //Reader
                using (groupsReader)
                {
                    while (groupsReader.Read())
                    {
                        // Groups are processed in document order; elements other than hwGroup and
                        // swGroup are dropped from the output.
                        switch (groupsReader.Name)
                        {
                            case "hwGroup":
                                var hwGroupNode = XElement.Load(groupsReader.ReadSubtree());
                                PrepareHardwareOpsGroup(hwGroupNode);
                                hwGroupNode.WriteTo(groupsWriter);
                                break;
                            case "swGroup":
                                var swGroupNode = XElement.Load(groupsReader.ReadSubtree());
                                PrepareSoftwareOpsGroup(swGroupNode);
                                swGroupNode.WriteTo(groupsWriter);
                                break;
                        }
                    }
                }

                groupsWriter.WriteEndElement();
                groupsWriter.WriteEndDocument();
                groupsWriter.Close();
            }
        }

        /// <summary>
        /// Each hwId reference is remapped through the group id map, which holds groups read
        /// earlier in this driver or in earlier drivers. A hwGroup that appears later in the file
        /// is not yet registered, so the reference becomes -1.
        /// </summary>
        private void PrepareSoftwareOpsGroup(XElement swGroupNode)
        {
            var newSwGroupId = GetNextOpsGroupId();
            AddOpsGroupIdConformity(swGroupNode, newSwGroupId);
            swGroupNode.SetAttributeValue("id", newSwGroupId);

            swGroupNode.SetAttributeValue("type", (int)OpsGroupType.Software);

            // The exported driverId is turned into the new din from this driver's din map, or -1
            // if it is unknown.
            swGroupNode.SetAttributeValue("din", GetDriverDin(XmlHelper.GetInt(swGroupNode, "driverId")));

            foreach (var hwGroupRef in swGroupNode.Elements())
            {
                hwGroupRef.SetAttributeValue("hwId", GetOpsGroupId(XmlHelper.GetInt(hwGroupRef, "hwId")));
            }
        }

        /// <summary>
        /// Allocates a new group id from the ops group counter and records the old-to-new mapping
        /// before the id attribute is overwritten, because AddOpsGroupIdConformity reads the old
        /// id.
        /// </summary>
        private void PrepareHardwareOpsGroup(XElement hwGroupNode)
        {
            var newHwGroupId = GetNextOpsGroupId();
            AddOpsGroupIdConformity(hwGroupNode, newHwGroupId);
            hwGroupNode.SetAttributeValue("id", newHwGroupId);
            hwGroupNode.SetAttributeValue("type", (int)OpsGroupType.Hardware);
            hwGroupNode.SetAttributeValue("din", GetDriverDin(XmlHelper.GetInt(hwGroupNode, "driverId")));

            foreach (var device in hwGroupNode.Elements())
            {
                // Member devices are resolved by oldSdn, tempId or ownerOldSdn; unresolved members
                // get -1.
                device.SetAttributeValue("newSdn", GetNewSdn(device));
            }
        }

        private void PrepareDeviceGroupList(DriverInfo driverInfo)
        {
            var groupsReader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName,
                EntityType.DeviceGroup);
            // With no saved device groups the step is skipped and no output is written.
            if (groupsReader == null) return;

            using (var groupsWriter = _importContext.GetDriverSavedInfoWriter(driverInfo.DriverName,
                EntityType.DeviceGroup))
            {
                groupsWriter.WriteStartDocument();
                groupsWriter.WriteStartElement("deviceGroupList");

                //Reader
                using (groupsReader)
                {
                    while (groupsReader.Read())
                    {
                        if (!groupsReader.Name.Equals("deviceGroup"))
                            continue;

                        var groupNode = XElement.Load(groupsReader.ReadSubtree());
                        groupNode.SetAttributeValue("driverId", driverInfo.DriverId);

                        // The group id is the new sdn of its owner device, taken from ownerOldSdn
                        // if that attribute exists, otherwise from tempId. For example,
                        // ownerOldSdn="15" registered as new 1203 gives groupId="1203", and
                        // ownerOldSdn="0" gives group id 0.
                        var newGroupId = 0;
                        if (XmlHelper.OptionalGetInt(groupNode, "ownerOldSdn", ref newGroupId))
                        {
                            newGroupId = GetNewSdnByOldSdn(newGroupId);
                        }
                        else
                        {
                            newGroupId = GetNewSdnByTempId(XmlHelper.GetInt(groupNode, "tempId"));
                        }

                        // A group whose owner cannot be resolved is dropped entirely, together
                        // with its members.
                        if (newGroupId == -1) continue;

                        var typeId = XmlHelper.GetInt(groupNode, "typeId");
                        // The output element is rebuilt with only groupId, typeId and driverId;
                        // other attributes of the loaded node are not copied.
                        groupsWriter.WriteStartElement("deviceGroup");
                        groupsWriter.WriteAttributeString("groupId", newGroupId.ToString());
                        groupsWriter.WriteAttributeString("typeId", typeId.ToString());
                        groupsWriter.WriteAttributeString("driverId", driverInfo.DriverId.ToString());
                        foreach (var member in groupNode.Elements())
                        {
                            var newSdn = GetNewSdn(member);
                            // Members that cannot be resolved are dropped one by one without
                            // affecting the rest of the group.
                            if (newSdn != -1)
                            {
                                var memberNode = new XElement("member",
                                    new XAttribute("memberId", newSdn));
                                memberNode.WriteTo(groupsWriter);
                            }
                        }

                        groupsWriter.WriteEndElement();
                    }
                }

                groupsWriter.WriteEndElement();
                groupsWriter.WriteEndDocument();
                groupsWriter.Close();
            }
        }

        private void PrepareDriver(DriverInfo driverInfo)
        {
            using (var writer = _importContext.GetDriverSavedInfoWriter(driverInfo.DriverName, EntityType.Driver))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("driverList");

                //Reader
                using (var driverReader = _importContext.GetDriverSavedInfoReader(driverInfo.DriverName,
                    EntityType.Driver))
                {
                    while (driverReader.Read())
                    {
                        if (!driverReader.Name.Equals("driver"))
                            continue;

                        var driverNode = XElement.Load(driverReader.ReadSubtree());
                        driverNode.SetAttributeValue("driverId", driverInfo.DriverId);

                        // The old socket id is translated through the host context before the
                        // driver's din and sdn are allocated.
                        var socket = HostContext.GetNewSocketIdByOldSocketId(XmlHelper.GetInt(driverNode, "socketId"));
                        driverNode.SetAttributeValue("socketId", socket);

                        var din = GetNextDriverInstanceId();
                        driverNode.SetAttributeValue("din", din);

                        // Must run before the ops group pass, which turns driverId into din
                        // through this mapping.
                        AddDriverIdConformity(driverNode, din);

                        // The driver node itself is written as an invisible, active device with
                        // devType 0 and address 0.
                        driverNode.SetAttributeValue("devType", 0);
                        driverNode.SetAttributeValue("address", 0);
                        driverNode.SetAttributeValue("visible", false);
                        driverNode.SetAttributeValue("isActive", true);
                        
                        var sdn = GetNextDeviceId();
                        driverNode.SetAttributeValue("sdn", sdn);

                        // Registers the driver node's own oldSdn or tempId, with the driver's
                        // DriverId as the driver type.
                        AddSdnConformity(driverNode, sdn, driverInfo.DriverId);

                        // Video context objects are built only for the UtvDriverId driver and only
                        // when MigrateVideoDriver is set.
                        var fillVideoContext = driverInfo.DriverId == UtvDriverId && _importContext.MigrateVideoDriver;

                        // Children are handled in document order. An updateDevice resolves only
                        // against devices already registered: earlier siblings with their
                        // subtrees, or earlier drivers.
                        foreach (var child in driverNode.Elements())
                        {
                            switch (child.Name.ToString())
                            {
                                case "comPort":
                                    // comPort gets devType 0x2A and becomes visible before
                                    // recursion, so any Device record built from it carries these
                                    // values.
                                    child.SetAttributeValue("devType", 0x2A);
                                    child.SetAttributeValue("visible", true);
                                    PrepareDeviceWithDescendants(child, driverInfo.DriverId, fillVideoContext);
                                    break;
                                case "device":
                                    PrepareDeviceWithDescendants(child, driverInfo.DriverId, fillVideoContext);
                                    break;
                                case "updateDevice":
                                    PrepareDeviceSpecificParamsWithDescendants(child);
                                    break;
                            }
                        }

                        if (driverInfo.DriverId == UtvDriverId)
                        {
                            var specificParams = driverNode.Element("SpecificParams");
                            XElement utvSpecificParams = null;

                            if (specificParams != null)
                            {
                                utvSpecificParams = specificParams.Element("SpecificParams");
                            }

                            // Collects old-to-new sdns for every registered device whose driver
                            // type equals this DriverId, including devices from earlier drivers
                            // with the same id.
                            var oldToNewSdns = _oldSdnToDriverTypeSdnDictionary
                                .Where(x => x.Value.DriverType == driverInfo.DriverId)
                                .ToDictionary(x => x.Key, x => x.Value.Sdn);

                            XElement newSpecificParams = null;

                            // Converters are tried in the returned order, and the first non-null
                            // result wins. They are still called when the nested params are null,
                            // but ?. skips the replacement in that case.
                            foreach (var converter in ConvertersLoader
                                .GetSpecificParamsSdnConverterList(AppDomain.CurrentDomain.BaseDirectory, driverInfo.DriverId))
                            {
                                newSpecificParams = converter.Convert(utvSpecificParams, oldToNewSdns,
                                    _tempIdSdnDictionary);

                                if (newSpecificParams != null)
                                    break;
                            }

                            if (newSpecificParams != null)
                            {
                                utvSpecificParams?.ReplaceWith(newSpecificParams);
                            }

                            if (_importContext.MigrateVideoDriver)
                            {
                                if (!_videoDriversMap.TryGetValue(UtvDriverId, out var instances))
                                {
                                    // The instance list is created on first use and stored under
                                    // UtvDriverId.
                                    _videoDriversMap[UtvDriverId] = instances = new List<DriverInstance>();
                                }

                                instances.Add(new DriverInstance
                                {
                                    DriverId = UtvDriverId,
                                    Din = din,
                                    Socket = socket,
                                    Name = XmlHelper.GetString(driverNode, "name")
                                });

                                var logicDevice = new Device
                                {
                                    Sdn = sdn,
                                    Address = 0,
                                    DeviceNo = din,
                                    DeviceType = 0,
                                    IsActive = true,
                                    Visible = false,
                                    Name = XmlHelper.GetString(driverNode, "name"),
                                    ParentId = null
                                };

                                // Re-read after ReplaceWith, because the earlier variable points
                                // at the detached original; the logical device therefore loads the
                                // converted params.
                                utvSpecificParams = specificParams?.Element("SpecificParams");
                                if (utvSpecificParams != null)
                                {
                                    logicDevice.SpecificParams.Load(utvSpecificParams.ToString());
                                }

                                // Indexed by din; GetVideoDriverLogicDevice throws when a din has
                                // no entry.
                                _videoDriverLogicDevicesMap[din] = logicDevice;
                            }
                        }

                        driverNode.WriteTo(writer);
                    }
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Close();
            }
        }

        private void PrepareDeviceSpecificParamsWithDescendants(XElement description)
        {
            // newSdn is -1 when the node cannot be resolved; targetNewSdn is 0 for a target old
            // sdn of 0 and -1 for an unregistered one.
            var newSdn = GetNewSdn(description);
            description.SetAttributeValue("newSdn", newSdn);

            var targetNewSdn = GetNewSdnByOldSdn(XmlHelper.GetInt(description, "targetOldSdn"));
            description.SetAttributeValue("targetNewSdn", targetNewSdn);

            var tag = XmlHelper.GetString(description, "tag");
            
            var specificParams = description.Element("SpecificParams");
            // Rewriting requires a resolved node, a non-empty tag and a nested
            // SpecificParams/SpecificParams element; otherwise the params are left as they are.
            if (newSdn != -1 && !string.IsNullOrEmpty(tag) && specificParams != null)
            {
                var innerSpecificParams = specificParams.Element("SpecificParams");
                if (innerSpecificParams != null)
                {
                    // Plain text replacement over the serialized element, so the tag is replaced
                    // in names and attributes too. For example, tag "{dev}" with targetNewSdn 1207
                    // turns every "{dev}" into "1207", and an unresolved target gives "0".
                    // XElement.Parse throws XmlException if the result is not well-formed.
                    var newSpecificParams = XElement.Parse(innerSpecificParams.ToString()
                        .Replace(tag, targetNewSdn == -1 ? "0" : targetNewSdn.ToString()));
                    innerSpecificParams.ReplaceWith(newSpecificParams);
                }
            }

            // Nested updateDevice nodes are processed after their parent, with the same rules.
            foreach (var deviceNode in description.Elements("updateDevice"))
            {
                PrepareDeviceSpecificParamsWithDescendants(deviceNode);
            }
        }

        public ICollection<DriverInstance> GetVideoDriverInstances(int driverId)
        {
            // A missing driver id yields a new empty list that is not stored, so adding to it does
            // not change the map.
            return _videoDriversMap.TryGetValue(driverId, out var instances) ? instances : new List<DriverInstance>();
        }

        public Device GetVideoDriverLogicDevice(int din)
        {
            // Throws System.Exception rather than returning null for an unknown din.
            if (!_videoDriverLogicDevicesMap.TryGetValue(din, out var device))
            {
                throw new System.Exception("Не найдено запрошенное логическое устройство экземпляра драйвера.");
            }
            
            return device;
        }

        public Device GetVideoDriverDevice(int sdn)
        {
            // Throws System.Exception for an sdn that was never recorded as a video device.
            if (!_videoDriverDevicesMap.TryGetValue(sdn, out var device))
            {
                throw new System.Exception("Не найдено запрошенное устройство.");
            }
            
            return device;
        }

        /// <summary>
        /// Counters go back to zero until LoadNextIdentifiersAsync reseeds them. The din map is not
        /// cleared here; PrepareDriversAsync clears it after each driver. The cached host context
        /// is kept.
        /// </summary>
        public void ResetContext()
        {
            _nextDeviceId = 0;
            _nextDriverInstanceId = 0;
            _nextOpsGroupId = 0;

            _oldSdnToDriverTypeSdnDictionary.Clear();
            _tempIdSdnDictionary.Clear();
            _groupIdOpsGroupId.Clear();
            _driverTypeDevTypeMessages.Clear();
            _driverTypeDevTypeActions.Clear();
            _oldSdnActionsLink.Clear();
            _oldSdnMessagesLink.Clear();

            _passInfoMap.Clear();
            _videoDriversMap.Clear();
            _videoDriverLogicDevicesMap.Clear();
            _videoDriverDevicesMap.Clear();
        }
    }
}
