/*
 * Loads localized UI strings from per-language resource files and looks them up by tag.
 * SetLanguage checks the code, loads the chosen language into one dictionary and, once, English
 * into a second. GetText checks the chosen language first, falls back to English, and returns an
 * empty string if neither has the tag. The tag constants name keys in those files, so lookups only
 * find text after SetLanguage has been called with a known code at least once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace DalneRa
{
    /// <summary>
    /// Each instance holds its own dictionaries, so a language set on one instance does not affect
    /// another.
    /// </summary>
    public class Localization
    {
        /// <summary>
        /// These codes are accepted by IsKnownLanguage and mapped to resources by GetLanguage.
        /// Matching is exact and case-sensitive, so "EN" or "en-US" is rejected.
        /// </summary>
        public const string kLanguageDe = "de";
        public const string kLanguageEn = "en";
        public const string kLanguageEs = "es";
        public const string kLanguageFr = "fr";
        public const string kLanguageIt = "it";
        public const string kLanguageJa = "ja";
        public const string kLanguageKo = "ko";
        public const string kLanguageNl = "nl";
        public const string kLanguageZh = "zh";

        /// <summary>
        /// Tag values must exactly match, including case, the text before the first '=' on a
        /// resource line. A tag found in neither loaded dictionary makes GetText return an empty
        /// string.
        /// </summary>
        public const string kTagErrorTitle = "error.title";
        public const string kTagErrorNoInternet = "error.nointernet";
        public const string kTagErrorNoInternetTryAgain = "error.nointernettryagain";
        public const string kTagErrorNoInternetLaunchAnyway = "error.nointernetlaunchanyway";
        public const string kTagErrorNoWebview = "error.nowebview";
        public const string kTagErrorPatching = "error.patching";
        public const string kTagErrorPatchLater = "error.patchlater";
        public const string kTagErrorPatchRunAnyway = "error.patchrunanyway";
        public const string kTagErrorDownloadClose = "error.downloadclose";
        public const string kTagErrorBadUrl = "error.badurl";

        public const string kErrorException1 = "error.exception1";
        public const string kErrorException2 = "error.exception2";
        public const string kTagErrorSupportpage = "error.supportpage";
        public const string kTagErrorRequiredfile = "error.requiredfile";

        public const string kTagErrorCode01 = "error.code01";
        public const string kTagErrorCode04 = "error.code04";
        public const string kTagErrorCode06 = "error.code06";
        public const string kTagErrorCode07 = "error.code07";
        public const string kTagErrorCode08 = "error.code08";
        public const string kTagErrorCode09 = "error.code09";
        public const string kTagErrorCode103 = "error.code103";
        public const string kTagErrorCode115 = "error.code115";
        public const string kTagErrorCode117 = "error.code117";
        public const string kTagErrorCode11 = "error.code11";

        public const string kTagWarnTitle = "warn.title";
        public const string kTagWarnTitleSevere = "warn.titlesevere";
        public const string kTagWarnLauncherUpdate = "warn.launcherupdate";
        public const string kTagWarnUpdateNeeded = "warn.updateneeded";
        public const string kTagWarnStartupOff = "warn.startupoff";
        public const string kTagWarnStartupOn = "warn.startupon";
        public const string kTagWarnDriveSpace = "warn.diskspace";
        public const string kTagWarnDriveSpaceOnDrive = "warn.diskspacedrive";
        public const string kTagWarnAndWithSpaces = "warn.andwithspaces";
        public const string kTagWarnDriveSpaceUpdateDownload = "warn.diskspaceupdatedownload";
        public const string kTagWarnCredentials = "warn.credentials";

        public const string kTagStatusChecking = "status.checking";
        public const string kTagStatusPreparing = "status.preparing";
        public const string kTagStatusDownloading = "status.downloading";
        public const string kTagStatusUpdating = "status.updating";
        public const string kTagStatusUpdatingObledex = "status.updatingzwift";
        public const string kTagStatusUpdateInProgress = "status.updateinprogress";
        public const string kTagStatusUpdateFailed = "status.updatefailed";
        public const string kTagStatusCannotUpdateRunning = "status.cannotupdaterunning";
        public const string kTagStatusLaunching = "status.launching";
        public const string kTagStatusGettingUpdate = "status.gettingupdate";
        public const string kTagStatusMovingFiles = "status.movingfiles";
        public const string kTagStatusWaitingToMove = "status.waitingtomove";
        public const string kTagStatusUpToDate = "status.uptodate";
        public const string kTagStatusOptionalUpdate = "status.optionalupdate";

        public const string kTagContextLauncherVersion = "context.launcherversion";
        public const string kTagContextGameVersion = "context.gameversion";
        public const string kTagContextBackgroundUpdate = "context.backgroundupdate";
        public const string kTagContextAutoStartup = "context.autostartup";
        public const string kTagContextOpen = "context.open";
        public const string kTagContextCheckForUpdate = "context.checkforupdate";
        public const string kTagContextOpenLogs = "context.openlogs";
        public const string kTagContextExit = "context.exit";

        /// <summary>
        /// Starts empty, so no SetLanguage call is skipped as a repeat until a known code has been
        /// set.
        /// </summary>
        string m_CurrentLanguage = "";
        /// <summary>
        /// Both dictionaries are filled in place by LoadLanguage and never replaced, so they are
        /// never null.
        /// </summary>
        Dictionary<string, string> m_CurrentLanguageDictionary = new Dictionary<string, string>();
        /// <summary>
        /// Fallback source for GetText. It is loaded by the first SetLanguage call that changes the
        /// language, and not reloaded once it has entries.
        /// </summary>
        Dictionary<string, string> m_EnglishDictionary = new Dictionary<string, string>();

        public Localization()
        {
        }

        /// <summary>
        /// SetLanguage uses this as the gate before any loading. Its case list mirrors GetLanguage,
        /// so a code added to one must be added to the other before it can load.
        /// </summary>
        public static bool IsKnownLanguage(string language)
        {
            switch (language)
            {
                case kLanguageDe:
                case kLanguageEn:
                case kLanguageEs:
                case kLanguageFr:
                case kLanguageIt:
                case kLanguageJa:
                case kLanguageKo:
                case kLanguageNl:
                case kLanguageZh:
                    return true;
                default:
                    return false;
            }
        }

        public void SetLanguage(string language)
        {
            // An unknown code leaves the current language and both dictionaries untouched.
            if (!IsKnownLanguage(language))
            {
                return;
            }

            // Setting the same language again returns without re-reading its resource.
            if (IsCurrentLanguage(language))
            {
                return;
            }

            // The code is stored before loading; every code that passes IsKnownLanguage maps to a
            // resource in GetLanguage.
            m_CurrentLanguage = language;
            LoadLanguage(language, m_CurrentLanguageDictionary);
            // English is loaded only while its dictionary is empty. If "en" is the first language
            // chosen, it is read twice, once into each dictionary.
            if (m_EnglishDictionary.Count == 0)
            {
                LoadLanguage(kLanguageEn, m_EnglishDictionary);
            }
        }

        void LoadLanguage(string language, Dictionary<string, string> dictionary)
        {
            // A null result returns before Clear, so the dictionary keeps its previous contents.
            byte[] b = GetLanguage(language);
            if (b == null)
            {
                return;
            }
            dictionary.Clear();
            string s = System.Text.Encoding.UTF8.GetString(b);
            // Splitting on "\n" alone leaves a trailing '\r' on CRLF lines, which is removed
            // below. Blank lines are dropped.
            string[] lines = s.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                // Only the first '=' separates tag from value, so a value may itself contain '='.
                // A line with no '=', or one that starts with '=', is skipped.
                var index = line.IndexOf("=");
                if (index > 0)
                {
                    var tag = line.Substring(0, index);
                    // A tag that starts with '#' marks a comment line. Tags are not trimmed, so "a
                    // = b" stores tag "a " with value " b".
                    if (tag.Length > 0 && tag[0] != '#')
                    {
                        var value = line.Substring(index + 1);
                        // Example: "status.checking=Checking\r" yields the value "Checking".
                        if (value.Length > 1 && value[value.Length - 1] == '\r')
                        {
                            value = value.Substring(0, value.Length - 1);
                        }
                        // Turns the two characters backslash and n, as written in the file, into a
                        // real line break.
                        if (value.Contains("\\n"))
                        {
                            value = value.Replace("\\n", "\n");
                        }
                        // The first occurrence of a tag wins; later ones are only logged.
                        if (!dictionary.ContainsKey(tag))
                        {
                            dictionary.Add(tag, value);
                        }
                        else
                        {
                            MainWindow.Log("Duplicate loc key:'" + tag + "'");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: with German set and a tag found only in the English file, the English text is
        /// returned. With the tag in neither file, or before any SetLanguage call, the result is
        /// "".
        /// </summary>
        public string GetText(string tag)
        {
            if (m_CurrentLanguageDictionary.ContainsKey(tag))
            {
                return m_CurrentLanguageDictionary[tag];
            }

            if (m_EnglishDictionary.ContainsKey(tag))
            {
                return m_EnglishDictionary[tag];
            }

            return "";
        }

        public bool IsCurrentLanguage(string language)
        {
            return m_CurrentLanguage == language;
        }

        /// <summary>
        /// Returns the raw bytes of the embedded resource for the code, which LoadLanguage decodes
        /// as UTF-8. The null default is not reached through SetLanguage, because it rejects
        /// unknown codes first.
        /// </summary>
        byte[] GetLanguage(string language)
        {
            switch (language)
            {
                case kLanguageDe:
                    return Properties.Resources.messages_de;
                case kLanguageEn:
                    return Properties.Resources.messages_en;
                case kLanguageEs:
                    return Properties.Resources.messages_es;
                case kLanguageFr:
                    return Properties.Resources.messages_fr;
                case kLanguageIt:
                    return Properties.Resources.messages_it;
                case kLanguageJa:
                    return Properties.Resources.messages_ja;
                case kLanguageKo:
                    return Properties.Resources.messages_ko;
                case kLanguageNl:
                    return Properties.Resources.messages_nl;
                case kLanguageZh:
                    return Properties.Resources.messages_zh;
                default:
                    return null;
            }
        }
    }
}
