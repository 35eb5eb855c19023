/*
 * Imports the global parameters of an export into the table common.global_params on a PostgreSQL
 * connection. GetOperationsHandlers exposes one named operation whose handler,
 * ImportGlobalParamsAsync, runs on a thread-pool task. That task opens the GlobalParams entity
 * reader from the import context, finds the first param element, maps its attributes and named
 * values into typed Npgsql parameters, and runs one UPDATE. Empty attribute text becomes NULL for
 * many optional columns, while others are converted with no empty check. Any failure while
 * building or running the command is rethrown as ImportException carrying the element and the
 * reader's line position.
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

namespace QuariVex.DatabaseProviders.PostgreSQL.Parts.Common
{
    /// <summary>
    /// One import step that keeps no state besides the context, so each handler call reads the
    /// entity data afresh from the context's reader.
    /// </summary>
    public class GlobalParamsPart : IImportPart
    {
        /// <summary>
        /// Supplies the XML reader for the GlobalParams entity; it is set once in the constructor
        /// and only read afterwards.
        /// </summary>
        private readonly IImportContext _importContext;

        public GlobalParamsPart(IImportContext importContext)
        {
            _importContext = importContext;
        }

        /// <summary>
        /// Returns the single operation this step contributes, pairing the name ImportGlobalParams
        /// with its handler. The sequence is lazy, so nothing runs until a caller enumerates it and
        /// invokes the handler.
        /// </summary>
        public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> GetOperationsHandlers()
        {
            yield return ("ImportGlobalParams", ImportGlobalParamsAsync);
        }

        private async Task ImportGlobalParamsAsync(DbConnection connection, IProgressObserver progress, CancellationToken token)
        {
            // Progress is reported once before the work starts; nothing further is posted while
            // the row is written.
            progress.NotifyProgress("Импорт глобальных параметров");

            // The XML reading and the synchronous ExecuteNonQuery run inside Task.Run, so the
            // caller's thread is not blocked. The token is only passed to Task.Run, so
            // cancellation stops the task from starting but is not checked once reading has begun.
            await Task.Run(
                    () =>
                    {
                        // The reader is disposed when the delegate leaves, including through the
                        // early return after the first param element and through a thrown
                        // ImportException.
                        using (var reader = _importContext.GetEntityReader(ExportEntityType.GlobalParams))
                        {
                            while (reader.Read())
                            {
                                // The name comparison is ordinal and case-sensitive, so an element
                                // named Param or PARAM is skipped. Every other node, including the
                                // enclosing root, is passed over by the loop.
                                if (reader.Name.Equals("param"))
                                {
                                    // ReadSubtree limits loading to this element and its
                                    // descendants, which gives an in-memory XElement that the
                                    // mapping below can query by attribute in any order.
                                    var param = XElement.Load(reader.ReadSubtree());
                                    try
                                    {
                                        // The UPDATE has no WHERE clause, so it writes these
                                        // values into every row of common.global_params; if the
                                        // table has no rows, nothing changes and no error is
                                        // raised. The cast requires an Npgsql connection, and any
                                        // other DbConnection fails with InvalidCastException,
                                        // which is caught below and wrapped.
                                        using (var cmd = new NpgsqlCommand(
                                            @"update common.global_params
   set orgname             = :orgname,
       orgemblem           = :orgemblem,
       protmode            = :protmode,
       protflags           = :protflags,
       wtpregulartime      = :wtpregulartime,
       wtpbreaktime        = :wtpbreaktime,
       wtpovertime1        = :wtpovertime1,
       wtpntstart          = :wtpntstart,
       wtpntend            = :wtpntend,
       wtpworktimetype     = :wtpworktimetype,
       wtproundtype        = :wtproundtype,
       tmsynconstart       = :tmsynconstart,
       tmsyncperiod        = :tmsyncperiod,
       tmsyncserver        = :tmsyncserver,
       pradmmode           = :pradmmode,
       pradmtime           = :pradmtime,
       pradmperiod         = :pradmperiod,
       pradmday            = :pradmday,
       pradmleave          = :pradmleave,
       pradmbackuppath     = :pradmbackuppath,
       wtpadmmode          = :wtpadmmode,
       wtpadmtime          = :wtpadmtime,
       wtpadmperiod        = :wtpadmperiod,
       wtpadmday           = :wtpadmday,
       wtpadmleave         = :wtpadmleave,
       wtpadmbackuppath    = :wtpadmbackuppath,
       enablemsgrouting    = :enablemsgrouting,
       rconstpassfields    = :rconstpassfields,
       rtemppassfields     = :rtemppassfields,
       ronceonlypassfields = :ronceonlypassfields,
       usedesktopreader    = :usedesktopreader,
       usekomak            = :usekomak,
       restrictconstpass   = :restrictconstpass,
       usesites            = :usesites,
       protserver          = :protserver,
       passdelmode         = :passdelmode,
       passactivatetime    = :passactivatetime,
       edittemppass        = :edittemppass,
       defpersonpriority   = :defpersonpriority,
       photowidth          = :photowidth,
       snapshottype        = :snapshottype,
       savedeptreepos      = :savedeptreepos,
       msglifetime         = :msgLifeTime,
       showobsoletemsgs    = :showObsoleteMSGS,
       gsmserver           = :gsmserver,
       gsmport             = :gsmport,
       repl_enable         = :repl_enable,
       serveroracle        = :serveroracle", (NpgsqlConnection)connection))
                                        {
                                            // Each parameter name matches a placeholder in the SQL
                                            // text, including the colon prefix. ORGNAME and
                                            // ORGEMBLEM are read by name with XmlHelper.GetString
                                            // rather than through param.Attribute like the rest.
                                            cmd.Parameters.AddWithValue(":orgname", NpgsqlDbType.Varchar, XmlHelper.GetString(param, "ORGNAME"));
                                            // The emblem arrives as Base64 text and is decoded to
                                            // bytes for the bytea column. Text that is not valid
                                            // Base64 makes Convert.FromBase64String throw
                                            // FormatException, which ends the import through the
                                            // catch below.
                                            cmd.Parameters.AddWithValue(":orgemblem", NpgsqlDbType.Bytea, Convert.FromBase64String(XmlHelper.GetString(param, "ORGEMBLEM")));
                                            // param.Attribute returns null when an attribute is
                                            // absent, and the lines below that read .Value on it
                                            // then throw NullReferenceException. Every attribute
                                            // referenced here must therefore exist in the export,
                                            // even when its value is empty.
                                            cmd.Parameters.AddWithValue(":protmode", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("PROTMODE")));
                                            cmd.Parameters.AddWithValue(":protflags", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("PROTFLAGS")));
                                            // This is the pattern repeated for optional columns:
                                            // an empty attribute becomes DBNull, and otherwise the
                                            // text is parsed. For the time-of-day columns only
                                            // TimeOfDay is kept, so a parsed value whose time is
                                            // 08:30 is sent as 08:30:00 whatever its date part.
                                            cmd.Parameters.AddWithValue(":wtpregulartime", NpgsqlDbType.Time, param.Attribute("WTPREGULARTIME").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetTime(param.Attribute("WTPREGULARTIME")).TimeOfDay);
                                            cmd.Parameters.AddWithValue(":wtpbreaktime", NpgsqlDbType.Time, param.Attribute("WTPBREAKTIME").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetTime(param.Attribute("WTPBREAKTIME")).TimeOfDay);
                                            cmd.Parameters.AddWithValue(":wtpovertime1", NpgsqlDbType.Time, param.Attribute("WTPOVERTIME1").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetTime(param.Attribute("WTPOVERTIME1")).TimeOfDay);
                                            cmd.Parameters.AddWithValue(":wtpntstart", NpgsqlDbType.Time, param.Attribute("WTPNTSTART").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetTime(param.Attribute("WTPNTSTART")).TimeOfDay);
                                            cmd.Parameters.AddWithValue(":wtpntend", NpgsqlDbType.Time, param.Attribute("WTPNTEND").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetTime(param.Attribute("WTPNTEND")).TimeOfDay);
                                            // This is the integer form of the empty check: an
                                            // empty WTPWORKTIMETYPE is stored as NULL, while a
                                            // non-empty one is handed to XmlHelper.GetInt and its
                                            // result is stored.
                                            cmd.Parameters.AddWithValue(":wtpworktimetype", NpgsqlDbType.Integer, param.Attribute("WTPWORKTIMETYPE").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("WTPWORKTIMETYPE")));
                                            cmd.Parameters.AddWithValue(":wtproundtype", NpgsqlDbType.Integer, param.Attribute("WTPROUNDTYPE").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("WTPROUNDTYPE")));
                                            cmd.Parameters.AddWithValue(":tmsynconstart", NpgsqlDbType.Integer, param.Attribute("TMSYNCONSTART").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("TMSYNCONSTART")));
                                            cmd.Parameters.AddWithValue(":tmsyncperiod", NpgsqlDbType.Integer, param.Attribute("TMSYNCPERIOD").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("TMSYNCPERIOD")));
                                            cmd.Parameters.AddWithValue(":tmsyncserver", NpgsqlDbType.Integer, param.Attribute("TMSYNCSERVER").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("TMSYNCSERVER")));
                                            cmd.Parameters.AddWithValue(":pradmmode", NpgsqlDbType.Integer, param.Attribute("PRADMMODE").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("PRADMMODE")));
                                            // Unlike the work-time columns, PRADMTIME keeps the
                                            // whole value returned by XmlHelper.GetTime and binds
                                            // it as a timestamp, so its date part is written too.
                                            cmd.Parameters.AddWithValue(":pradmtime", NpgsqlDbType.Timestamp, param.Attribute("PRADMTIME").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetTime(param.Attribute("PRADMTIME")));
                                            cmd.Parameters.AddWithValue(":pradmperiod", NpgsqlDbType.Integer, param.Attribute("PRADMPERIOD").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("PRADMPERIOD")));
                                            cmd.Parameters.AddWithValue(":pradmday", NpgsqlDbType.Integer, param.Attribute("PRADMDAY").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("PRADMDAY")));
                                            cmd.Parameters.AddWithValue(":pradmleave", NpgsqlDbType.Integer, param.Attribute("PRADMLEAVE").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("PRADMLEAVE")));
                                            // The backup paths skip the empty check, so an empty
                                            // attribute is stored as an empty string rather than
                                            // NULL.
                                            cmd.Parameters.AddWithValue(":pradmbackuppath", NpgsqlDbType.Varchar, param.Attribute("PRADMBACKUPPATH").Value);
                                            cmd.Parameters.AddWithValue(":wtpadmmode", NpgsqlDbType.Integer, param.Attribute("WTPADMMODE").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("WTPADMMODE")));
                                            cmd.Parameters.AddWithValue(":wtpadmtime", NpgsqlDbType.Timestamp, param.Attribute("WTPADMTIME").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetTime(param.Attribute("WTPADMTIME")));
                                            cmd.Parameters.AddWithValue(":wtpadmperiod", NpgsqlDbType.Integer, param.Attribute("WTPADMPERIOD").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("WTPADMPERIOD")));
                                            cmd.Parameters.AddWithValue(":wtpadmday", NpgsqlDbType.Integer, param.Attribute("WTPADMDAY").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("WTPADMDAY")));
                                            cmd.Parameters.AddWithValue(":wtpadmleave", NpgsqlDbType.Integer, param.Attribute("WTPADMLEAVE").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("WTPADMLEAVE")));
                                            cmd.Parameters.AddWithValue(":wtpadmbackuppath", NpgsqlDbType.Varchar, param.Attribute("WTPADMBACKUPPATH").Value);
                                            // These flag columns have no empty check, so an empty
                                            // attribute is passed straight to XmlHelper.GetInt and
                                            // whatever that call yields or throws decides the
                                            // outcome.
                                            cmd.Parameters.AddWithValue(":enablemsgrouting", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("ENABLEMSGROUTING")));
                                            cmd.Parameters.AddWithValue(":rconstpassfields", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("RCONSTPASSFIELDS")));
                                            cmd.Parameters.AddWithValue(":rtemppassfields", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("RTEMPPASSFIELDS")));
                                            cmd.Parameters.AddWithValue(":ronceonlypassfields", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("RONCEONLYPASSFIELDS")));
                                            cmd.Parameters.AddWithValue(":usedesktopreader", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("USEDESKTOPREADER")));
                                            cmd.Parameters.AddWithValue(":usekomak", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("USEKOMAK")));
                                            cmd.Parameters.AddWithValue(":restrictconstpass", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("RESTRICTCONSTPASS")));
                                            cmd.Parameters.AddWithValue(":usesites", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("USESITES")));
                                            cmd.Parameters.AddWithValue(":protserver", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("PROTSERVER")));
                                            cmd.Parameters.AddWithValue(":passdelmode", NpgsqlDbType.Integer, param.Attribute("PASSDELMODE").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("PASSDELMODE")));
                                            cmd.Parameters.AddWithValue(":passactivatetime", NpgsqlDbType.Integer, param.Attribute("PASSACTIVATETIME").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("PASSACTIVATETIME")));
                                            cmd.Parameters.AddWithValue(":edittemppass", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("EDITTEMPPASS")));
                                            cmd.Parameters.AddWithValue(":defpersonpriority", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("DEFPERSONPRIORITY")));
                                            cmd.Parameters.AddWithValue(":photowidth", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("PHOTOWIDTH")));
                                            cmd.Parameters.AddWithValue(":snapshottype", NpgsqlDbType.Integer, param.Attribute("SNAPSHOTTYPE").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("SNAPSHOTTYPE")));
                                            cmd.Parameters.AddWithValue(":savedeptreepos", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("SAVEDEPTREEPOS")));
                                            // The parameter names here use mixed case to match the
                                            // :msgLifeTime and :showObsoleteMSGS placeholders
                                            // exactly as they appear in the SQL text.
                                            cmd.Parameters.AddWithValue(":msgLifeTime", NpgsqlDbType.Integer, param.Attribute("MSGLIFETIME").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("MSGLIFETIME")));
                                            cmd.Parameters.AddWithValue(":showObsoleteMSGS", NpgsqlDbType.Integer, param.Attribute("SHOWOBSOLETEMSGS").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("SHOWOBSOLETEMSGS")));
                                            cmd.Parameters.AddWithValue(":gsmserver", NpgsqlDbType.Integer, param.Attribute("GSMSERVER").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("GSMSERVER")));
                                            cmd.Parameters.AddWithValue(":gsmport", NpgsqlDbType.Integer, param.Attribute("GSMPORT").Value == string.Empty ? DBNull.Value : (object)XmlHelper.GetInt(param.Attribute("GSMPORT")));
                                            cmd.Parameters.AddWithValue(":repl_enable", NpgsqlDbType.Integer, XmlHelper.GetInt(param.Attribute("REPL_ENABLE")));
                                            // SERVERORACLE is the only value given a fallback:
                                            // null or empty text is replaced by the fixed string
                                            // below, so the column receives a non-empty value.
                                            var serverOracle = XmlHelper.GetString(param, "SERVERORACLE");
                                            if (string.IsNullOrEmpty(serverOracle))
                                            {
                                                serverOracle = "0;;;;";
                                            }

                                            cmd.Parameters.AddWithValue(":serveroracle", NpgsqlDbType.Varchar, serverOracle);

                                            // The command runs synchronously and the affected-row
                                            // count is discarded, so an update that touched no
                                            // rows goes unreported.
                                            cmd.ExecuteNonQuery();
                                        }

                                        // Only the first param element is applied; returning here
                                        // ends the loop and disposes the reader, so any later
                                        // param elements in the entity are ignored. If no param
                                        // element exists, the loop runs to the end and the method
                                        // completes without writing anything.
                                        return;
                                    }
                                    catch (Exception e)
                                    {
                                        // Every failure in the mapping or execution, such as a
                                        // missing attribute or bad Base64, is wrapped with the
                                        // entity name, the loaded element and the outer reader's
                                        // current line and column, so the caller can locate the
                                        // offending XML. The original exception is passed as the
                                        // first argument.
                                        throw new ImportException(e, ExportEntityType.GlobalParams.ToString(), param)
                                        {
                                            LineNumber = ((IXmlLineInfo)reader).LineNumber,
                                            LinePosition = ((IXmlLineInfo)reader).LinePosition
                                        };
                                    }
                                }
                            }
                        }
                    }, token);
        }
    }
}
