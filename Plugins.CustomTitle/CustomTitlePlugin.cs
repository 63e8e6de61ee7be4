/*
 * Moves a rules file from the data directory to the title retriever's local rules path, then makes
 * sure a rules file exists there. Both steps run once, in the constructor, and file errors are
 * logged instead of thrown. After that, the PluginEnabled setting drives the jump-list retriever's
 * enabled flag, both now and on later settings changes. Dispose ends the settings subscription and
 * disposes the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver _customTitleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _globalAppSettingsSubscription;

        public CustomTitlePlugin(
            GlobalAppSettings appSettings,
            JumpListRecentFileRetriever jumpListRecentFileRetriever,
            CustomTitleRetreiver customTitleRetreiver)
        {
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _customTitleRetreiver = customTitleRetreiver;

            // One snapshot is read and used for both the migration and the first settings apply.
            var settings = appSettings.GetSnapshot();
            MigrateToDataDir(settings);
            // This runs after the migration, so a moved file counts as existing and is kept
            // instead of being replaced by the default.
            CreateEmptyRuleFileIfNotExists(_customTitleRetreiver.GetLocalRulesFilePath());
            _globalAppSettingsSubscription = appSettings.SafeSubscribe(UpdateSettings);
            // The snapshot already read is applied directly, and the subscription handles later
            // changes.
            UpdateSettings(settings);
        }

        private void UpdateSettings(IGlobalAppSettingsSnapshot appSettings)
        {
            // A missing or null setting becomes false, so the retriever stays disabled unless the
            // setting is explicitly true.
            var isEnabled = appSettings.Get<bool?>(Settings.PluginEnabled).GetValueOrDefault();
            _jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
        }
          
        private void MigrateToDataDir(IGlobalAppSettingsSnapshot settings)
        {
            var oldFilePath = Path.Combine(settings.DataDir(), Resource.EmptyYamlPath);
            var newFilePath = _customTitleRetreiver.GetLocalRulesFilePath();
            MigrateFile(oldFilePath, newFilePath);
        }

        private void MigrateFile(string oldFilePath, string newFilePath)
        {
            try
            {
                if (!File.Exists(oldFilePath))
                {
                    return;
                }
                
                // the default content is match, so we can just delete the file
                if (File.ReadAllText(oldFilePath) == Resource.EmptyYamlContent)
                {
                    File.Delete(oldFilePath);
                    return;
                }
    
                // An existing new file is only replaced when it still holds the empty default content
                if (File.Exists(newFilePath))
                {
                    // A new file that the user has edited wins, and the old file is left where it
                    // is.
                    if (File.ReadAllText(newFilePath) != Resource.EmptyYamlContent)
                    {
                        return;
                    }

                    // File.Move throws when the destination exists, so the default file is removed
                    // first.
                    File.Delete(newFilePath);
                }
                else
                {
                    // The parent folder is created so that the move cannot fail on a missing
                    // directory.
                    CreateDirectoryIfNotExists(newFilePath);
                }
                
                File.Move(oldFilePath, newFilePath);
            }
            catch (Exception ex)
            {
                // Any I/O failure is only logged, and construction goes on.
                ApplicationLog.WriteError(ex);
            }
        }

        private void CreateEmptyRuleFileIfNotExists(string yamlFilePath)
        {
            try
            {
                if (File.Exists(yamlFilePath))
                {
                    return;
                }

                CreateDirectoryIfNotExists(yamlFilePath);
                // It writes the same constant that the migration compares against, so an untouched
                // file is still recognized as empty later.
                File.WriteAllText(yamlFilePath, Resource.EmptyYamlContent);
                ApplicationLog.WriteInfo("Created file {yamlFilePath}", yamlFilePath);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private static void CreateDirectoryIfNotExists(string yamlFilePath)
        {
            var directory = Path.GetDirectoryName(yamlFilePath);
            // Path.GetDirectoryName returns null for a root path, and then no directory is
            // created.
            if (directory != null && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            _globalAppSettingsSubscription.Dispose();
            _customTitleRetreiver.Dispose();
        }
    }
}
