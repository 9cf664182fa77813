/*
 * A settings page that loads the persisted preferences, the licence status and the pinned SSH host
 * keys whenever it is activated, and writes them back on save. Settings live in the repository as
 * strings, and booleans are stored as "true" or "false". Saving also acts on each change: it
 * applies the theme, starts or stops monitoring, and switches licence enforcement, with an audit
 * entry for each enforcement change. A licence file is validated before it is stored, and a host
 * key the user forgets is deleted and audited.
 */
using System.Collections.ObjectModel;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using Zenlavia.App.Infrastructure;
using Zenlavia.Core;
using Zenlavia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;

namespace Zenlavia.App.ViewModels
{
    public sealed record HostKeyRow(string Host, long Port, string Fingerprint);

    [Page("Settings", "\uE713", 120)]
    public sealed partial class SettingsViewModel : PageViewModel
    {
        /// <summary><c>App.</c> here means the composition root, not the WPF App class.</summary>
        private static AppServices App => S;
        public ObservableCollection<HostKeyRow> HostKeys { get; } = new();
        [ObservableProperty] private string _technicianName = "";
        public string[] Themes { get; } = { "system", "light", "dark" };
        [ObservableProperty] private string _theme = "system";
        [ObservableProperty] private bool _closeToTray;
        [ObservableProperty] private bool _monitoringEnabled = true;
        [ObservableProperty] private bool _enforceLicence;
        [ObservableProperty] private string _licenceStatus = "";
        [ObservableProperty] private HostKeyRow? _selectedHostKey;

        public string DataFolder => App.Ws.Paths.Root;
        public string Version => typeof(SettingsViewModel).Assembly.GetName().Version?.ToString() ?? "";
        public bool IsTestKey => LicenseKeys.IsTestKey;

        public override Task OnActivatedAsync()
        {
            var repo = App.Ws.Repo;
            TechnicianName = App.Technician.Name;
            // The stored theme is normalised on both load and save, so the value matches one of
            // the Themes entries.
            Theme = ThemeService.Normalise(repo.GetSetting("ui.theme"));
            // Close-to-tray and enforcement are on only for an exact "true". Monitoring is the
            // reverse: it is on unless the value is exactly "false".
            CloseToTray = repo.GetSetting("close.to.tray") == "true";
            MonitoringEnabled = repo.GetSetting("monitoring.enabled") != "false"; // default on
            EnforceLicence = repo.GetSetting("license.enforce") == "true";
            LicenceStatus = App.LicenseStatus().Message;
            // Activation can happen many times, so the list is cleared before it is queried again;
            // otherwise rows would be duplicated.
            HostKeys.Clear();
            using var db = App.Ws.Db.Open();
            foreach (var hk in db.Query<HostKeyRow>(
                "SELECT host AS Host, port AS Port, fingerprint AS Fingerprint FROM host_keys ORDER BY host"))
                HostKeys.Add(hk);
            return Task.CompletedTask;
        }

        /// <summary>Save technician + UI preferences.</summary>
        [RelayCommand]
        private Task SaveAsync() => RunAsync(async () =>
        {
            var repo = App.Ws.Repo;
            var name = TechnicianName.Trim();
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Enter the technician name.");
            if (name != App.Technician.Name)
            {
                // The name only changed if this branch runs. An existing technician with that name
                // is reused by id; otherwise a new one is inserted and its returned id is used.
                var tech = repo.Where<Technician>("WHERE name=@name", new { name }).FirstOrDefault();
                App.Technician.Id = tech?.Id ?? repo.Insert(new Technician { Name = name });
                App.Technician.Name = name;
                repo.SetSetting("technician.name", name);
            }
            repo.SetSetting("ui.theme", ThemeService.Normalise(Theme));
            // The theme is applied through the application dispatcher. Invoke waits until it is
            // done, and it receives the raw Theme while the normalised value is stored.
            System.Windows.Application.Current.Dispatcher.Invoke(() => ThemeService.Apply(Theme));
            repo.SetSetting("close.to.tray", CloseToTray ? "true" : "false");
            repo.SetSetting("monitoring.enabled", MonitoringEnabled ? "true" : "false");
            // Only a change of state does anything: start when enabled but stopped, and await a
            // stop when disabled but running.
            if (MonitoringEnabled && !App.Monitoring.IsRunning) App.Monitoring.Start();
            if (!MonitoringEnabled && App.Monitoring.IsRunning) await App.Monitoring.StopAsync();
            // The stored flag is compared with the checkbox, so the setting, the live Enforce flag
            // and the audit entry change only on a real toggle.
            if ((repo.GetSetting("license.enforce") == "true") != EnforceLicence)
            {
                repo.SetSetting("license.enforce", EnforceLicence ? "true" : "false");
                App.License.Enforce = EnforceLicence;
                App.Ws.Audit.Append(new AuditEntry { Technician = App.Technician.Name, Action = "license.enforce", Result = EnforceLicence ? "On" : "Off" });
            }
            LicenceStatus = App.LicenseStatus().Message;
            Status = "Settings saved.";
        });

        [RelayCommand]
        private void ImportLicence()
        {
            var p = Dialogs.OpenFiles("ZENLAVIA licence (*.lic;*.json)|*.lic;*.json|All files|*.*");
            // An empty array means the dialog was cancelled. Only the first selected file is read.
            if (p.Length == 0) return;
            var text = File.ReadAllText(p[0]);
            var status = App.License.Evaluate(text, null); // no trial start: an invalid file must not pass as the trial
            // A rejected file leaves the stored licence text unchanged and shows the reason as an
            // error.
            if (!status.Valid)
            {
                Status = "Licence not accepted: " + status.Message;
                StatusIsError = true;
                return;
            }
            App.Ws.Repo.SetSetting("license.text", text);
            App.Ws.Audit.Append(new AuditEntry { Technician = App.Technician.Name, Action = "license.import", Result = status.Message });
            LicenceStatus = App.LicenseStatus().Message;
            Status = "Licence installed.";
        }

        /// <summary>Forget a pinned host key so the next connection re-prompts (legitimate server rebuild).</summary>
        [RelayCommand]
        private void RemoveHostKey()
        {
            if (SelectedHostKey is not { } hk) return;
            if (!Dialogs.YesNo($"Forget the pinned SSH host key of {hk.Host}:{hk.Port}?\n\nOnly do this if you know the server was rebuilt. The next connection will ask you to verify its new key."))
                return;
            // The row is deleted by host and port. The audit entry keeps the forgotten fingerprint
            // in Parameters.
            App.Ws.Repo.Execute("DELETE FROM host_keys WHERE host=@Host AND port=@Port", hk);
            App.Ws.Audit.Append(new AuditEntry { Technician = App.Technician.Name, Hosts = $"{hk.Host}:{hk.Port}", Action = "ssh.forget-key", Parameters = hk.Fingerprint, Result = "OK" });
            // Records compare by value, so this removes the matching row from the list without a
            // reload.
            HostKeys.Remove(hk);
        }

        /// <summary>
        /// Both commands pass a folder path to the shell to open.
        /// </summary>
        [RelayCommand] private void OpenDataFolder() => Dialogs.OpenWithShell(App.Ws.Paths.Root);
        [RelayCommand] private void OpenLogs()       => Dialogs.OpenWithShell(App.Ws.Paths.Logs);
    }
}
