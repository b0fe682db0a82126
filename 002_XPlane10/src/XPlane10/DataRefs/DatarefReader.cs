/*
 * Reads text lists of X-Plane datarefs and commands, resolves them through the plugin API and
 * hands each one to a ServiceWorker. It also parses aircraft .acf files into an XAircraftEntry.
 * LoadDatarefs reads a tab-separated list, skips some namespaces, arrays with more than one index
 * and arrays with over 250 children, and can park names X-Plane does not know yet in
 * DeferredDataRefs. LoadDeferredDataRefs is then called again later until it returns true.
 * LoadDatarefs2 and LoadCommandRefs take simpler one-entry-per-line lists.
 */
using NetworkingDataContracts.GamePlugin;
using NLog;
using IXROREN.neXt.Data.CSV;
using System;
using System.Collections.Generic;
using System.EnumerableExtensions;
using System.IO;
using System.Linq;
using System.SystemExtensions;
using XPlane10;

namespace XPlane10.Datarefs
{
    public class DatarefReader
    {
        // 0 REFName	1 REFType	2 REFWrit	3 REFUnit	4 REFTip

        private static int COL_REFNAME = 0;
        private static int COL_REFTYPE = 1;
        private static int COL_REFWRITE = 2;
        private static int COL_REFUNIT = 3;
        private static int COL_REFDESC = 4;


        private static NLog.Logger logger = new NLog.Logger("DatarefReader");
        /// <summary>
        /// Case-insensitive, so names that differ only in case count as one entry. LoadDatarefs
        /// fills it when allowDefer is set, with each name's row as read, and LoadDeferredDataRefs
        /// drains it.
        /// </summary>
        internal static Dictionary<string, XDataRef> DeferredDataRefs = new Dictionary<string, XDataRef>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Each non-empty line is a bare dataref name. Unknown names are dropped without deferring,
        /// and no prefix or child-count filter applies. Writability is asked of X-Plane rather than
        /// read from the file.
        /// </summary>
        public static void LoadDatarefs2(string filename, ServiceWorker svc)
        {
            if (!File.Exists(filename)) return;
            var data = File.ReadAllLines(filename);
            foreach (var l in data)
            {
                if (string.IsNullOrEmpty(l)) continue;
                long refId = NativeMethods.XPLMFindDataRef(l);
                if (refId == 0) continue;
                XDataRef dref = new XDataRef
                {
                    Name = l,
                    RefId = refId,
                    AllDataTypes = NativeMethods.XPLMGetDataRefTypes(refId),
                    ReadOnly = (NativeMethods.XPLMCanWriteDataRef(refId) == 0),
                };
                dref.Update(-1, false);
                svc.AddDataRef(dref, false);
            }
        }

        /// <summary>
        /// Returns true once every deferred name has been found. Names still unknown stay in the
        /// dictionary for the next call. A found entry is removed even when it has more than 250
        /// children and is not added, so it is not retried.
        /// </summary>
        public static bool LoadDeferredDataRefs(ServiceWorker svc)
        {
            // Iterates over a copy because entries are removed inside the loop, and changing a
            // Dictionary while enumerating it would throw.
            foreach (var l in DeferredDataRefs.Keys.ToList())
            {
                if (string.IsNullOrEmpty(l)) continue;
                long refId = NativeMethods.XPLMFindDataRef(l);
                if (refId == 0)
                {
                    logger.Warn("Dataref '" + l + "' (deferred) was not found by x-plane! Trying later!");
                    continue;
                }
                // The stored entry already carries the name, ReadOnly flag, unit and description
                // from the file, so only the handle and types are filled in here.
                XDataRef dref = DeferredDataRefs[l];
                dref.RefId = refId;
                dref.AllDataTypes = NativeMethods.XPLMGetDataRefTypes(refId);
                dref.Update(-1, false);
                // The same limit as in LoadDatarefs.
                if (dref.NumberOfChilds <= 250) svc.AddDataRef(dref, false);
                DeferredDataRefs.Remove(l);
            }

            return DeferredDataRefs.Count == 0;
        }

        /// <summary>
        /// Each line is split at its first space once tabs become spaces. For example,
        /// "sim/a/b&lt;TAB&gt;Toggle b" gives command "sim/a/b" and label "Toggle b". An exception
        /// stops processing the rest of the file and is logged.
        /// </summary>
        public static void LoadCommandRefs(string filename, ServiceWorker svc, bool isPersistent = false)
        {
            try
            {
                if (!File.Exists(filename)) return;
                var data = File.ReadAllLines(filename);
                data.ForEach(l =>
                {
                if (!string.IsNullOrEmpty(l))
                    {
                        var cmdline = l.Replace('\t',' ');
                    int i = cmdline.IndexOf(' ');
                        // A line with no space, or one starting with a tab or space (index 0), is
                        // skipped.
                        if (i > 0)
                        {
                            string cmd = cmdline.Substring(0, i).Trim();
                            string friendly = cmdline.Substring(i).Trim();

                            // Command Registrieren
                            svc.AddCommandRef(cmd, friendly, isPersistent, true);
                        }

                    }
                });
            }
            catch (Exception ex)
            {
                logger.Error("LoadCommandRefs " + filename + " : " + ex.Message);
            }
        }
        /// <summary>
        /// Returns false only when allowDefer is set and at least one name was parked for later,
        /// which tells the caller to run LoadDeferredDataRefs. It returns true when the file is
        /// missing, when an error is caught (rows added before the error stay added), or when
        /// nothing was deferred, including when names were ignored because allowDefer is off.
        /// </summary>
        public static bool LoadDatarefs(string filename, ServiceWorker svc, bool logging = false, bool allowDefer = false)
        {
            try
            {
                Dictionary<string, int> refTypes = new Dictionary<string, int>();
                Dictionary<string, int> refUnits = new Dictionary<string, int>();
                int skipped = 0;
                if (!File.Exists(filename))
                {
                    logger.Warn("Dataref-file '" + filename + "' not found.");
                    return true;
                }
                bool allDone = true;
                using (var tx = new StreamReader(filename))
                {
                    logger.Info("Loading " + filename);
                    // The first two lines are read and discarded here, so the CSV reader starts
                    // parsing at the third line.
                    string ver = tx.ReadLine();
                    string line = tx.ReadLine(); // Ignore Version
                    using (CsvFileReader dr = new CsvFileReader(tx, EmptyLineBehavior.NoColumns)
                    {
                        Delimiter = '\t'
                    })
                    {
                        var row = new List<string>();
                        while (dr.ReadRow(row, true))
                        {
                            while (row.Count < 5) row.Add("");
                            // Short rows are padded to five columns just above, so these indexes
                            // cannot go out of range. A row with only a name and type gets empty
                            // write, unit and description fields.
                            string refType = row[COL_REFTYPE];
                            string refUnit = row[COL_REFUNIT];
                            string refName = row[COL_REFNAME];
                            // Lower-cased, so "N" and "n" both mark a dataref read-only. Any other
                            // value, empty included, means writable.
                            string refWrite = row[COL_REFWRITE].ToLowerInvariant();
                            string refUsage = row[COL_REFDESC].Trim();

                            if (string.IsNullOrEmpty(refName)) continue;

                            if (logging) logger.Info($"DRLINE {dr.LineNumber}: Type {refType} Unit {refUnit} Write {refWrite} DataRef {refName} Usage {refUsage}");
                            // A type with two or more indexes such as "float[4][8]" is skipped.
                            // One index, as in "float[8]", passes.
                            if (refType.CountOf('[') > 1)
                            {
                                skipped++;
                                if (logging) logger.Warn(refName + ": Unsupported (more than one array index)");
                                continue;
                            }
                            if (!refTypes.ContainsKey(refType)) refTypes[refType] = 1;
                            else refTypes[refType] += 1;

                            if (!refUnits.ContainsKey(refUnit)) refUnits[refUnit] = 1;
                            else refUnits[refUnit] += 1;

                            string refRename = ("xplane/" + refName).ToLowerInvariant();
                            string[] refNames = refName.Split('/');
                            long refId = NativeMethods.XPLMFindDataRef(refName);

                            // This filter runs before the not-found check, so names under these
                            // six prefixes are neither deferred nor counted as skipped.
                            if (
                               (refName.StartsWith("sim/airfoils/") ||
                                refName.StartsWith("sim/graphics/") ||
                                refName.StartsWith("sim/weapons/") ||
                                refName.StartsWith("sim/joystick/") ||
                                refName.StartsWith("sim/multiplayer/")) ||
                                refName.StartsWith("sim/world/")
                               )
                            {
                                continue;
                            }
                            if (refId == 0)
                            {
                                if (allowDefer)
                                {
                                    logger.Warn("Dataref '" + refName + "' was not found by x-plane! Trying later!");
                                    // The indexer overwrites, so if a name appears twice, or
                                    // differs only in case, the later row wins.
                                    DeferredDataRefs[refName] = new XDataRef(allowDefer) { Name = refName, ReadOnly = (refWrite == "n"), DefaultUnit = refUnit, Description = refUsage };
                                    allDone = false;
                                }
                                else logger.Warn("Dataref '" + refName + "' was not found by x-plane! Ignored!");
                                continue;
                            }

                            XDataRef dref = new XDataRef(allowDefer)
                            {
                                Name = refName,
                                RefId = refId,
                                AllDataTypes = NativeMethods.XPLMGetDataRefTypes(refId),
                                ReadOnly = (refWrite == "n"),
                                DefaultUnit = refUnit
                            };
                            // A description that is empty after trimming is not assigned.
                            if (!string.IsNullOrEmpty(refUsage)) dref.Description = refUsage;
                            dref.UpdateDataType();
                            // NumberOfChilds is read after UpdateDataType, and arrays above 250
                            // children are left out entirely.
                            if (dref.NumberOfChilds > 250)
                            {
                                if (logging) logger.Info($"IGNORE {refName} {refUnit} {dref.AllDataTypes} Childs: { dref.NumberOfChilds}");
                                continue;

                            }
                            else
                            {
                                if (logging) logger.Info($"AddDataRef {refName} {refUnit} {dref.AllDataTypes} Childs: { dref.NumberOfChilds}");
                            }
                            svc.AddDataRef(dref, false);
                        }
                    }
                }
                return allDone;
            }
            catch(Exception ex)
            {
                logger.Error("LoaddataRefs " + filename + " : " + ex.Message);
                return true;
            }
        }
        /// <summary>
        /// Maps the type names float, int, double to the dataref types FLT32, S32, FLT64.
        /// </summary>
        private static string GetValueType(string defType)
        {
            // Any other name, null included, falls through to FLT64.
            switch (defType)
            {
                case "float":
                    return "FLT32";
                case "double":
                    return "FLT64";
                case "int":
                    return "S32";

                default:
                    return "FLT64";

            }
        }

        /// <summary>
        /// Returns null unless the file has at least three lines with "I" on the first and "ACF" on
        /// the third (trimmed), or if reading throws. The name comes from _name, then _descrip,
        /// then the file name without extension. The role is the first flag found in the fixed
        /// order airliner, general aviation, seaplane, military, helicopter, so a file with both
        /// _is_airliner 1 and _is_military 1 gets "Airliner".
        /// </summary>
        internal static XAircraftEntry ReadAircraftAcf(string filename)
        {
            // This local logger hides the class's static one, so these messages log under a
            // separate name.
            NLog.Logger logger = new NLog.Logger("AcfReader");
            try
            {
                var lines = File.ReadAllLines(filename).ToList();
                if (lines.Count < 3) return null; // not valid acf
                if (lines[0].Trim() != "I" || lines[2].Trim() != "ACF") return null; // not valid acf

                XAircraftEntry ret = new XAircraftEntry()
                {
                    Simulation = XSimulationType.XPLANE,
                };
                // Each prefix ends in a space, so "P acf/_name Foo" yields "Foo" while a longer
                // key like "P acf/_name2" does not match.
                ret.Manufacturer = FindAcfProperty(lines, "P acf/_manufacturer ");
                ret.CreatedBy = FindAcfProperty(lines, "P acf/_author ");
                ret.Name = FindAcfProperty(lines, "P acf/_name ");
                ret.Filename = Path.GetFileNameWithoutExtension(filename);
                ret.AircraftType = FindAcfProperty(lines, "P acf/_ICAO ");
                if (string.IsNullOrEmpty(ret.Name)) ret.Name = FindAcfProperty(lines, "P acf/_descrip ");
                if (string.IsNullOrEmpty(ret.Name)) ret.Name = ret.Filename;

                if (HasAcfProperty(lines, "P acf/_is_airliner 1")) ret.AircraftTypeRole = "Airliner";
                else if (HasAcfProperty(lines, "P acf/_is_general_aviation 1")) ret.AircraftTypeRole = "General Aviation";
                else if (HasAcfProperty(lines, "P acf/_is_seaplane 1")) ret.AircraftTypeRole = "Seaplane";
                else if (HasAcfProperty(lines, "P acf/_is_military 1")) ret.AircraftTypeRole = "Military";
                else if (HasAcfProperty(lines, "P acf/_is_helicopter 1")) ret.AircraftTypeRole = "Helicopter";
                else ret.AircraftTypeRole = "Other";

                logger.Info(ret.ToString());
                return ret;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the rest of the first line that starts with the prefix, untrimmed, or an empty
        /// string when no line matches.
        /// </summary>
        private static string FindAcfProperty(List<string> data, string v)
        {
            string acf = data.FirstOrDefault(x => x.StartsWith(v));
            if (acf != null)
            {
                return acf.Substring(v.Length);
            }
            else return string.Empty;
        }
        /// <summary>
        /// Needs an exact whole-line match, so trailing spaces or a value like "1.0" do not count.
        /// </summary>
        private static bool HasAcfProperty(List<string> data, string v)
        {
            string acf = data.FirstOrDefault(x => x == v);
            return (acf != null);
        }
    }
}
