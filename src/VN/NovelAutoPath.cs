using System;

namespace VN
{
    /// <summary>
    /// Khai báo tiền tố thư mục asset dùng cho Resources.Load() (gốc "VN/").
    /// </summary>
    public static class NovelAutoPath
    {
        public const string Root = "VN/";
        public const string FolderBG  = "bg";
        public const string FolderCH  = "ch";
        public const string FolderFX  = "fx";
        public const string FolderMID = "mid";
        public const string FolderFG  = "fg";
        public const string FolderAudio = "audio";
        public const string FolderMusic = "music";
        public const string FolderSfx   = "sfx";
        public const string FolderUI    = "ui";
        public const string FolderVoice = "voice";

        /// <summary>
        /// Trả về đường dẫn dạng Resources (luôn dùng '/', không có phần mở rộng).
        ///
        /// Quy tắc:
        /// - target == "layer:background" => thư mục bg: VN/bg/{spriteId}
        /// - target == "layer:middle"     => thư mục mid: VN/mid/{spriteId}
        /// - target == "layer:front"      => thư mục fg: VN/fg/{spriteId}
        /// - target == "layer:fx"         => thư mục fx: VN/fx/{spriteId}
        /// - target là tên nhân vật (không có prefix "layer:") => thư mục ch/{target}: VN/ch/{target}/{spriteId}
        /// </summary>
        public static string ResolveSpritePath(string target, string spriteId)
        {
            return ResolveSpritePath(target, spriteId, null);
        }

        /// <summary>
        /// Phiên bản mở rộng của <see cref="ResolveSpritePath"/> cho phép caller cung cấp một layer mặc định
        /// khi target là "layer:" rỗng (ví dụ: show background "sky" không chỉ rõ layer).
        ///
        /// Quy tắc hiện tại:
        /// - target == "layer:" và onLayer được cung cấp => bên trong mặc định dùng layer đó (bg/mid/fg/fx)
        /// </summary>
        public static string ResolveSpritePath(string target, string spriteId, string onLayer)
        {
            if (string.IsNullOrWhiteSpace(spriteId))
                return string.Empty;

            if (target == null) target = string.Empty;

            // case 1: Specified layer:<key>
            // If the key is empty ("layer:" with no key), fall back to onLayer.
            if (target.StartsWith("layer:", StringComparison.OrdinalIgnoreCase))
            {
                string key = ExtractKeyAfterPrefix(target, "layer:");
                // A bare "layer:" uses onLayer; if both are blank the key stays empty and the
                // sprite lands in the fx folder. For example target "layer:" with onLayer "mid"
                // and sprite "sky" gives VN/mid/sky.
                if (string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(onLayer))
                    key = onLayer;
                return ResolveLayerSpritePath(key, spriteId);
            }

            // case 2: characters / named targets => VN/ch/<target>/<spriteId>
            string name = target.Trim().ToLowerInvariant();
            // A blank target with no layer prefix gives an empty path rather than a path into the
            // ch folder.
            if (name.Length == 0)
                return string.Empty;

            return Combine(Root, FolderCH, name, spriteId);
        }

        /// <summary>
        /// Resolves final path for background:
        /// "school_classroom" => VN/bg/school_classroom
        /// </summary>
        public static string ResolveBackgroundPath(string bgId)
        {
            if (string.IsNullOrWhiteSpace(bgId))
                return string.Empty;

            return Combine(Root, FolderBG, bgId);
        }

        /// <summary>
        /// Trả về đường dẫn sprite cho một layer cụ thể (ví dụ 'background', 'middle', 'front', 'fx').
        /// Layer không nhận ra sẽ dùng thư mục fx.
        /// </summary>
        public static string ResolveLayerSpritePath(string layerKey, string spriteId)
        {
            if (string.IsNullOrWhiteSpace(spriteId))
                return string.Empty;

            string key = (layerKey ?? string.Empty).Trim().ToLowerInvariant();

            // CHỈ dùng cho các phần map standard cố định: background, middle, front, fx.
            // Accept BOTH the full names and the short codes (bg/mid/fg) since scripts may use either.
            if (key == "background") key = FolderBG;
            if (key == "front")  key = FolderFG;
            if (key == "middle") key = FolderMID;

            // The fx case and default give the same path, so any new layer needs its own case or
            // it will load from fx.
            switch (key)
            {
                case FolderBG:
                    return Combine(Root, FolderBG, spriteId);
                case FolderMID:
                    return Combine(Root, FolderMID, spriteId);
                case FolderFG:
                    return Combine(Root, FolderFG, spriteId);
                case FolderFX:
                    return Combine(Root, FolderFX, spriteId);
                default:
                    return Combine(Root, FolderFX, spriteId);
            }
        }

        /// <summary>
        /// Resolves music path: e.g. clipId "theme" => VN/audio/music/theme
        /// </summary>
        public static string ResolveMusicPath(string clipId)
        {
            return ResolveAudioPath(FolderMusic, clipId);
        }

        /// <summary>
        /// Resolves sfx path: e.g. clipId "whoosh" => VN/audio/sfx/whoosh
        /// </summary>
        public static string ResolveSfxPath(string clipId)
        {
            return ResolveAudioPath(FolderSfx, clipId);
        }

        /// <summary>
        /// Resolves UI sound path: e.g. clipId "click" => VN/audio/ui/click
        /// </summary>
        public static string ResolveUiPath(string clipId)
        {
            return ResolveAudioPath(FolderUI, clipId);
        }

        /// <summary>
        /// Resolves voice path: e.g. clipId "akira_01" => VN/audio/voice/akira_01
        /// </summary>
        public static string ResolveVoicePath(string clipId)
        {
            return ResolveAudioPath(FolderVoice, clipId);
        }

        public static string ResolveAudioPath(string category, string clipId)
        {
            if (string.IsNullOrWhiteSpace(clipId))
                return string.Empty;

            string c = (category ?? string.Empty).Trim().ToLowerInvariant();
            // Aliases are folded first; any category still unknown after that, including null,
            // goes to sfx. For example category "BGM" with "theme" gives VN/audio/music/theme.
            switch (c)
            {
                case "bgm":
                case FolderMusic: c = FolderMusic; break;
                case "se":
                case "sound":
                case FolderSfx:   c = FolderSfx; break;
                case "gui":
                case FolderUI:    c = FolderUI; break;
                case "vo":
                case FolderVoice: c = FolderVoice; break;
            }

            switch (c)
            {
                case FolderMusic:
                case FolderSfx:
                case FolderUI:
                case FolderVoice:
                    break;
                default:
                    c = FolderSfx;
                    break;
            }

            return Combine(Root, FolderAudio, c, clipId);
        }

        // =================== Helpers (no C#8 indices) ===================
        static string ExtractKeyAfterPrefix(string s, string prefix)
        {
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(prefix))
                return string.Empty;

            if (!s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            string rest = s.Substring(prefix.Length);
            return rest.Trim();
        }

        /// <summary>
        /// Combine path parts:
        /// - Ensures exactly one '/' between parts.
        /// - Converts '\' to '/' and trims leading/trailing '/' of each part.
        /// - Skips empty parts.
        /// </summary>
        static string Combine(params string[] parts)
        {
            bool first = true;
            string s = string.Empty;

            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i];
                if (string.IsNullOrWhiteSpace(p)) continue;

                p = p.Replace('\\', '/');
                p = p.Trim('/');
                if (p.Length == 0) continue;

                if (first)
                {
                    s = p + "/";
                    first = false;
                }
                else
                {
                    s += p + "/";
                }
            }

            // remove trailing slash for cleanliness
            if (s.EndsWith("/", StringComparison.Ordinal))
                s = s.Substring(0, s.Length - 1);

            return s;
        }
    }
}
