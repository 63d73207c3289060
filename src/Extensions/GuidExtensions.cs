/*
 * Shortens a Guid's 36-character text to its first and last showCharsCount characters joined by
 * "..". With 4 it gives ten characters; counts of 18 or more, or zero and below, return it whole.
 */
using System;

namespace LormeDor.Plugins.Front.JoinLeader.Extensions
{
    public static class GuidExtensions
    {
        /// <summary>
        /// Shortens a Guid for log output.
        /// </summary>
        public static string ToTrimString(this Guid guid, int showCharsCount = 4)
        {
            var str = guid.ToString();
            return showCharsCount >= str.Length / 2 || showCharsCount <= 0 ? str : $"{str.Substring(0, showCharsCount)}..{str.Substring(str.Length - showCharsCount, showCharsCount)}";
        }
    }
}
