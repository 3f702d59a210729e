/*
 * Validates companion names and author IDs as UTF-16 strings with no control characters and no
 * broken surrogate pairs, with length limits counted in code units. TryNormalize and Normalize
 * also trim names and turn a null name into an empty one.
 */
using System;

namespace TrollCompanion.Core
{
    public static class CompanionNameRules
    {
        public const int MaxNameLength = 10;
        public const int MaxAuthorLength = 256;

        public static bool TryNormalize(string value, out string normalized)
        {
            normalized = String.Empty;
            if (value == null) return true;
            // Checked before trimming, so a control character anywhere fails, even a tab or
            // newline that Trim would remove.
            if (!ValidUtf16(value)) return false;
            string trimmed = value.Trim();
            // The limit counts UTF-16 code units after trimming, so a surrogate pair uses two of
            // the 10.
            if (trimmed.Length > MaxNameLength) return false;
            normalized = trimmed;
            return true;
        }
        public static string Normalize(string value)
        {
            string normalized;
            if (!TryNormalize(value, out normalized)) throw new ArgumentException("A companion name must contain at most 10 UTF-16 characters and no control characters or broken surrogate pairs.", "value");
            return normalized;
        }
        public static bool IsValid(string value)
        {
            // Unlike TryNormalize, this rejects null and counts untrimmed whitespace toward the
            // limit.
            return value != null && value.Length <= MaxNameLength && ValidUtf16(value);
        }
        public static bool IsValidAuthor(string value)
        {
            return value != null && value.Length <= MaxAuthorLength && ValidUtf16(value);
        }
        public static bool IsValid(string name, string authorId)
        {
            return IsValid(name) && IsValidAuthor(authorId);
        }

        private static bool ValidUtf16(string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                char current = value[index];
                if (Char.IsControl(current)) return false;
                if (Char.IsHighSurrogate(current))
                {
                    // A high surrogate must be followed by a low one, and the index then skips
                    // past the pair.
                    if (++index >= value.Length || !Char.IsLowSurrogate(value[index])) return false;
                }
                else if (Char.IsLowSurrogate(current)) return false;
            }
            return true;
        }
    }
}
