/*
 * Tests the settings guard. Encrypt must give the same output for the same input and a different
 * one for any changed character. CheckAndUpdateSettings must take settings back from the backup
 * when the stored hash no longer matches them, but keep changes that were saved with a fresh hash.
 */
using KidsGuard.Properties;
using Xunit;

namespace KidsGuard.Tests
{
    public class SettingsHelperTests
    {
        [Fact]
        public void RegisteredPasswordLetsOnlyItselfLogIn()
        {
            // The same input must give the same stored value, a one-letter case change must give a
            // different one, and the plain text must not be stored as it is.
            var stored = SettingsHelper.Encrypt("parent secret", true);

            Assert.Equal(stored, SettingsHelper.Encrypt("parent secret", true));
            Assert.NotEqual(stored, SettingsHelper.Encrypt("parent secreT", true));
            Assert.NotEqual("parent secret", stored);
        }

        [Fact]
        public void SettingsChangedWithoutNewHashAreTakenBackFromBackUp()
        {
            var settings = Settings.Default;
            settings.UsageLimits = 3;
            settings.LastSynchronizationTime = new System.DateTime(2026, 12, 1, 10, 20, 30);
            settings.Hash = SettingsHelper.GetSettingsHash(settings);
            settings.Save();
            SettingsHelper.CreateSettingsBackUp(settings);

            // Saved without updating Hash, so the check finds a mismatch. It must restore the
            // backed-up values, including the synchronization time, and rewrite the hash to match.
            settings.UsageLimits = 5;
            settings.Save();
            SettingsHelper.CheckAndUpdateSettings();
            Assert.Equal(3, settings.UsageLimits);
            Assert.Equal(new System.DateTime(2026, 12, 1, 10, 20, 30), settings.LastSynchronizationTime);
            Assert.Equal(SettingsHelper.GetSettingsHash(settings), settings.Hash);

            settings.UsageLimits = 7;
            // The hash is recomputed before saving, so the check accepts the new value.
            settings.Hash = SettingsHelper.GetSettingsHash(settings);
            settings.Save();
            SettingsHelper.CheckAndUpdateSettings();
            Assert.Equal(7, settings.UsageLimits);
        }
    }
}
