/*
 * Scans a folder's DLL files for concrete classes implementing ISpecificParamsSdnConverter,
 * creates each one, and yields those whose DriverId matches the requested driver. The sequence is
 * lazy, so files are loaded only as it is enumerated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace VersionConverter.Common
{
    /// <summary>Converts a driver's specific params to the new device ids; null when it does not apply.</summary>
    public interface ISpecificParamsSdnConverter
    {
        int DriverId { get; }

        XElement Convert(XElement specificParams, Dictionary<int, int> oldToNewSdns, Dictionary<int, int> tempIdToSdn);
    }

    /// <summary>Finds the specific-params converters that the assemblies of a folder hold for a driver.</summary>
    public static class ConvertersLoader
    {
        public static IEnumerable<ISpecificParamsSdnConverter> GetSpecificParamsSdnConverterList(string directory, int driverId)
        {
            // A missing folder gives an empty sequence instead of an exception.
            foreach (var file in Directory.Exists(directory) ? Directory.GetFiles(directory, "*.dll") : new string[0])
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (Exception e) when (e is BadImageFormatException || e is ReflectionTypeLoadException || e is FileLoadException)
                {
                    // Files that are not loadable assemblies, or whose types fail to load, are
                    // skipped; any other exception propagates.
                    continue;
                }

                foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(ISpecificParamsSdnConverter).IsAssignableFrom(t)))
                {
                    // Needs a parameterless constructor, and every matching type is created, even
                    // one whose DriverId then differs.
                    var converter = (ISpecificParamsSdnConverter)Activator.CreateInstance(type);
                    if (converter.DriverId == driverId)
                        yield return converter;
                }
            }
        }
    }
}
