/*
 * Keeps a GUID string for an object type in a small text file and reads it back. The file name
 * comes from the object type and an optional sanitized disambiguation id, and the file sits either
 * in the given app directory or beside the calling assembly, depending on storage. Reads check the
 * content as a GUID; a storage value with no location makes reads return defaultUid and saves do
 * nothing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Lorsalia.Utilities.Generic
{
    public class PersistentUid
    {
        /// <summary>
        /// Builds '&lt;objectType&gt;-id[-&lt;id&gt;].text' after replacing every character other
        /// than a-z in either case, digits and '-' with '_', so 'server' with 'host 1.a' gives
        /// 'server-id-host_1_a.text'. Returns null for a storage value other than AppData or
        /// BinDir.
        /// </summary>
        private static string PersistentIdFile(
            string appDir,
            string objectType,
            StandaloneServerUidStorage storage,
            string disambiguationId = null)
        {
            string result = null;

            if (disambiguationId != null)
            {
                // Remove any unallowed characters from the filename
                disambiguationId = Regex.Replace(disambiguationId, @"[^a-z0-9-]", "_", RegexOptions.IgnoreCase);
            }

            var filename = objectType + "-id" + (string.IsNullOrEmpty(disambiguationId) ? "" : "-" + disambiguationId) + ".text";

            if (storage == StandaloneServerUidStorage.AppData)
            {
                result = Path.Combine(appDir, filename);
            }
            else if (storage == StandaloneServerUidStorage.BinDir)
            {
                result = Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), filename);
            }

            return result;
        }

        // It's hard to say whether using Guid.TryParse() complies to what was used in
        // here, so just supplying the old code as is.
        public static bool IsUniqueId(string uid)
        {
            // Null and any string the Guid constructor rejects give false.
            try
            {
                new Guid(uid);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the trimmed stored GUID, or null when the file is missing or its content is not
        /// a GUID; defaultUid is used only when storage maps to no file path.
        /// </summary>
        public static string GetPersistentUid(
            string appdir,
            string objectType,
            StandaloneServerUidStorage storage,
            string disambiguationId = null,
            string defaultUid = null)
        {
            var idFile = PersistentIdFile(appdir, objectType, storage, disambiguationId);
            if (idFile != null)
            {
                if (File.Exists(idFile))
                {
                    var uid = File.ReadAllText(idFile).Trim();
                    if (!IsUniqueId(uid))
                    {
                        DebuggingNoTranslate.OutputDebugString(string.Format("guid saved in {0} was incorrect", idFile));
                        return null;
                    }
                    return uid;
                }
                return null;
            }
            else
            {
                return defaultUid;
            }
        }

        /// <summary>
        /// Creates the directory if needed and overwrites the file with id unchanged; id is not
        /// checked here, so a non-GUID value is only rejected later by GetPersistentUid.
        /// </summary>
        public static void SavePersistentUid(string appdir, string id, string objectType, StandaloneServerUidStorage storage, string disambiguationId = null)
        {
            var idFile = PersistentIdFile(appdir, objectType, storage, disambiguationId);
            if (idFile != null)
            {
                DirectoryUtils.EnsureDirectory(Path.GetDirectoryName(idFile));
                File.WriteAllText(idFile, id);
            }
        }
    }
}
