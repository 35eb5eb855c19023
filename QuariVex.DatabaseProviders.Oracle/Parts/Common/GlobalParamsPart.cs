/*
 * Copies the exported global settings from the import context's XML into the Oracle globparams
 * table with one UPDATE statement. The part offers a single named operation, "ImportGlobalParams",
 * and its handler reports progress and then runs on a thread-pool task. That task scans the entity
 * reader until it reaches the first "param" element and loads it as an XElement. It binds each
 * attribute to a named Oracle parameter, runs the update and stops reading. Any failure while
 * binding or executing is rethrown as an ImportException that carries the entity name, the element
 * and the reader's line position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Oracle.ManagedDataAccess.Client;
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.Parts.Common
{
  /// <summary>
  /// The only state is the import context. Every connection passed to the yielded handler must be
  /// an OracleConnection, because the command casts it.
  /// </summary>
  public class GlobalParamsPart : IImportPart
  {
    /// <summary>
    /// Supplies the XML reader for the GlobalParams entity. A new reader is opened on each handler
    /// call and disposed when that call ends.
    /// </summary>
    private readonly IImportContext _importContext;

    /// <summary>
    /// The context is stored without a null check, so a null context fails only when ImportAsync
    /// runs, not here.
    /// </summary>
    public GlobalParamsPart(IImportContext importContext)
    {
      _importContext = importContext;
    }

    /// <summary>
    /// This is an iterator, so nothing runs until it is enumerated. It yields exactly one pair, and
    /// callers find the handler by the name "ImportGlobalParams".
    /// </summary>
    public IEnumerable<(string Name, Func<DbConnection, IProgressObserver, CancellationToken, Task> Handler)> 
      GetOperationsHandlers()
    {
      // The method group converts to the Func delegate, so ImportAsync must keep the parameter
      // order connection, progress observer, token.
      yield return ("ImportGlobalParams", ImportAsync);
    }

    /// <summary>
    /// All the XmlReader and ADO.NET calls inside are synchronous and are moved to the thread pool
    /// by Task.Run. The token goes only to Task.Run, so cancellation counts only if it is requested
    /// before the task starts. Once the loop is running it never checks the token.
    /// </summary>
    private async Task ImportAsync(DbConnection connection, IProgressObserver progress, 
      CancellationToken token)
    {
      // The progress message is sent on the caller's thread before the background task is
      // scheduled, so it appears even if the token is already cancelled.
      progress.NotifyProgress("Импорт глобальных параметров");
      await Task.Run(() =>
      {
        // The using block disposes the reader on every exit: after the break, when the stream runs
        // out, or when an exception propagates.
        using (var reader = _importContext.GetEntityReader(ExportEntityType.GlobalParams))
        {
          // Read visits every node in document order. If the stream ends before any "param"
          // element appears, no update is issued and the task completes without error.
          while (reader.Read())
          {
            // The qualified name is compared ordinally and case-sensitively, so "Param" or a
            // prefixed name such as "x:param" is not matched. The first match is always the start
            // tag, because the loop breaks after handling it.
            if (reader.Name.Equals("param"))
            {
              // ReadSubtree limits XElement.Load to this one element and its descendants. The load
              // sits outside the try, so malformed content inside the element surfaces as a plain
              // XML exception rather than an ImportException.
              var element = XElement.Load(reader.ReadSubtree());
              // The try covers the connection cast, every parameter conversion and the execution,
              // so each of those failures is reported with the element attached.
              try
              {
                // The UPDATE has no WHERE clause, so every row of globparams gets the same values.
                // If the table has no rows, nothing changes and no error is raised. BindByName
                // makes ODP.NET match parameters to placeholders by name, not by the order of
                // Parameters.Add. The cast throws inside the try when the connection belongs to
                // another provider.
                using (var command = new OracleCommand(
                  @"update globparams g
                    set g.orgname             = :orgname,
                        g.orgemblem           = :orgemblem,
                        g.protmode            = :protmode,
                        g.protflags           = :protflags,
                        g.wtpregulartime      = :wtpregulartime,
                        g.wtpbreaktime        = :wtpbreaktime,
                        g.wtpovertime1        = :wtpovertime1,
                        g.wtpntstart          = :wtpntstart,
                        g.wtpntend            = :wtpntend,
                        g.wtpworktimetype     = :wtpworktimetype,
                        g.wtproundtype        = :wtproundtype,
                        g.tmsynconstart       = :tmsynconstart,
                        g.tmsyncperiod        = :tmsyncperiod,
                        g.tmsyncserver        = :tmsyncserver,
                        g.pradmmode           = :pradmmode,
                        g.pradmtime           = :pradmtime,
                        g.pradmperiod         = :pradmperiod,
                        g.pradmday            = :pradmday,
                        g.pradmleave          = :pradmleave,
                        g.pradmbackuppath     = :pradmbackuppath,
                        g.wtpadmmode          = :wtpadmmode,
                        g.wtpadmtime          = :wtpadmtime,
                        g.wtpadmperiod        = :wtpadmperiod,
                        g.wtpadmday           = :wtpadmday,
                        g.wtpadmleave         = :wtpadmleave,
                        g.wtpadmbackuppath    = :wtpadmbackuppath,
                        g.enablemsgrouting    = :enablemsgrouting,
                        g.rconstpassfields    = :rconstpassfields,
                        g.rtemppassfields     = :rtemppassfields,
                        g.ronceonlypassfields = :ronceonlypassfields,
                        g.usedesktopreader    = :usedesktopreader,
                        g.usekomak            = :usekomak,
                        g.restrictconstpass   = :restrictconstpass,
                        g.usesites            = :usesites,
                        g.protserver          = :protserver,
                        g.passdelmode         = :passdelmode,
                        g.passactivatetime    = :passactivatetime,
                        g.edittemppass        = :edittemppass,
                        g.defpersonpriority   = :defpersonpriority,
                        g.photowidth          = :photowidth,
                        g.snapshottype        = :snapshottype,
                        g.savedeptreepos      = :savedeptreepos,
                        g.msglifetime         = :msgLifeTime,
                        g.showobsoletemsgs    = :showObsoleteMSGS,
                        g.gsmserver           = :gsmserver,
                        g.gsmport             = :gsmport,
                        g.repl_enable         = :repl_enable,
                        g.serveroracle        = :serveroracle", 
                  (OracleConnection)connection)
                  {BindByName = true})
                {
                  // ORGNAME and ORGEMBLEM use the GetString(element, name) overload. All the other
                  // settings are read through attribute accessors.
                  command.Parameters.Add(":orgname", OracleDbType.Varchar2,
                    XmlHelper.GetString(element, "ORGNAME"),
                    ParameterDirection.Input);
                  // The emblem text is Base64-decoded into bytes for the BLOB column. Text that is
                  // not valid Base64 throws a FormatException, which the catch below wraps.
                  command.Parameters.Add(":orgemblem", OracleDbType.Blob,
                    Convert.FromBase64String(XmlHelper.GetString(element, "ORGEMBLEM")),
                    ParameterDirection.Input);
                  // Required integer settings go straight through GetInt with no empty-string
                  // test. Unlike the nullable settings further down, an empty value is never
                  // turned into NULL here.
                  command.Parameters.Add(":protmode", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("PROTMODE")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":protflags", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("PROTFLAGS")),
                    ParameterDirection.Input);
                  // Nullable time settings follow one pattern: an empty attribute binds DBNull,
                  // and anything else goes through GetTime and binds as Date. For example,
                  // WTPREGULARTIME="" stores NULL. The (object) cast gives both branches of the
                  // conditional a common type. If the attribute is absent, .Value throws a
                  // NullReferenceException, which the catch wraps.
                  command.Parameters.Add(":wtpregulartime", OracleDbType.Date,
                    element.Attribute("WTPREGULARTIME").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetTime(element.Attribute("WTPREGULARTIME")),
                    ParameterDirection.Input);
                  // Same nullable Date pattern as above, for the break time.
                  command.Parameters.Add(":wtpbreaktime", OracleDbType.Date,
                    element.Attribute("WTPBREAKTIME").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetTime(element.Attribute("WTPBREAKTIME")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":wtpovertime1", OracleDbType.Date,
                    element.Attribute("WTPOVERTIME1").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetTime(element.Attribute("WTPOVERTIME1")),
                    ParameterDirection.Input);
                  // The start and end of this pair are bound independently, so one can be NULL
                  // while the other holds a value.
                  command.Parameters.Add(":wtpntstart", OracleDbType.Date,
                    element.Attribute("WTPNTSTART").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetTime(element.Attribute("WTPNTSTART")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":wtpntend", OracleDbType.Date,
                    element.Attribute("WTPNTEND").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetTime(element.Attribute("WTPNTEND")),
                    ParameterDirection.Input);
                  // Nullable integer settings use the same pattern: an empty attribute gives
                  // DBNull, otherwise the GetInt result is bound as Int32.
                  command.Parameters.Add(":wtpworktimetype", OracleDbType.Int32,
                    element.Attribute("WTPWORKTIMETYPE").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("WTPWORKTIMETYPE")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":wtproundtype", OracleDbType.Int32,
                    element.Attribute("WTPROUNDTYPE").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("WTPROUNDTYPE")),
                    ParameterDirection.Input);
                  // The three TMSYNC settings are each nullable and bound on their own.
                  command.Parameters.Add(":tmsynconstart", OracleDbType.Int32,
                    element.Attribute("TMSYNCONSTART").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("TMSYNCONSTART")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":tmsyncperiod", OracleDbType.Int32,
                    element.Attribute("TMSYNCPERIOD").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("TMSYNCPERIOD")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":tmsyncserver", OracleDbType.Int32, 
                    element.Attribute("TMSYNCSERVER").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("TMSYNCSERVER")),
                    ParameterDirection.Input);
                  // The PRADM settings mix Int32 and Date parameters, but all except the backup
                  // path use the empty-gives-NULL rule.
                  command.Parameters.Add(":pradmmode", OracleDbType.Int32,
                    element.Attribute("PRADMMODE").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("PRADMMODE")),
                    ParameterDirection.Input);
                  // This time value uses GetTime, like the WTP times above, not GetInt.
                  command.Parameters.Add(":pradmtime", OracleDbType.Date, 
                    element.Attribute("PRADMTIME").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetTime(element.Attribute("PRADMTIME")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":pradmperiod", OracleDbType.Int32,
                    element.Attribute("PRADMPERIOD").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("PRADMPERIOD")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":pradmday", OracleDbType.Int32,
                    element.Attribute("PRADMDAY").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("PRADMDAY")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":pradmleave", OracleDbType.Int32, 
                    element.Attribute("PRADMLEAVE").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("PRADMLEAVE")),
                    ParameterDirection.Input);
                  // The path is bound as the raw attribute string with no empty check. Oracle
                  // stores an empty VARCHAR2 as NULL, so an empty path still ends up NULL.
                  command.Parameters.Add(":pradmbackuppath", OracleDbType.Varchar2,
                    element.Attribute("PRADMBACKUPPATH").Value,
                    ParameterDirection.Input);
                  // The WTPADM settings repeat the PRADM layout: nullable mode, time, period, day
                  // and leave, then a raw path.
                  command.Parameters.Add(":wtpadmmode", OracleDbType.Int32,
                    element.Attribute("WTPADMMODE").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("WTPADMMODE")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":wtpadmtime", OracleDbType.Date,
                    element.Attribute("WTPADMTIME").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetTime(element.Attribute("WTPADMTIME")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":wtpadmperiod", OracleDbType.Int32, 
                    element.Attribute("WTPADMPERIOD").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("WTPADMPERIOD")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":wtpadmday", OracleDbType.Int32, 
                    element.Attribute("WTPADMDAY").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("WTPADMDAY")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":wtpadmleave", OracleDbType.Int32,
                    element.Attribute("WTPADMLEAVE").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("WTPADMLEAVE")),
                    ParameterDirection.Input);
                  // Raw string like PRADMBACKUPPATH. An absent attribute throws on .Value, and an
                  // empty one becomes NULL in Oracle.
                  command.Parameters.Add(":wtpadmbackuppath", OracleDbType.Varchar2, 
                    element.Attribute("WTPADMBACKUPPATH").Value,
                    ParameterDirection.Input);
                  // From here through SAVEDEPTREEPOS, the parameters without an empty test are
                  // required integers passed through GetInt unchanged.
                  command.Parameters.Add(":enablemsgrouting", OracleDbType.Int32,
                    XmlHelper.GetInt(
                      element.Attribute("ENABLEMSGROUTING")), ParameterDirection.Input);
                  command.Parameters.Add(":rconstpassfields", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("RCONSTPASSFIELDS")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":rtemppassfields", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("RTEMPPASSFIELDS")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":ronceonlypassfields", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("RONCEONLYPASSFIELDS")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":usedesktopreader", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("USEDESKTOPREADER")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":usekomak", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("USEKOMAK")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":restrictconstpass", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("RESTRICTCONSTPASS")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":usesites", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("USESITES")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":protserver", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("PROTSERVER")),
                    ParameterDirection.Input);
                  // PASSDELMODE and PASSACTIVATETIME are nullable, while the flags around them are
                  // required.
                  command.Parameters.Add(":passdelmode", OracleDbType.Int32,
                    element.Attribute("PASSDELMODE").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("PASSDELMODE")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":passactivatetime", OracleDbType.Int32,
                    element.Attribute("PASSACTIVATETIME").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("PASSACTIVATETIME")),
                    ParameterDirection.Input);
                  // Required integer, so no DBNull branch.
                  command.Parameters.Add(":edittemppass", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("EDITTEMPPASS")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":defpersonpriority", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("DEFPERSONPRIORITY")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":photowidth", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("PHOTOWIDTH")), 
                    ParameterDirection.Input);
                  // SNAPSHOTTYPE is nullable, but the settings on either side of it are required.
                  command.Parameters.Add(":snapshottype", OracleDbType.Int32,
                    element.Attribute("SNAPSHOTTYPE").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("SNAPSHOTTYPE")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":savedeptreepos", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("SAVEDEPTREEPOS")),
                    ParameterDirection.Input);
                  // These two names are mixed case, and so are the matching placeholders in the
                  // SQL. Both spellings must stay identical for by-name binding to find them.
                  command.Parameters.Add(":msgLifeTime", OracleDbType.Int32,
                    element.Attribute("MSGLIFETIME").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("MSGLIFETIME")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":showObsoleteMSGS", OracleDbType.Int32,
                    element.Attribute("SHOWOBSOLETEMSGS").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("SHOWOBSOLETEMSGS")),
                    ParameterDirection.Input);
                  // GSMSERVER and GSMPORT are nullable integers, so an empty value clears the
                  // column.
                  command.Parameters.Add(":gsmserver", OracleDbType.Int32,
                    element.Attribute("GSMSERVER").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("GSMSERVER")),
                    ParameterDirection.Input);
                  command.Parameters.Add(":gsmport", OracleDbType.Int32,
                    element.Attribute("GSMPORT").Value == string.Empty ? 
                    DBNull.Value : 
                    (object)XmlHelper.GetInt(element.Attribute("GSMPORT")),
                    ParameterDirection.Input);
                  // REPL_ENABLE is required and passed through GetInt like the other flags.
                  command.Parameters.Add(":repl_enable", OracleDbType.Int32,
                    XmlHelper.GetInt(element.Attribute("REPL_ENABLE")),
                    ParameterDirection.Input);
                  // The raw attribute value is read first, so an absent attribute throws here
                  // before the empty check below.
                  var serveroracle = element.Attribute("SERVERORACLE").Value;
                  // A null or empty value is replaced by the fixed default string. This keeps the
                  // column from receiving an empty string, which Oracle would store as NULL.
                  if (string.IsNullOrEmpty(serveroracle))
                    serveroracle = "0;;;;";
                  command.Parameters.Add(":serveroracle", OracleDbType.Varchar2,
                    serveroracle, ParameterDirection.Input);
                  // The statement runs synchronously on the background task, and the affected-row
                  // count is discarded.
                  command.ExecuteNonQuery();
                }

                // Leaving the loop after the first "param" element means any later "param"
                // elements are never read. The using block then disposes the reader.
                break;
              }
              catch (Exception ex)
              {
                // The entity reader must implement IXmlLineInfo for this cast to succeed. The
                // reported position is wherever the reader stands after the subtree was loaded.
                var lineInfo = (IXmlLineInfo)reader;
                // Every failure inside the try becomes an ImportException carrying the original
                // exception, the entity type name and the element being imported, so callers can
                // report which record failed and where.
                throw new ImportException(ex, ExportEntityType.GlobalParams.ToString(),
                  element)
                {
                  LineNumber = lineInfo.LineNumber, LinePosition = lineInfo.LinePosition
                };
              }
            }
          }
        }
      }, token);
    }
  }
}
