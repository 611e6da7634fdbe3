/*
 * Reads and rewrites the client's language settings in the XML file config-lang-fr.xml, which
 * lives in the configured client directory or, when that is blank, in the client app path. The
 * file holds entry elements keyed by a key attribute, and both reading and writing take the first
 * entry whose key matches case-insensitively. Detection reports the three built-in languages only
 * when the file exists. Applying a language sets the bind code and the language code, then saves
 * the file in place.
 */
using Miroro.Launcher.Models;
using System.Xml.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Miroro.Launcher.Services;

public sealed class ClientLanguageService
{
    /// <summary>
    /// Fixed list of the only languages the client can be switched to. Each one is marked installed
    /// without any check on disk.
    /// </summary>
    private static readonly IReadOnlyList<LanguageOption> SupportedLanguages =
    [
        new() { Code = "fr", DisplayName = "Français", BindCode = "frFR", IsInstalled = true },
        new() { Code = "en", DisplayName = "English", BindCode = "enUS", IsInstalled = true },
        new() { Code = "es", DisplayName = "Español", BindCode = "esES", IsInstalled = true }
    ];

    private readonly LauncherConfig _config;

    public ClientLanguageService(LauncherConfig config)
    {
        _config = config;
    }

    public IReadOnlyList<LanguageOption> DetectInstalledLanguages()
    {
        string path = GetLanguageConfigPath();
        // Returns either the whole list or an empty one, because no per-language files are
        // checked.
        return File.Exists(path) ? SupportedLanguages : [];
    }

    /// <summary>
    /// Gives "" when the file is missing, unreadable or has no lang.current entry.
    /// </summary>
    public string DetectActiveLanguage() => ReadEntry(GetLanguageConfigPath(), "lang.current");

    public void ApplyLanguage(string languageCode)
    {
        // The code comparison ignores case, so "FR" selects French. An unknown code throws before
        // the file is touched.
        var language = SupportedLanguages.FirstOrDefault(x => x.Code.Equals(languageCode, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Langue client non supportee : " + languageCode);
        string path = GetLanguageConfigPath();
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Fichier langue client introuvable.", path);
        }

        // PreserveWhitespace keeps the file's existing layout when it is saved back.
        var document = XDocument.Load(path, LoadOptions.PreserveWhitespace);
        // For example, "en" writes binds.current=enUS and lang.current=en.
        SetEntry(document, "binds.current", language.BindCode);
        SetEntry(document, "lang.current", language.Code);
        document.Save(path);
    }

    private string GetLanguageConfigPath()
    {
        string root = !string.IsNullOrWhiteSpace(_config.ClientDirectory)
            ? _config.ClientDirectory
            : _config.Paths.ClientAppPath;
        return Path.Combine(root, "config-lang-fr.xml");
    }

    private static string ReadEntry(string path, string key)
    {
        try
        {
            if (!File.Exists(path)) return "";
            var root = XDocument.Load(path, LoadOptions.PreserveWhitespace).Root;
            // Trim strips indentation or newlines that the preserved whitespace leaves around the
            // value.
            return root?.Elements("entry").FirstOrDefault(x =>
                string.Equals((string?)x.Attribute("key"), key, StringComparison.OrdinalIgnoreCase))?.Value.Trim()
                ?? "";
        }
        catch
        {
            // Any load or parse error is swallowed, so callers get "" instead of an exception.
            return "";
        }
    }

    private static void SetEntry(XDocument document, string key, string value)
    {
        var root = document.Root ?? throw new InvalidOperationException("Fichier XML client invalide.");
        var entry = root.Elements("entry").FirstOrDefault(x =>
            string.Equals((string?)x.Attribute("key"), key, StringComparison.OrdinalIgnoreCase));
        // A missing key is appended as a new entry at the end of the root element.
        if (entry is null)
        {
            root.Add(new XElement("entry", new XAttribute("key", key), value));
            return;
        }

        entry.Value = value;
    }
}
