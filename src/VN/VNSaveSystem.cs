/*
 * Locates save folders on disk and reads slot archives. VNSavePaths chooses a root from static
 * settings, falls back to persistentDataPath, and creates each directory as it resolves it, so
 * every path getter touches the file system. VNSaveSlotStorage maps slot numbers to slot_N.save
 * zip archives in the Saves folder and reads named entries from them: meta.json, thumb.png and
 * state.json. Read failures log a warning and return null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace VN
{
    public enum VNSaveRootMode
    {
        PersistentDataPath,
        MyDocuments,
        CustomAbsolutePath
    }

    public static class VNSavePaths
    {
        /// <summary>
        /// These are static fields, so changing them redirects every later lookup; nothing here
        /// persists them.
        /// </summary>
        public static VNSaveRootMode rootMode = VNSaveRootMode.PersistentDataPath;
        public static string persistentSubfolder = "VN";
        /// <summary>
        /// Used as MyDocuments/My Games/&lt;name&gt;, after invalid file-name characters are
        /// replaced.
        /// </summary>
        public static string documentsFolderName = "Frame NV";
        public static string customAbsoluteRoot = "";
        public static string savesFolderName = "Saves";

        public static string GetSaveRootDir()
        {
            // Any mode not matched here, including PersistentDataPath, uses the persistent root.
            var root = rootMode switch
            {
                VNSaveRootMode.MyDocuments => GetDocumentsRoot(),
                VNSaveRootMode.CustomAbsolutePath => GetCustomRoot(),
                _ => GetPersistentRoot()
            };

            // Does nothing if the folder already exists, but throws for an invalid or inaccessible
            // root, such as a bad custom path.
            Directory.CreateDirectory(root);
            return root;
        }

        public static string GetSavesDir()
        {
            var dir = Path.Combine(GetSaveRootDir(), savesFolderName);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetSlotArchivePath(int slot)
        {
            // Slots below 1 map to 1, so slot 0 or -3 gives slot_1.save; the storage methods
            // reject those slot numbers before calling this.
            slot = Mathf.Max(1, slot);
            return Path.Combine(GetSavesDir(), $"slot_{slot}.save");
        }

        public static string GetOpenableFolderPath()
        {
            return GetSavesDir();
        }

        private static string GetPersistentRoot()
        {
            return Path.Combine(Application.persistentDataPath, persistentSubfolder);
        }

        private static string GetDocumentsRoot()
        {
            try
            {
                var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (string.IsNullOrWhiteSpace(documents))
                    return GetPersistentRoot();

                // The folder name is sanitized here, but the documents path itself is used as
                // returned.
                return Path.Combine(documents, "My Games", SanitizeFolderName(documentsFolderName));
            }
            catch
            {
                // Any exception while querying the documents folder falls back to the persistent
                // root.
                return GetPersistentRoot();
            }
        }

        private static string GetCustomRoot()
        {
            // A custom root is used as given; relative paths resolve against the process working
            // directory.
            if (!string.IsNullOrWhiteSpace(customAbsoluteRoot))
                return customAbsoluteRoot;

            return GetPersistentRoot();
        }

        private static string SanitizeFolderName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "Frame NV";

            // Each invalid character is replaced with an underscore, so "A:B" becomes "A_B" on
            // platforms where ':' is invalid.
            var invalid = Path.GetInvalidFileNameChars();
            foreach (var ch in invalid)
                value = value.Replace(ch, '_');

            return value.Trim();
        }
    }

    public static class VNSaveSlotStorage
    {
        public static bool SlotExists(int slot)
        {
            // Rejects non-positive slots before building a path, since GetSlotArchivePath would
            // map them to slot 1.
            return slot > 0 && File.Exists(VNSavePaths.GetSlotArchivePath(slot));
        }

        public static bool DeleteSlot(int slot)
        {
            if (slot <= 0)
                return false;

            var path = VNSavePaths.GetSlotArchivePath(slot);
            if (!File.Exists(path))
                return false;

            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[VN Save] Failed to delete slot {slot}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns -1 when no slot from 1 to slotCount has a parsable timestamp, or when slotCount
        /// is 0 or less. On equal times the lower slot wins, because only a strictly later time
        /// replaces the best.
        /// </summary>
        public static int FindLatestSlot(int slotCount)
        {
            DateTime best = DateTime.MinValue;
            int bestSlot = -1;

            for (int slot = 1; slot <= slotCount; slot++)
            {
                var meta = TryReadMeta(slot);
                if (meta == null || string.IsNullOrWhiteSpace(meta.savedAtIso))
                    continue;

                // RoundtripKind keeps the Kind from ISO text; for example, a trailing Z parses as
                // UTC. DateTime comparison uses ticks only, whatever the Kind.
                if (DateTime.TryParse(meta.savedAtIso, null, DateTimeStyles.RoundtripKind, out var t) && t > best)
                {
                    best = t;
                    bestSlot = slot;
                }
            }

            return bestSlot;
        }

        public static SaveSlotMeta TryReadMeta(int slot)
        {
            if (slot <= 0)
                return null;

            var archivePath = VNSavePaths.GetSlotArchivePath(slot);
            if (!File.Exists(archivePath))
                return null;

            try
            {
                var metaJson = ReadEntryText(archivePath, "meta.json");
                if (string.IsNullOrWhiteSpace(metaJson))
                    return null;

                var meta = JsonUtility.FromJson<SaveSlotMeta>(metaJson);
                // A missing or non-positive version, which JsonUtility leaves at 0, is treated as
                // version 1.
                if (meta != null && meta.saveVersion <= 0)
                    meta.saveVersion = 1;

                return meta;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[VN Save] Failed to read meta for slot {slot}: {ex.Message}");
                return null;
            }
        }

        public static byte[] TryReadThumbPng(int slot)
        {
            if (slot <= 0)
                return null;

            var archivePath = VNSavePaths.GetSlotArchivePath(slot);
            if (!File.Exists(archivePath))
                return null;

            try
            {
                return ReadEntryBytes(archivePath, "thumb.png");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[VN Save] Failed to read thumb for slot {slot}: {ex.Message}");
                return null;
            }
        }

        public static string TryReadStateJson(int slot)
        {
            if (slot <= 0)
                return null;

            var archivePath = VNSavePaths.GetSlotArchivePath(slot);
            if (!File.Exists(archivePath))
                return null;

            try
            {
                return ReadEntryText(archivePath, "state.json");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[VN Save] Failed to read state for slot {slot}: {ex.Message}");
                return null;
            }
        }

        private static string ReadEntryText(string archivePath, string entryName)
        {
            var bytes = ReadEntryBytes(archivePath, entryName);
            if (bytes == null || bytes.Length == 0)
                return null;

            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        private static byte[] ReadEntryBytes(string archivePath, string entryName)
        {
            // FileShare.ReadWrite allows opening an archive that another stream still has open for
            // writing.
            using var archiveStream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read);
            var entry = archive.GetEntry(entryName);
            // A missing entry returns null rather than throwing, so the Try readers return null
            // quietly.
            if (entry == null)
                return null;

            using var entryStream = entry.Open();
            using var memory = new MemoryStream();
            // The entry is buffered whole; an empty entry gives an empty array, which
            // ReadEntryText turns into null.
            entryStream.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
