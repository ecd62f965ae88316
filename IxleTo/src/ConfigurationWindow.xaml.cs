using Lorsalia.Utilities.Generic;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace IxleTo
{
    /// <summary>
    /// Picks a saved connection or a new address and edits its saved fields. OK leaves the entry
    /// in the settings' Current and closes with true; Cancel closes with false.
    /// </summary>
    public partial class ConfigurationWindow : Window
    {
        readonly SavedSettings m_Settings;
        /// <summary>
        /// This is true while ShowEntry fills the password boxes. Setting a box raises
        /// PasswordChanged, and without this guard the other box, which still holds the previous
        /// entry's password, would be written into the new entry.
        /// </summary>
        bool m_ShowingEntry;

        public ConfigurationWindow(SavedSettings settings)
        {
            InitializeComponent();
            m_Settings = settings;

            ProgramStarts.ItemsSource = Values<UiProgramStartType>();
            ScreenModes.ItemsSource = Values<MsRdpScreenModeId>();
            Monitors.ItemsSource = Values<MonitorForRemoteSession>();
            ConnectionBars.ItemsSource = Values<MsRdpDisplayConnectionBar>();
            AudioModes.ItemsSource = Values<MsRdpAudioMode>();
            AudioCaptureModes.ItemsSource = Values<MsRdpAudioCaptureMode>();
            Printers.ItemsSource = Values<RdpRedirectPrinters>();
            AuthenticationLevels.ItemsSource = Values<MsRdpAuthenticationLevel>();
            GatewayModes.ItemsSource = Values<UiGatewayMode>();

            Address.ItemsSource = settings.Settings;
            Address.SelectedItem = settings.Current;
            ShowEntry(settings.Current);
        }

        /// <summary>
        /// An enum's values, each once (some values have two names).
        /// </summary>
        static object[] Values<T>()
        {
            // Enum.GetValues lists an aliased value once per name. Boxed enum values compare by
            // value, so Distinct keeps one of them.
            return Enum.GetValues(typeof(T)).Cast<object>().Distinct().ToArray();
        }

        BlazeSettings Entry
        {
            get { return (BlazeSettings)Fields.DataContext; }
        }

        void ShowEntry(BlazeSettings entry)
        {
            m_ShowingEntry = true;
            // DataContext is set before the boxes so that Entry already names the new entry when
            // they change.
            Fields.DataContext = entry;
            Password.Password = entry.BlazePassword ?? "";
            GatewayPassword.Password = entry.GatewayPassword ?? "";
            m_ShowingEntry = false;
        }

        void AddressSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var entry = Address.SelectedItem as BlazeSettings;
            if (entry != null)
            {
                ShowEntry(entry);
            }
        }

        void PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (!m_ShowingEntry)
            {
                // One handler serves both boxes, so both passwords are copied on any change.
                Entry.BlazePassword = Password.Password;
                Entry.GatewayPassword = GatewayPassword.Password;
            }
        }

        /// <summary>
        /// A typed address that is not the shown entry's becomes a new entry with the shown
        /// fields.
        /// </summary>
        void OkClick(object sender, RoutedEventArgs e)
        {
            var address = Address.Text.Trim();
            if (address.Length == 0)
            {
                MessageBox.Show(this, "Enter the computer to connect to.", Title);
                return;
            }

            var entry = Entry;
            // The comparison ignores case, so retyping only the case of the address keeps editing
            // the shown entry.
            if (!address.EqualsInvariantIgnoreCase(entry.FullAddress))
            {
                // The clone carries the edited fields, and the shown entry keeps its own address.
                entry = entry.Clone();
                entry.FullAddress = address;
            }
            entry.RemoteApplicationMode = entry.UiProgramStart == UiProgramStartType.Seamless;
            if (entry.UiProgramStart == UiProgramStartType.None)
            {
                // With no program to start, any shell and folder left from an earlier choice are
                // cleared.
                entry.AlternateShell = entry.AlternateShellDir = null;
            }

            m_Settings.Current = entry;
            // Setting DialogResult closes the window.
            DialogResult = true;
        }
    }
}
