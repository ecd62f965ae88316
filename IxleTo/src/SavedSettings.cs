/*
 * Keeps a most-recently-used list of connection settings, keyed case-insensitively by FullAddress
 * and capped at 20 entries, and persists it as XML under the local application data folder. Save
 * and Load convert each entry through reflection over the property names in s_FieldsToSave. The
 * two password fields are encrypted with a key tied to the user name and machine name. Load
 * replaces the list and restores Current from the saved "current" attribute, which also moves that
 * entry to the front.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using Lorsalia.Utilities.Generic;

namespace IxleTo
{
    public class SavedSettings
    {
        /// <summary>
        /// Sets both which fields are saved and the order they are written in. Username must come
        /// before BlazePassword and GatewayUser before GatewayPassword, because loading decrypts
        /// each password with the user value already set from earlier elements.
        /// </summary>
        static string[] s_FieldsToSave = new string[]
        { "FullAddress",
          "Username",
          "BlazePassword",
          "ScreenMode",
          "UseMultiMon",
          "DesktopWidth",
          "DesktopHeight",
          "AutoResizeEnabled",
          "RedirectPrinters",
          "RedirectClipboard",
          "RedirectDevices",
          "RedirectPorts",
          "RedirectSmartCards",
          "DrivesToRedirect",
          "AddinsFromServer",
          "DisplayConnectionBar",
          "AudioMode",
          "AudioCaptureMode",
          "UiProgramStart",
          "RemoteApplicationMode",
          "DesktopApplication",
          "AlternateShell",
          "AlternateShellDir",
          "GatewayMode",
          "ESGFullAddress",
          "GatewayUser",
          "GatewayPassword",
          "AuthenticationLevel",
          "DirectoriesToRedirect",
          "EnableCredSspSupport",
        };

        static string[] s_PasswordFields = new string[] { "GatewayPassword", "BlazePassword" };

        public List<BlazeSettings> Settings { get; set; } = new List<BlazeSettings>();
        BlazeSettings m_Current;
        /// <summary>
        /// Setting a non-null value makes it the first entry: any entry with the same address is
        /// removed, the value is inserted at index 0, and the list is cut to m_MaxSize. With 20
        /// entries and a new address, the last entry is dropped; with an existing address the count
        /// stays the same. Setting null clears Current and leaves the list alone.
        /// </summary>
        public BlazeSettings Current 
        {
            get
            {
                return m_Current;
            }
            set
            {
                if (m_Current != value)
                {
                    if (value != null) 
                    {                        
                        // Null addresses compare as empty, so entries without an address replace
                        // each other.
                        Settings.RemoveAll(s => (s.FullAddress ?? "").EqualsInvariantIgnoreCase(value.FullAddress ?? ""));
                        Settings.Insert(0, value);
                        Settings = Settings.Take(m_MaxSize).ToList();
                    }
                    m_Current = value;
                }
            }
        }

        internal BlazeSettings FindSetting(string name)
        {
            return Settings.FirstOrDefault(s => s.FullAddress.EqualsInvariantIgnoreCase(name));
        }

        int m_MaxSize = 20;

        string m_SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxleTo\\Settings.xml");

        internal SavedSettings()
        {
        }

        internal void Save()
        {
            var document = ToXml();
            DirectoryUtils.EnsureDirectory(Path.GetDirectoryName(m_SettingsFile));
            document.SaveUtf8(m_SettingsFile);
        }

        private XDocument ToXml()
        {
            return new XDocument(
                new XElement("IxleToSetting",
                    new XAttribute("current", Current?.FullAddress ?? ""),
                    Settings.Select(ToXml)));
        }

        private XElement ToXml(BlazeSettings settings)
        {
            return new XElement("Settings",
                s_FieldsToSave.Select(
                    f => PropertyToXml(f, settings)));
        }

        /// <summary>
        /// Reads the property by name through reflection and wraps its value in an element of the
        /// same name. A null value gives an empty element, and non-string values are written in
        /// XElement's text form.
        /// </summary>
        private XElement PropertyToXml(string propname, BlazeSettings settings)
        {
            object value = typeof(BlazeSettings).GetProperty(propname,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty).GetValue(settings, null);
            // Empty or null passwords are written as they are, without encryption.
            if (s_PasswordFields.Contains(propname) && !string.IsNullOrEmpty((string)value))
            {
                if (propname == "BlazePassword")
                {
                    value = EncryptPassword(propname, settings.Username, (string)value);
                }
                else if (propname == "GatewayPassword")
                {
                    value = EncryptPassword(propname, settings.GatewayUser, (string)value);
                }
                else
                    value = null;
            }
            return new XElement(propname, value);
        }

        private string EncryptPassword(string field, string user, string password)
        {
            string machineName = Environment.MachineName;
            // The key text is user + machine name + "IxleTo" + field name, so a stored password
            // decrypts only with the same user value, on the same machine, in the same field.
            return new SimpleEncryptor(user + machineName + "IxleTo" + field,
                new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }).EncryptString(password);
        }

        private string DecryptPassword(string field, string user, string password)
        {
            string machineName = Environment.MachineName;
            var decryptor = new SimpleEncryptor(user + machineName + "IxleTo" + field,
                new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            try
            {
                return decryptor.DecryptString(password);
            }
            catch
            {
                // A password that cannot be decrypted, for instance one saved on another machine,
                // loads as null and does not stop the whole load.
                return null;
            }
        }

        internal void Load()
        {
            // With no file the list stays as it was, which is empty on a new instance.
            if (File.Exists(m_SettingsFile))
            {
                Load(XDocument.Load(m_SettingsFile));
            }
        }

        private void Load(XDocument document)
        {
            XElement root = document.Root;
            string current = root.AttributeValue("current", "");
            Settings = root.Elements("Settings").Select(
                s => LoadSettings(s)).ToList();
            // If no entry matches, Current receives null; a matching entry is moved to the front
            // by the Current setter.
            Current = FindSetting(current);
        }

        private BlazeSettings LoadSettings(XElement elt)
        {
            var result = new BlazeSettings();
            foreach (var e in elt.Elements())
            {
                SetProperty(result, e.Name.LocalName, e.Value);
            }
            return result;
        }

        private void SetProperty(BlazeSettings settings, string propname, string value)
        {
            // Elements whose names are not in s_FieldsToSave are ignored.
            if (s_FieldsToSave.Contains(propname))
            {
                var prop = typeof(BlazeSettings).GetProperty(propname,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty);
                if (prop.PropertyType == typeof(string))
                {
                    if (s_PasswordFields.Contains(propname) && !string.IsNullOrEmpty(value))
                    {
                        if (propname == "BlazePassword")
                        {
                            value = DecryptPassword(propname, settings.Username, value);
                        }
                        else if (propname == "GatewayPassword")
                        {
                            value = DecryptPassword(propname, settings.GatewayUser, value);
                        }
                        else
                            value = null;
                    }
                    prop.SetValue(settings, value);
                }
                else if (prop.PropertyType == typeof(int))
                {
                    // int.Parse throws on empty or non-numeric text, which stops Load.
                    prop.SetValue(settings, int.Parse(value));
                }
                else if (prop.PropertyType == typeof(bool))
                {
                    prop.SetValue(settings, value.ParseXmlBool());
                }
                else if (prop.PropertyType.IsEnum)
                {
                    // Enum.Parse accepts the member name that Save wrote.
                    prop.SetValue(settings, Enum.Parse(prop.PropertyType, value));
                }
                else
                {
                    DebuggingNoTranslate.AlwaysAssert(false,
                        $"Unexpected data type for {propname}: {prop.PropertyType}");
                }
            }
        }
    }
}
