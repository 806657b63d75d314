/*
 * Loads the mod's YAML icon configuration by finding every file under the BepInEx config path that
 * matches the mod GUID followed by ".icons" and ending in ".yaml", in any subdirectory, and
 * merging them in ordinal path order into one IconConfigFile. Keys from later files replace the
 * same keys from earlier ones. Each file's last successfully parsed text is cached, so a read
 * failure, blank content, a parse error or a briefly missing file falls back to that cached text
 * instead of dropping its icons. The constructor also starts file watchers on those YAML files and
 * on PNG files, which call back into AutoMapPinsPlugin.ReadIconFileContent so the plugin can
 * re-read; Dispose detaches them.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AutoMapPins.Config;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace AutoMapPins.Data;

internal sealed class IconConfigStorage : Common.HasLogger
{
    /// <summary>
    /// A read is attempted at most three times with a sleep only between attempts, so a failing
    /// file blocks for about 100 ms (two 50 ms sleeps) before falling back to the cache.
    /// </summary>
    private const int ReadRetryCount = 3;
    private const int ReadRetryDelayMilliseconds = 50;
    /// <summary>
    /// A file that was parsed before and then disappears keeps contributing its cached content for
    /// this long before it is forgotten.
    /// </summary>
    private static readonly TimeSpan MissingFileGrace = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Keys are read in camelCase, and unknown YAML keys are skipped rather than failing the whole
    /// file.
    /// </summary>
    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    private readonly string _modGuid;
    /// <summary>
    /// Injectable clock used only for the missing-file grace period; defaults to DateTime.UtcNow.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Keyed by full file path; an entry is written only after its text deserialized successfully.
    /// </summary>
    private readonly Dictionary<string, string> _lastKnownGoodFileContents = new();
    /// <summary>
    /// Time each cached file was first found missing; cleared when the file reappears or the grace
    /// expires.
    /// </summary>
    private readonly Dictionary<string, DateTime> _missingSince = new();
    private readonly List<FileSystemWatcher> _configFileWatchers = new();

    /// <summary>
    /// Set to true by ReadIconConfigFiles when at least one vanished file is still inside its grace
    /// period.
    /// </summary>
    internal bool HasPendingMissingFiles { get; private set; }

    internal IconConfigStorage(string modGuid, Func<DateTime> utcNow = null)
    {
        _modGuid = modGuid;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        SetupConfigFileWatchers();
    }

    internal IconConfigFile ReadIconConfigFiles()
    {
        var discoveredFiles = FindIconConfigFiles();
        // Existence is checked again because a file can vanish between the directory scan and
        // here.
        var existingFiles = discoveredFiles.Where(File.Exists).ToList();
        var merged = new IconConfigFile();
        HasPendingMissingFiles = false;

        // Snapshot via ToList because both dictionaries are edited inside the loop. Example: a
        // file first seen missing at t=0 s is still merged from cache at t=1.5 s, but at t=2.0 s
        // the difference is no longer below the grace and its cache entry is removed.
        foreach (var fileName in _lastKnownGoodFileContents.Keys.Except(existingFiles).ToList())
        {
            if (!_missingSince.TryGetValue(fileName, out var firstMissing))
                _missingSince[fileName] = firstMissing = _utcNow();

            if (_utcNow() - firstMissing < MissingFileGrace)
            {
                HasPendingMissingFiles = true;
                AddCachedFileContentIfAvailable(fileName, merged);
            }
            else
            {
                _lastKnownGoodFileContents.Remove(fileName);
                _missingSince.Remove(fileName);
            }
        }
        // A file that is back clears its missing mark, so a later disappearance starts a fresh
        // grace period.
        foreach (var fileName in existingFiles) _missingSince.Remove(fileName);

        // Missing-but-cached files were merged first, so existing files override them on duplicate
        // keys.
        var orderedFiles = existingFiles.Where(File.Exists).Distinct().OrderBy(fileName => fileName, StringComparer.Ordinal);
        foreach (var fileName in orderedFiles)
        {
            if (!TryReadConfigFile(fileName, out var fileContent))
            {
                AddCachedFileContentIfAvailable(fileName, merged);
                continue;
            }

            // Whitespace-only content never replaces the cache; the cached version is used if
            // present, otherwise the file contributes nothing.
            if (string.IsNullOrWhiteSpace(fileContent))
            {
                if (!AddCachedFileContentIfAvailable(fileName, merged))
                    Log.LogInfo("icon config file '" + fileName + "' is empty and will be ignored");
                continue;
            }

            if (TryDeserializeFile(fileName, fileContent, out var iconConfigFile))
            {
                _lastKnownGoodFileContents[fileName] = fileContent;
                MergeInto(merged, iconConfigFile);
            }
            else
            {
                AddCachedFileContentIfAvailable(fileName, merged);
            }
        }

        return merged;
    }

    /// <summary>
    /// Returns false when there is no cached text or it no longer deserializes; on true the cached
    /// content has been merged and a warning logged.
    /// </summary>
    private bool AddCachedFileContentIfAvailable(string fileName, IconConfigFile merged)
    {
        if (!_lastKnownGoodFileContents.TryGetValue(fileName, out var cached))
            return false;
        if (!TryDeserializeFile(fileName, cached, out var cachedIconConfigFile))
            return false;

        Log.LogWarning("keeping last-known-good icon YAML content for '" + fileName + "'");
        MergeInto(merged, cachedIconConfigFile);
        return true;
    }

    /// <summary>
    /// Replaces entries key by key rather than merging inside a CustomIconConfig; a null section in
    /// the source leaves the target's section untouched, so the result can keep null sections when
    /// no file defines them.
    /// </summary>
    private static void MergeInto(IconConfigFile target, IconConfigFile source)
    {
        if (source.Icons != null)
        {
            target.Icons ??= new Dictionary<string, CustomIconConfig>();
            foreach (var iconConfig in source.Icons)
                target.Icons[iconConfig.Key] = iconConfig.Value;
        }

        if (source.VanillaOverrides != null)
        {
            target.VanillaOverrides ??= new Dictionary<string, CustomIconConfig>();
            foreach (var overrideConfig in source.VanillaOverrides)
                target.VanillaOverrides[overrideConfig.Key] = overrideConfig.Value;
        }
    }

    private static bool TryDeserializeFile(string fileName, string fileContent, out IconConfigFile iconConfig)
    {
        iconConfig = new IconConfigFile();
        try
        {
            // An empty YAML document deserializes to null, so it is replaced with an empty object
            // and callers never get null.
            iconConfig = Deserializer.Deserialize<IconConfigFile>(fileContent) ?? new IconConfigFile();
            return true;
        }
        catch (Exception e)
        {
            Log.LogWarning("Unable to parse icon config file '" + fileName + "' due to '" + e.Message +
                "' because of '" + e.GetBaseException().Message + "', \n" + e.StackTrace);
            return false;
        }
    }

    private bool TryReadConfigFile(string fileName, out string fileContent)
    {
        fileContent = "";
        Exception lastException = null;
        for (var attempt = 1; attempt <= ReadRetryCount; attempt++)
        {
            try
            {
                fileContent = File.ReadAllText(fileName);
                return true;
            }
            catch (Exception e)
            {
                lastException = e;
                if (attempt < ReadRetryCount)
                    Thread.Sleep(ReadRetryDelayMilliseconds);
            }
        }

        Log.LogWarning("Unable to read icon config file '" + fileName + "' due to '" + lastException?.Message +
            "' because of '" + lastException?.GetBaseException().Message + "'");
        return false;
    }

    /// <summary>
    /// Ordinal sorting makes the merge order independent of culture and of the order the file
    /// system returns entries.
    /// </summary>
    private List<string> FindIconConfigFiles()
        => Directory.GetFiles(Paths.ConfigPath, _modGuid + ".icons*.yaml", SearchOption.AllDirectories)
            .OrderBy(fileName => fileName, StringComparer.Ordinal)
            .ToList();

    private void SetupConfigFileWatchers()
    {
        // PNG changes anywhere under the config path also trigger the reload handler, alongside
        // the icon YAML files.
        foreach (var filter in new[] { _modGuid + ".icons*.yaml", "*.png" })
        {
            var fileSystemWatcher = new FileSystemWatcher(Paths.ConfigPath, filter)
            {
                IncludeSubdirectories = true,
                SynchronizingObject = ThreadingHelper.SynchronizingObject,
                EnableRaisingEvents = true
            };
            fileSystemWatcher.Changed += AutoMapPinsPlugin.ReadIconFileContent;
            fileSystemWatcher.Created += AutoMapPinsPlugin.ReadIconFileContent;
            fileSystemWatcher.Deleted += AutoMapPinsPlugin.ReadIconFileContent;
            fileSystemWatcher.Renamed += AutoMapPinsPlugin.ReadIconFileContent;
            _configFileWatchers.Add(fileSystemWatcher);
        }
    }

    /// <summary>
    /// Unsubscribes before disposing each watcher and clears the list, so a second call does
    /// nothing.
    /// </summary>
    internal void Dispose()
    {
        foreach (var watcher in _configFileWatchers)
        {
            watcher.Changed -= AutoMapPinsPlugin.ReadIconFileContent;
            watcher.Created -= AutoMapPinsPlugin.ReadIconFileContent;
            watcher.Deleted -= AutoMapPinsPlugin.ReadIconFileContent;
            watcher.Renamed -= AutoMapPinsPlugin.ReadIconFileContent;
            watcher.Dispose();
        }
        _configFileWatchers.Clear();
    }
}
